// Stand-in for Revit's API (host not available here): how two curve-driven elements meet at an end.
namespace Autodesk.Revit.DB
{
    public enum JoinType
    {
        Abut = 0,
        Miter = 1,
        SquareOff = 2,
    }
}
