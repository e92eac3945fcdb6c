// Stand-in for Revit's API (host not available here): which worksets a saved central model opens with by default.
namespace Autodesk.Revit.DB
{
    public enum SimpleWorksetConfiguration
    {
        AllWorksets = 0,
        AllEditable = 1,
        LastViewed = 2,
        AskUserToSpecify = 3
    }
}
