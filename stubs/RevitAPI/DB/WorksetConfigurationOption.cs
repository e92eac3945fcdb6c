// Stand-in for Revit's API (host not available here): which worksets a model opens with.
namespace Autodesk.Revit.DB
{
    public enum WorksetConfigurationOption
    {
        OpenAllWorksets = 0,
        CloseAllWorksets = 1,
        OpenLastViewed = 2
    }
}
