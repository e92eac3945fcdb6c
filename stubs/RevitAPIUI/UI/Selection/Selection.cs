// Stand-in for Revit's API (host not available here): the user's current selection in a document, and picking (which has no user here: it throws as when the user presses Esc, unless a test queued picks).
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private readonly Document _document;
        private readonly List<ElementId> _ids = new List<ElementId>();

        public Selection(Document document) { _document = document; }

        /// <summary>Stand-in only: answers for the next Pick calls, oldest first.</summary>
        public Queue<IList<Reference>> QueuedPicks { get; } = new Queue<IList<Reference>>();

        public ICollection<ElementId> GetElementIds() => _ids.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            if (elementIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementIds");
            _ids.Clear();
            foreach (var id in elementIds)
                if (id != null && !_ids.Contains(id)) _ids.Add(id);
        }

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            if (QueuedPicks.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
            var picked = QueuedPicks.Dequeue() ?? new List<Reference>();
            return picked
                .Where(r => r != null)
                .Where(r => selectionFilter == null
                    || (_document != null && _document.GetElement(r.ElementId) is Element e && selectionFilter.AllowElement(e)))
                .ToList();
        }
        /// <summary>Stand-in only: answers for the next PickPoint calls, oldest first.</summary>
        public Queue<XYZ> QueuedPoints { get; } = new Queue<XYZ>();
        public XYZ PickPoint(string statusPrompt) => QueuedPoints.Count > 0 ? QueuedPoints.Dequeue() : throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
    }
}
