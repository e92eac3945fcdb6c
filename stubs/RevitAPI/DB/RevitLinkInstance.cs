// Stand-in for Revit's API (host not available here): a placed Revit link; its document is the one its type holds while loaded.
namespace Autodesk.Revit.DB
{
    public class RevitLinkInstance : Instance
    {
        public Document GetLinkDocument() =>
            Document?.GetElement(GetTypeId()) is RevitLinkType type && type.GetLinkedFileStatus() == LinkedFileStatus.Loaded ? type.LinkedDocument : null;
    }
}
