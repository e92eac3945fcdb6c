// Stand-in for Revit's API (host not available here): walks a document's elements and applies filters in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _document;
        private IEnumerable<Element> _items;

        public FilteredElementCollector(Document document)
        {
            _document = document;
            _items = document.AllElements;
        }

        /// <summary>Elements visible in the view: those it owns and every model element not owned by another view.</summary>
        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            // Revit keeps only elements that are actually visible in the view, leaving out hidden,
            // cropped or filtered elements, while this stub decides by view ownership alone.
            _items = _items.Where(e => e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId);
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds) : this(document)
        {
            var ids = new HashSet<ElementId>(elementIds);
            _items = _items.Where(e => ids.Contains(e.Id));
        }

        private FilteredElementCollector Where(Func<Element, bool> test)
        {
            var previous = _items;
            _items = previous.Where(test);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category != null && e.Category.BuiltInCategory == category);
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category != null && e.Category.Id == categoryId);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector OwnedByView(ElementId viewId) => Where(e => e.OwnerViewId == viewId);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
        public FilteredElementCollector Excluding(ICollection<ElementId> idsToExclude)
        {
            var ids = new HashSet<ElementId>(idsToExclude);
            return Where(e => !ids.Contains(e.Id));
        }

        /// <summary>
        /// Revit throws when a collector is read before any filter has been applied, while this
        /// stub then returns every element of the document.
        /// </summary>
        public IList<Element> ToElements() => _items.ToList();
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
        public Element FirstElement() => _items.FirstOrDefault();
        public ElementId FirstElementId() => _items.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => _items.Count();
        public IEnumerator<Element> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    
        public FilteredElementCollector WhereElementIsViewIndependent() => Where(e => e.OwnerViewId == ElementId.InvalidElementId);
}
}
