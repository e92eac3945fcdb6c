// Stand-in for Revit's API (host not available here): the settings of a sweep or reveal on a wall type.
namespace Autodesk.Revit.DB
{
    public class WallSweepInfo
    {
        public WallSweepInfo(WallSweepType wallSweepType, bool vertical)
        {
            WallSweepType = wallSweepType;
            IsVertical = vertical;
        }

        public WallSweepType WallSweepType { get; }
        public bool IsVertical { get; }
        public int Id { get; set; }
        public double Distance { get; set; }
        public DistanceMeasuredFrom DistanceMeasuredFrom { get; set; } = DistanceMeasuredFrom.Base;
        public WallSide WallSide { get; set; } = WallSide.Exterior;
        public double WallOffset { get; set; }
        public ElementId ProfileId { get; set; } = ElementId.InvalidElementId;
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public bool IsCutByInserts { get; set; }
        public bool IsFixed { get; set; }
        public bool IsProfileFlipped { get; set; }
        public bool CutsWall { get; set; }
        public bool DefaultSetback { get; set; }
        /// <summary>
        /// Always true here; in Revit it turns false once the object is no longer valid.
        /// </summary>
        public bool IsValidObject => true;
    }
}
