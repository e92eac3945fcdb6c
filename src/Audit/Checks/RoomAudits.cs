/*
 * Lists rooms, areas and MEP spaces of the document and the subsets that are unplaced, placed with
 * zero area, or sharing a number. Each public method collects the category afresh, filters it with
 * a predicate, and passes the result to ReportElements, which writes one element row each through
 * AuditRowFactory and sets the count. A read failure counts as no location, an area of 0, or the
 * fallback number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using WallSplitting;

namespace Audit.Checks
{
    // Room, area and space checks: listings, unplaced elements, zero areas
    // and duplicate numbers.
    public static class RoomAudits
    {
        /// <summary>
        /// OfType drops any element in the category that is not a SpatialElement.
        /// </summary>
        private static List<SpatialElement> CollectSpatialElements(Document doc, BuiltInCategory category)
            => new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType()
                .OfType<SpatialElement>().ToList();

        private static bool HasLocation(SpatialElement element)
        {
            try
            {
                // A null Location means the element is not placed; an exception is treated the
                // same way.
                return ((Element)element).Location != null;
            }
            catch
            {
                return false;
            }
        }

        private static double GetArea(SpatialElement element)
        {
            try
            {
                // Area is in Revit internal units; a failure reads as 0, which puts a placed
                // element in the zero-area list.
                return element.Area;
            }
            catch
            {
                return 0d;
            }
        }

        private static string GetTrimmedNumber(SpatialElement element)
        {
            try
            {
                // Trimmed so that "101 " and "101" count as the same number.
                return (element.Number ?? StringTable.FallbackText()).Trim();
            }
            catch
            {
                return StringTable.FallbackText();
            }
        }

        private static bool IsNotLocated(SpatialElement element) => !HasLocation(element);

        /// <summary>
        /// Unplaced elements are left out here so that no element appears in both the unplaced and
        /// the zero-area lists.
        /// </summary>
        private static bool IsLocatedWithZeroArea(SpatialElement element) => HasLocation(element) && GetArea(element) <= 0d;

        // One row per element; the count is the number of distinct elements written.
        private static void ReportElements(AuditContext ctx, AuditSectionWriter finding, IEnumerable<SpatialElement> elements)
        {
            var ownerFinding = AuditRowFactory.GetFinding(finding, SubjectKind.Element);
            var seen = new HashSet<long>();
            foreach (SpatialElement element in elements)
                AuditRowFactory.AddElementRow(finding, ownerFinding, seen, ctx.Doc, element);
            finding.SetCountOverride(seen.Count);
        }

        // Elements whose trimmed, non-empty number is shared (case-insensitively)
        // with at least one other element.
        private static IEnumerable<SpatialElement> WithDuplicateNumbers(List<SpatialElement> elements)
            => elements
                .GroupBy(GetTrimmedNumber, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Key.Length > 0 && g.Count() > 1)
                .SelectMany(g => g);

        public static void ReportAllRooms(AuditContext ctx, AuditSectionWriter finding)
            => ReportElements(ctx, finding, CollectSpatialElements(ctx.Doc, BuiltInCategory.OST_Rooms));

        public static void ReportRoomsWithoutLocation(AuditContext ctx, AuditSectionWriter finding)
            => ReportElements(ctx, finding, CollectSpatialElements(ctx.Doc, BuiltInCategory.OST_Rooms).Where(IsNotLocated));

        public static void ReportRoomsWithZeroArea(AuditContext ctx, AuditSectionWriter finding)
            => ReportElements(ctx, finding, CollectSpatialElements(ctx.Doc, BuiltInCategory.OST_Rooms).Where(IsLocatedWithZeroArea));

        public static void ReportDuplicateRoomNumbers(AuditContext ctx, AuditSectionWriter finding)
            => ReportElements(ctx, finding, WithDuplicateNumbers(CollectSpatialElements(ctx.Doc, BuiltInCategory.OST_Rooms)));

        public static void ReportAreasWithoutLocation(AuditContext ctx, AuditSectionWriter finding)
            => ReportElements(ctx, finding, CollectSpatialElements(ctx.Doc, BuiltInCategory.OST_Areas).Where(IsNotLocated));

        public static void ReportAreasWithZeroArea(AuditContext ctx, AuditSectionWriter finding)
            => ReportElements(ctx, finding, CollectSpatialElements(ctx.Doc, BuiltInCategory.OST_Areas).Where(IsLocatedWithZeroArea));

        public static void ReportDuplicateAreaNumbers(AuditContext ctx, AuditSectionWriter finding)
            => ReportElements(ctx, finding, WithDuplicateNumbers(CollectSpatialElements(ctx.Doc, BuiltInCategory.OST_Areas)));

        /// <summary>
        /// Spaces are only checked for location; there are no zero-area or duplicate-number checks
        /// for them.
        /// </summary>
        public static void ReportSpacesWithoutLocation(AuditContext ctx, AuditSectionWriter finding)
            => ReportElements(ctx, finding, CollectSpatialElements(ctx.Doc, BuiltInCategory.OST_MEPSpaces).Where(IsNotLocated));
    }
}
