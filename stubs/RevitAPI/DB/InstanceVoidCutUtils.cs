// Stand-in for Revit's API (host not available here): the cuts that void family instances make in elements, kept per document in memory.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public static class InstanceVoidCutUtils
    {
        /// <summary>Per document: each cut as (cut element id, cutting instance id).</summary>
        private static readonly ConditionalWeakTable<Document, List<(long element, long cutter)>> Cuts =
            new ConditionalWeakTable<Document, List<(long element, long cutter)>>();

        private static List<(long element, long cutter)> Of(Document document) =>
            document == null ? new List<(long, long)>() : Cuts.GetValue(document, d => new List<(long, long)>());

        /// <summary>Host objects (walls, floors, ceilings, roofs) can be cut; other elements cannot.</summary>
        public static bool CanBeCutWithVoid(Element element) => element is HostObject;

        public static bool InstanceVoidCutExists(Element element, Element cuttingInstance) =>
            Of(element.Document).Contains((element.Id.Value, cuttingInstance.Id.Value));

        public static void AddInstanceVoidCut(Document document, Element element, Element cuttingInstance)
        {
            if (!CanBeCutWithVoid(element)) throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be cut with a void instance.");
            if (!Of(document).Contains((element.Id.Value, cuttingInstance.Id.Value)))
                Of(document).Add((element.Id.Value, cuttingInstance.Id.Value));
        }

        public static void RemoveInstanceVoidCut(Document document, Element element, Element cuttingInstance)
        {
            if (!Of(document).Remove((element.Id.Value, cuttingInstance.Id.Value)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The instance does not cut the element.");
        }

        public static ICollection<ElementId> GetCuttingVoidInstances(Element element) =>
            Of(element.Document).Where(c => c.element == element.Id.Value).Select(c => new ElementId(c.cutter)).ToList();
    }
}
