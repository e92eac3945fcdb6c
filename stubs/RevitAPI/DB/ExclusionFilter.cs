// Stand-in for Revit's API (host not available here): passes every element except the given ones.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ExclusionFilter : ElementFilter
    {
        private readonly HashSet<ElementId> _ids;
        public ExclusionFilter(ICollection<ElementId> idsToExclude) { _ids = new HashSet<ElementId>(idsToExclude); }
        protected override bool Matches(Element element) => element != null && !_ids.Contains(element.Id);
    }
}
