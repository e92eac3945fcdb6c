// Stand-in for Revit's API (host not available here): a model that holds its elements in memory by id.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly SortedDictionary<long, Element> _elements = new SortedDictionary<long, Element>();
        private long _nextId = 100000;

        public Document(string title = "Model", string pathName = "")
        {
            Title = title;
            PathName = pathName;
        }

        internal string UniqueIdPrefix { get; } = Guid.NewGuid().ToString();
        public string Title { get; set; }
        public string PathName { get; set; }
        public bool IsFamilyDocument { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModified { get; set; }
        public bool IsLinked { get; set; }
        public bool IsValidObject => true;
        public Autodesk.Revit.ApplicationServices.Application Application { get; set; } = new Autodesk.Revit.ApplicationServices.Application();

        /// <summary>Stand-in only: puts an element in this document and gives it the next id.</summary>
        public T AddElement<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.Document = this;
            _elements[element.Id.Value] = element;
            IsModified = true;
            return element;
        }

        internal IEnumerable<Element> AllElements => _elements.Values;

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var deleted = new List<ElementId>();
            if (elementId != null && _elements.Remove(elementId.Value, out var e))
            {
                e.Document = null;
                deleted.Add(elementId);
                IsModified = true;
            }
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds) =>
            elementIds.ToList().SelectMany(Delete).ToList();
            private WorksetTable _worksetTable;
        public WorksetTable GetWorksetTable() => _worksetTable ??= new WorksetTable(this);
        private readonly List<FailureMessage> _warnings = new List<FailureMessage>();
        public IList<FailureMessage> GetWarnings() => _warnings.ToList();
        /// <summary>Stand-in only: records a warning that GetWarnings then lists, as a test builds a model.</summary>
        public void AddWarning(FailureMessage warning) => _warnings.Add(warning);
}
}
