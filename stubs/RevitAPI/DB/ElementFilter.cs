// Stand-in for Revit's API (host not available here): the base of the element filters a collector applies.
namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        public bool Inverted { get; protected set; }
        public bool PassesFilter(Element element) => Matches(element) != Inverted;
        public bool PassesFilter(Document document, ElementId id) => PassesFilter(document.GetElement(id));
        protected abstract bool Matches(Element element);
    }
}
