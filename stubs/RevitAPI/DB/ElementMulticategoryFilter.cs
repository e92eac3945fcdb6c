// Stand-in for Revit's API (host not available here): passes elements of any of several categories.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<ElementId> _categoryIds;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted)
        {
            _categoryIds = new HashSet<ElementId>(categories.Select(c => new ElementId(c)));
            Inverted = inverted;
        }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false) { }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted)
        {
            _categoryIds = new HashSet<ElementId>(categoryIds);
            Inverted = inverted;
        }
        public ICollection<BuiltInCategory> GetCategories() => _categoryIds.Select(id => (BuiltInCategory)id.Value).ToList();
        public ICollection<ElementId> GetCategoryIds() => _categoryIds.ToList();
        protected override bool Matches(Element element) => element?.Category != null && _categoryIds.Contains(element.Category.Id);
    }
}
