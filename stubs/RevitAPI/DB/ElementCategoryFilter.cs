// Stand-in for Revit's API (host not available here): passes elements of a category.
namespace Autodesk.Revit.DB
{
    public class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId _categoryId;
        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted) { }
        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) { _categoryId = categoryId; Inverted = inverted; }
        public ElementId CategoryId => _categoryId;
        protected override bool Matches(Element element) => element?.Category != null && element.Category.Id == _categoryId;
    }
}
