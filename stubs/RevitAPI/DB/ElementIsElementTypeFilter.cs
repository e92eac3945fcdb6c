// Stand-in for Revit's API (host not available here): passes element types (or, inverted, everything else).
namespace Autodesk.Revit.DB
{
    public class ElementIsElementTypeFilter : ElementFilter
    {
        public ElementIsElementTypeFilter() : this(false) { }
        public ElementIsElementTypeFilter(bool inverted) { Inverted = inverted; }
        protected override bool Matches(Element element) => element is ElementType;
    }
}
