// Stand-in for Revit's API (host not available here): walks the worksets of a document and filters them by kind.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private IEnumerable<Workset> _items;

        public FilteredWorksetCollector(Document document)
        {
            _items = document.GetWorksetTable().Worksets;
        }

        public FilteredWorksetCollector OfKind(WorksetKind worksetKind)
        {
            var previous = _items;
            _items = previous.Where(w => w.Kind == worksetKind);
            return this;
        }

        public IList<Workset> ToWorksets() => _items.ToList();
        public ICollection<WorksetId> ToWorksetIds() => _items.Select(w => w.Id).ToList();
        public Workset FirstWorkset() => _items.FirstOrDefault();
        public WorksetId FirstWorksetId() => _items.FirstOrDefault()?.Id ?? WorksetId.InvalidWorksetId;
        public int GetWorksetCount() => _items.Count();
        public IEnumerator<Workset> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
