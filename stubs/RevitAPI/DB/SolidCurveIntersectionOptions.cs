// Stand-in for Revit's API (host not available here): the options of a solid/curve intersection.
namespace Autodesk.Revit.DB
{
    public class SolidCurveIntersectionOptions
    {
        public SolidCurveIntersectionOptions() { }
        public SolidCurveIntersectionMode ResultType { get; set; } = SolidCurveIntersectionMode.CurveSegmentsInside;
    }
}
