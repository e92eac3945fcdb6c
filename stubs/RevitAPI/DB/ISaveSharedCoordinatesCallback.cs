// Stand-in for Revit's API (host not available here): asked what to do with changed shared coordinates when a link is unloaded.
namespace Autodesk.Revit.DB
{
    public interface ISaveSharedCoordinatesCallback
    {
        SaveModifiedLinksOptions GetSaveModifiedLinksOption(RevitLinkType link);
    }
}
