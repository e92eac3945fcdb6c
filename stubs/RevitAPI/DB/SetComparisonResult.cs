// Stand-in for Revit's API (host not available here): how two geometric sets (curves, faces) relate to each other.
namespace Autodesk.Revit.DB
{
    public enum SetComparisonResult
    {
        LeftEmpty = 2,
        RightEmpty = 4,
        BothEmpty = 6,
        Disjoint = 8,
        Overlap = 16,
        Subset = 32,
        Superset = 64,
        Equal = 96,
    }
}
