// Stand-in for Revit's API (host not available here): a room.
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public double Volume { get; set; }
        public double UnboundedHeight { get; set; }
        public ElementId UpperLimitId { get; set; } = ElementId.InvalidElementId;
        public double LimitOffset { get; set; }
        public double BaseOffset { get; set; }
        /// <summary>Stand-in only: the room's extent in plan (min and max corners); a point is in the room if it lies within.</summary>
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }

        public bool IsPointInRoom(XYZ point)
        {
            if (Min == null || Max == null || point == null) return false;
            return point.X >= Min.X && point.X <= Max.X && point.Y >= Min.Y && point.Y <= Max.Y && point.Z >= Min.Z && point.Z <= Max.Z;
        }
    }
}
