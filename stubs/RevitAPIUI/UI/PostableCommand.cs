// Stand-in for Revit's API (host not available here): the host's own commands that an add-in may post.
namespace Autodesk.Revit.UI
{
    public enum PostableCommand
    {
        MirrorProject
    }
}
