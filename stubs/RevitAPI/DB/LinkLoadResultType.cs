// Stand-in for Revit's API (host not available here): how loading a link went.
namespace Autodesk.Revit.DB
{
    public enum LinkLoadResultType
    {
        LinkLoaded = 0,
        LinkNotFound = 1,
        LinkUnloaded = 2,
        CannotLoadFromThisPath = 3,
        LinkOpenedAsReadOnly = 4,
        FileNotRevitProject = 5,
        FileAlreadyLinked = 6,
        LoadFromNewerVersion = 7,
        LinkLoadFailed = 8
    }
}
