/*
 * Scans pipe, duct, flex, conduit and cable tray runs and fittings in a Revit document, or in a
 * given subset, and reports each element with open end connectors in the piping or HVAC domain.
 * Each element's connectors come from its MEPCurve or its FamilyInstance MEP model, and elements
 * with neither are skipped. Each result row carries the open-end count, category, name, type name,
 * level and a severity. Type names are memoised in a dictionary that lives for one call. The list
 * is sorted so straight runs come before fittings, and fittings before everything else.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELBEZA.Models;
using App.Resources;
using Autodesk.Revit.DB;

namespace Alignment
{
    /// <summary>
    /// Finds Revit elements with disconnected MEP connectors.
    /// An end connector in the piping or HVAC domain is treated as disconnected if IsConnected == false.
    /// </summary>
    public class DisconnectedFinder
    {
        /// <summary>
        /// These categories feed the multicategory filter. ClassifySeverity gives a rank above 1
        /// only to pipe, duct and flex curves and to pipe and duct fittings; every other category
        /// here gets rank 1.
        /// </summary>
        internal static readonly BuiltInCategory[] _scanCategories = new[]
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_CableTrayFitting,
        };

        /// <summary>Full scan of the document.</summary>
        public List<DisconnectedItem> FindDisconnected(Document doc)
            => FindDisconnected(doc, (ICollection<ElementId>?)null);

        /// <summary>
        /// Scan only the supplied elements.  A null or empty set scans the whole document.
        /// </summary>
        public List<DisconnectedItem> FindDisconnected(Document doc, ICollection<ElementId>? subset)
        {
            var results = new List<DisconnectedItem>();

            var filter = new ElementMulticategoryFilter(_scanCategories);
            IList<Element> elements;
            // A null or empty subset falls back to the full document, so an empty selection does
            // not by itself produce an empty result.
            if (subset == null || subset.Count == 0)
            {
                elements = new FilteredElementCollector(doc)
                    .WherePasses(filter)
                    .WhereElementIsNotElementType()
                    .ToElements();
            }
            else
            {
                // The collector is limited to the given ids, but the category and non-type filters
                // still apply. Ids outside the scanned categories, or that are element types, are
                // dropped.
                elements = new FilteredElementCollector(doc, subset.ToList())
                    .WherePasses(filter)
                    .WhereElementIsNotElementType()
                    .ToElements();
            }

            // Type names are cached per scan.
            var typeNameCache = new Dictionary<ElementId, string>();

            foreach (var elem in elements)
            {
                ConnectorManager? cm = GetConnectorManager(elem);
                if (cm == null) continue;

                int openEnds = 0;
                // If enumerating Connectors throws, the outer catch keeps whatever openEnds had
                // counted so far. The inner catch skips only a single connector whose properties
                // throw.
                try
                {
                    foreach (Connector c in cm.Connectors)
                    {
                        try
                        {
                            // Only End connectors are counted. For example, a pipe with two ends,
                            // one of them connected, gives openEnds = 1.
                            if (c.ConnectorType != ConnectorType.End) continue;
                            if (c.Domain != Domain.DomainPiping
                                && c.Domain != Domain.DomainHvac) continue;
                            if (c.IsConnected) continue;
                            openEnds++;
                        }
                        catch { }
                    }
                }
                catch { }

                if (openEnds == 0) continue;

                // An element without a category maps to INVALID, which falls to the default rank
                // 1.
                var (severity, severityRank) = ClassifySeverity(elem.Category?.BuiltInCategory ?? BuiltInCategory.INVALID);

                results.Add(new DisconnectedItem
                {
                    Id           = elem.Id,
                    Category     = elem.Category?.Name ?? StringTable.cv(),
                    Name         = elem.Name ?? StringTable.cv(),
                    TypeName     = ResolveTypeName(doc, elem, typeNameCache),
                    OpenEnds     = openEnds,
                    Level        = GetLevel(doc, elem),
                    Severity     = severity,
                    SeverityRank = severityRank,
                });
            }

            // Sort by severity desc, then OpenEnds desc, then category name, then
            // element name.
            return results
                .OrderByDescending(r => r.SeverityRank)
                .ThenByDescending(r => r.OpenEnds)
                .ThenBy(r => r.Category)
                .ThenBy(r => r.Name)
                .ToList();
        }

        /// <summary>
        /// Returns a localized label together with the numeric rank that drives the descending
        /// sort. Curves get 3 and pipe or duct fittings get 2. Conduit, cable tray and their
        /// fittings get 1.
        /// </summary>
        private static (string severity, int rank) ClassifySeverity(BuiltInCategory bic)
        {
            return bic switch
            {
                BuiltInCategory.OST_PipeCurves    or BuiltInCategory.OST_DuctCurves
                    or BuiltInCategory.OST_FlexPipeCurves or BuiltInCategory.OST_FlexDuctCurves
                                                 => (StringTable.GetStringAt1490(), 3),
                BuiltInCategory.OST_PipeFitting   or BuiltInCategory.OST_DuctFitting
                                                 => (StringTable.GetStringAt1491(), 2),
                _                                => (StringTable.GetStringAt1492(), 1),
            };
        }

        /// <summary>
        /// Elements that are neither MEPCurve nor FamilyInstance, and family instances without an
        /// MEP model, return null, and the caller skips them.
        /// </summary>
        private static ConnectorManager? GetConnectorManager(Element elem)
        {
            return elem switch
            {
                MEPCurve mep               => mep.ConnectorManager,
                FamilyInstance fi          => fi.MEPModel?.ConnectorManager,
                _                          => null,
            };
        }

        private static string ResolveTypeName(
            Document doc, Element elem, Dictionary<ElementId, string> cache)
        {
            ElementId typeId = elem.GetTypeId();
            if (typeId == null || typeId == ElementId.InvalidElementId)
                return StringTable.cv();

            // The cache is shared across one scan, so elements of the same type trigger a single
            // GetElement call. A failed lookup is cached too, as the fallback string.
            if (cache.TryGetValue(typeId, out string? cached))
                return cached;

            string name = StringTable.cv();
            try
            {
                Element? type = doc.GetElement(typeId);
                name = type?.Name ?? StringTable.cv();
            }
            catch { }

            cache[typeId] = name;
            return name;
        }

        private static string GetLevel(Document doc, Element elem)
        {
            try
            {
                // The element's own LevelId is preferred. When it is invalid, the start-level
                // parameter's display string is used instead. Any exception, or the absence of
                // both, yields the fallback string.
                ElementId lvlId = elem.LevelId;
                if (lvlId != null && lvlId != ElementId.InvalidElementId)
                    return (doc.GetElement(lvlId) as Level)?.Name ?? StringTable.cv();

                var lvlParam = elem.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM);
                if (lvlParam != null) return lvlParam.AsValueString() ?? StringTable.cv();
            }
            catch { }
            return StringTable.cv();
        }
    }
}
