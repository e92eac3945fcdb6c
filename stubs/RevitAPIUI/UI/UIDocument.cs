// Stand-in for Revit's API (host not available here): the active document as seen by the user interface.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        private Autodesk.Revit.UI.Selection.Selection _selection;
        private readonly List<UIView> _openViews = new List<UIView>();
        public Autodesk.Revit.UI.Selection.Selection Selection => _selection ?? (_selection = new Autodesk.Revit.UI.Selection.Selection(Document));
        public IList<UIView> GetOpenUIViews() => _openViews.ToList();
        /// <summary>Stand-in only: opens a view window for the view with this id (or returns the one already open).</summary>
        public UIView OpenUIView(ElementId viewId)
        {
            var open = _openViews.FirstOrDefault(v => v.ViewId == viewId);
            if (open != null) return open;
            var uiView = new UIView(this, viewId);
            _openViews.Add(uiView);
            return uiView;
        }
        internal void CloseUIView(UIView uiView) => _openViews.Remove(uiView);
        /// <summary>Stand-in only: the ids last passed to ShowElements.</summary>
        public IList<ElementId> ShownElementIds { get; private set; } = new List<ElementId>();
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementIds");
            if (elementIds.Count == 0 || elementIds.Any(id => Document.GetElement(id) == null))
                throw new Autodesk.Revit.Exceptions.ArgumentException("One or more of the elements cannot be shown.");
            ShownElementIds = elementIds.ToList();
        }
    
        public View ActiveView { get => Document.ActiveView; set { Document.ActiveView = value; if (value != null) OpenUIView(value.Id); } }
        public void RequestViewChange(View view) => ActiveView = view;
}
}
