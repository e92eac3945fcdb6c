// Stand-in for Revit's API (host not available here): whether a link is attached or overlaid.
namespace Autodesk.Revit.DB
{
    public enum AttachmentType
    {
        Attachment = 0,
        Overlay = 1
    }
}
