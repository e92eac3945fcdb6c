// Stand-in for Revit's API (host not available here): the kind of a boolean operation between solids.
namespace Autodesk.Revit.DB
{
    public enum BooleanOperationsType
    {
        Union = 0,
        Difference = 1,
        Intersect = 2,
    }
}
