// Stand-in for Revit's API (host not available here): an open view window of a document.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public class UIView
    {
        private readonly UIDocument _owner;

        public UIView(UIDocument owner, ElementId viewId) { _owner = owner; ViewId = viewId; }

        public ElementId ViewId { get; }

        public void Close()
        {
            if (_owner != null) _owner.CloseUIView(this);
        }
    }
}
