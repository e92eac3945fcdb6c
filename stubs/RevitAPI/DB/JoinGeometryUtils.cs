// Stand-in for Revit's API (host not available here): the geometry joins between elements, kept per document in memory.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public static class JoinGeometryUtils
    {
        /// <summary>Per document: each join as (cutting element id, cut element id).</summary>
        private static readonly ConditionalWeakTable<Document, List<(long cutting, long cut)>> Joins =
            new ConditionalWeakTable<Document, List<(long cutting, long cut)>>();

        /// <summary>
        /// In Revit, joins are document data that transactions undo, while this stub keeps them in
        /// a static table that rollback never touches, and joins stay there after their elements
        /// are deleted.
        /// </summary>
        private static List<(long cutting, long cut)> Of(Document document) => Joins.GetValue(document, d => new List<(long, long)>());

        private static int IndexOf(Document document, Element first, Element second) =>
            Of(document).FindIndex(j => (j.cutting == first.Id.Value && j.cut == second.Id.Value) || (j.cutting == second.Id.Value && j.cut == first.Id.Value));

        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
            IndexOf(document, firstElement, secondElement) >= 0;

        /// <summary>Joins the two; the first one cuts the second.</summary>
        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            if (firstElement.Id == secondElement.Id)
                throw new Autodesk.Revit.Exceptions.ArgumentException("An element cannot be joined to itself.");
            if (AreElementsJoined(document, firstElement, secondElement))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
            Of(document).Add((firstElement.Id.Value, secondElement.Id.Value));
        }

        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement)
        {
            int index = IndexOf(document, firstElement, secondElement);
            if (index < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            var join = Of(document)[index];
            Of(document)[index] = (join.cut, join.cutting);
        }

        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement)
        {
            int index = IndexOf(document, firstElement, secondElement);
            if (index < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            return Of(document)[index].cutting == firstElement.Id.Value;
        }
    }
}
