// Stand-in for Revit's API (host not available here): an MEP space, with a box that stands in for its volume.
namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement
    {

        /// <summary>Stand-in only: the lower corner of the box the space fills.</summary>
        public XYZ Min { get; set; }

        /// <summary>Stand-in only: the upper corner of the box the space fills.</summary>
        public XYZ Max { get; set; }

        public bool IsPointInSpace(XYZ point) =>
            point != null && Min != null && Max != null
            && point.X >= Min.X && point.X <= Max.X
            && point.Y >= Min.Y && point.Y <= Max.Y
            && point.Z >= Min.Z && point.Z <= Max.Z;
    }
}
