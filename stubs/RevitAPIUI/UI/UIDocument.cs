// Stand-in for Revit's API (host not available here): the active document as seen by the user interface.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
    }
}
