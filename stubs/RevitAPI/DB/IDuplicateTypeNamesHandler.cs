// Stand-in for Revit's API (host not available here): decides what to do when copied types clash with the types already in the destination.
namespace Autodesk.Revit.DB
{
    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }
}
