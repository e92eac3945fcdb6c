// Stand-in for Revit's API (host not available here): whether a workshared model is detached from its central when opened.
namespace Autodesk.Revit.DB
{
    public enum DetachFromCentralOption
    {
        DoNotDetach = 0,
        DetachAndPreserveWorksets = 1,
        DetachAndDiscardWorksets = 2,
        ClearTransmittedSaveAsNewCentral = 3
    }
}
