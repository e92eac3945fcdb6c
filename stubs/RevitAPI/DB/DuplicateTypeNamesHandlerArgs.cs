// Stand-in for Revit's API (host not available here): the clashing types that a duplicate-type-names handler is shown.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class DuplicateTypeNamesHandlerArgs
    {
        private readonly List<ElementId> _typeIds;
        public DuplicateTypeNamesHandlerArgs(ICollection<ElementId> typeIds) { _typeIds = new List<ElementId>(typeIds); }
        public ICollection<ElementId> GetTypeIds() => _typeIds.ToList();
    }
}
