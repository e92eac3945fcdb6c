// Stand-in for Revit's API (host not available here): how a reference's path is stored.
namespace Autodesk.Revit.DB
{
    public enum PathType
    {
        Relative = 0,
        Absolute = 1,
        Server = 2,
        Content = 3,
        Cloud = 4
    }
}
