// Stand-in for Revit's API (host not available here): passes elements that pass any of its filters.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) : this(new List<ElementFilter> { filter1, filter2 }) { }
        public LogicalOrFilter(IList<ElementFilter> filters) : this(filters, false) { }
        public LogicalOrFilter(IList<ElementFilter> filters, bool inverted) { _filters = new List<ElementFilter>(filters); Inverted = inverted; }
        public IList<ElementFilter> GetFilters() => _filters.ToList();
        protected override bool Matches(Element element) => _filters.Any(f => f.PassesFilter(element));
    }
}
