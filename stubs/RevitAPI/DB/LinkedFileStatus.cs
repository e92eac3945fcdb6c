// Stand-in for Revit's API (host not available here): whether a linked file is loaded.
namespace Autodesk.Revit.DB
{
    public enum LinkedFileStatus
    {
        Invalid = 0,
        Imported = 1,
        NotFound = 2,
        Loaded = 3,
        Unloaded = 4,
        LocallyUnloaded = 5,
        InClosedWorkset = 6
    }
}
