// Stand-in for Revit's API (host not available here): a wall element.
namespace Autodesk.Revit.DB
{
    public class Wall : HostObject
    {
    }
}
