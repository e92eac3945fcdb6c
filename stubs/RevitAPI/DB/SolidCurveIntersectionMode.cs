// Stand-in for Revit's API (host not available here): which parts of a curve a solid/curve intersection returns.
namespace Autodesk.Revit.DB
{
    public enum SolidCurveIntersectionMode
    {
        CurveSegmentsInside = 0,
        CurveSegmentsOutside = 1,
    }
}
