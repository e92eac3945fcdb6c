// Stand-in for Revit's API (host not available here): the base of duct/pipe insulation and lining, hosted by an element.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class InsulationLiningBase : Element
    {
        public ElementId HostElementId { get; set; } = ElementId.InvalidElementId;
        public double Thickness { get; set; }

        /// <summary>The insulation elements hosted by the element.</summary>
        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId hostElementId) =>
            Hosted(document, hostElementId, false);

        /// <summary>The lining elements hosted by the element.</summary>
        public static ICollection<ElementId> GetLiningIds(Document document, ElementId hostElementId) =>
            Hosted(document, hostElementId, true);

        private static ICollection<ElementId> Hosted(Document document, ElementId hostElementId, bool lining) =>
            document == null || hostElementId == null
                ? new List<ElementId>()
                : new FilteredElementCollector(document).OfClass(typeof(InsulationLiningBase)).Cast<InsulationLiningBase>()
                    .Where(i => i.HostElementId == hostElementId && i.IsLining == lining)
                    .Select(i => i.Id).ToList();

        internal virtual bool IsLining => false;
    }
}
