// Stand-in for Revit's API (host not available here): an element that can host others (walls, floors, ceilings, roofs).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class HostObject : Element
    {
        /// <summary>The ids of the family instances and openings hosted by this element.</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts)
        {
            if (Document == null) return new List<ElementId>();
            return Document.AllElements.Where(e => (e is FamilyInstance fi && fi.Host == this) || (addRectOpenings && e is Opening o && o.Host == this)).Select(e => e.Id).ToList();
        }
        public ElementId SketchId { get; set; } = ElementId.InvalidElementId;
    }
}
