// Stand-in for Revit's API (host not available here): what to do with a link whose shared coordinates changed.
namespace Autodesk.Revit.DB
{
    public enum SaveModifiedLinksOptions
    {
        SaveLinks = 0,
        DoNotSaveLinks = 1,
        RevertLinks = 2
    }
}
