using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using App.Resources;

namespace ElementPlacement
{
    /// <summary>
    /// Helpers for working with ElementId values (using ElementId.Value as long),
    /// for expanding families and types into their placed instances,
    /// and for showing/selecting elements in the current view.
    /// </summary>
    public static class ElementSelection
    {
        /// <summary>
        /// Convert ElementId to a stable long value for comparisons/dictionary keys.
        /// Returns -1 if the Id is null.
        /// </summary>
        public static long ToIdValue(ElementId id)
        {
            // Null maps to -1 so the result still works as a comparison or dictionary key.
            if (id == null) return -1;
            return id.Value;
        }

        /// <summary>
        /// Construct an ElementId from a long value.
        /// </summary>
        public static ElementId ToElementId(long value)
        {
            return new ElementId(value);
        }

        /// <summary>
        /// Convert ElementId to string using its long value.
        /// </summary>
        public static string ToIdText(ElementId id)
        {
            return ToIdValue(id).ToString();
        }

        /// <summary>
        /// Try parse a string into an ElementId.
        /// </summary>
        public static bool TryParseElementId(string s, out ElementId id)
        {
            id = ElementId.InvalidElementId;
            if (string.IsNullOrWhiteSpace(s))
            {
                return false;
            }

            long val;
            if (!long.TryParse(s.Trim(), out val))
            {
                return false;
            }

            // Zero and negative values are rejected, so negative built-in ids cannot be produced
            // by parsing.
            if (val <= 0)
            {
                return false;
            }

            id = ToElementId(val);
            return true;
        }

        /// <summary>
        /// Expand a collection of ElementIds to instance ids.
        /// - If an element is a Family: include the instances of all its FamilySymbols.
        /// - If an element is a FamilySymbol: find all FamilyInstances of that symbol in the document.
        /// - If an element is a Type (ElementType): find all instances of that type in the document.
        /// - Otherwise: keep the id as-is.
        /// </summary>
        public static List<ElementId> ExpandToInstances(Document doc, IEnumerable<ElementId> rawIds)
        {
            var expanded = new List<ElementId>();
            // Deduplicates by long value across all inputs, keeping first-seen order. A family and
            // one of its symbols, or a repeated id, would otherwise add the same instances twice.
            var seen = new HashSet<long>();
            if (doc == null || rawIds == null) return expanded;

            foreach (var rid in rawIds)
            {
                if (rid == null || rid == ElementId.InvalidElementId) continue;

                Element e;
                // A lookup that throws is treated like a missing element, and the id is dropped.
                try { e = doc.GetElement(rid); }
                catch { continue; }
                if (e == null) continue;

                var ids = CollectInstancesOf(doc, e);
                foreach (var id in ids)
                {
                    var key = ToIdValue(id);
                    if (seen.Add(key)) expanded.Add(id);
                }
            }
            return expanded;
        }

        /// <summary>
        /// Expand a single element into instance ids per rules above.
        /// </summary>
        public static List<ElementId> CollectInstancesOf(Document doc, Element e)
        {
            var result = new List<ElementId>();
            if (e == null) return result;

            // Any exception returns the partial list (usually empty) instead of propagating.
            try
            {
                // Case 1: Family -> use its symbols
                var family = e as Family;
                if (family != null)
                {
                    foreach (var symId in family.GetFamilySymbolIds())
                    {
                        result.AddRange(FindInstancesOfSymbol(doc, symId));
                    }
                    return result;
                }

                // Case 2: FamilySymbol -> find instances
                var symbol = e as FamilySymbol;
                // FamilySymbol is tested before ElementType because it derives from it. With the
                // order reversed, symbols would take the category-scan path instead.
                if (symbol != null)
                {
                    return FindInstancesOfSymbol(doc, symbol.Id);
                }

                // Case 3: ElementType (other types) -> find instances of that type directly
                var elemType = e as ElementType;
                if (elemType != null)
                {
                    return FindInstancesOfType(doc, elemType);
                }

                // Otherwise: keep as-is
                result.Add(e.Id);
            }
            catch
            {
            }

            return result;
        }

        private static List<ElementId> FindInstancesOfSymbol(Document doc, ElementId symbolId)
        {
            try
            {
                // Only FamilyInstance elements of that symbol match. Any exception gives an empty
                // list.
                return new FilteredElementCollector(doc)
                    .WherePasses(new FamilyInstanceFilter(doc, symbolId))
                    .ToElementIds()
                    .ToList();
            }
            catch
            {
                return new List<ElementId>();
            }
        }

        private static List<ElementId> FindInstancesOfType(Document doc, ElementType elemType)
        {
            var results = new List<ElementId>();
            try
            {
                var cat = elemType.Category;
                // Scans instances only. When the type has a valid category the scan is narrowed to
                // it; otherwise every non-type element in the document is checked.
                var collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
                if (cat != null && cat.Id != null && cat.Id != ElementId.InvalidElementId)
                {
                    // If narrowing throws, the unnarrowed collector is kept.
                    try { collector = collector.OfCategoryId(cat.Id); } catch { }
                }
                foreach (var el in collector)
                {
                    ElementId tid;
                    // Elements whose type id cannot be read are skipped.
                    try { tid = el.GetTypeId(); } catch { continue; }
                    if (tid == elemType.Id)
                    {
                        results.Add(el.Id);
                    }
                }
            }
            catch
            {
            }
            return results;
        }

        /// <summary>
        /// Succeeded stays false on every early return. Found counts valid requested ids and Shown
        /// counts expanded ids, and both are used by the success message.
        /// </summary>
        public static SelectionOutcome SelectElements(UIDocument uidoc, IEnumerable<ElementId> rawIds)
        {
            var result = new SelectionOutcome();
            if (uidoc == null)
            {
                result.Message = StringTable.GetString3156();
                return result;
            }
            var doc = uidoc.Document;

            // 1) Keep only valid ids
            var requestedIds = rawIds == null ? new List<ElementId>() : rawIds.Where(id => id != null && id != ElementId.InvalidElementId).ToList();
            result.Found = requestedIds.Count;
            if (requestedIds.Count == 0)
            {
                result.Message = StringTable.GetString3157();
                return result;
            }

            // 2) Special case: if there is only 1 valid Id and it is a View, switch to that view
            var viewIfSingle = AsSingleView(doc, requestedIds);
            // This runs before expansion. A view is neither a family nor a type, so expansion
            // would keep its id and pass a view to ShowElements.
            if (viewIfSingle != null)
            {
                return SwitchToView(uidoc, viewIfSingle);
            }

            // 3) Expand elements to actual instances
            var expandedIds = ExpandToInstances(doc, requestedIds);
            result.Shown = expandedIds.Count;
            if (expandedIds.Count == 0)
            {
                // The message depends on whether one id or several were requested.
                result.Message = requestedIds.Count == 1 ? StringTable.GetString3159() : StringTable.GetString3158();
                return result;
            }

            // 4) Bring them visible in the active view (and let Revit auto-zoom to those)
            try
            {
                // A failure here returns before selecting, with the exception text appended to the
                // message.
                uidoc.ShowElements(expandedIds);
            }
            catch (Exception ex)
            {
                result.Message = StringTable.GetString3160() + ex.Message;
                return result;
            }

            // 5) Select them to help the user navigate
            try
            {
                // Selection happens only after ShowElements succeeded, and Succeeded is set even
                // if selecting throws.
                uidoc.Selection.SetElementIds(expandedIds);
            }
            catch
            {
                // selection failure should not break the command
            }

            result.Succeeded = true;
            result.Message = BuildSuccessMessage(result);
            return result;
        }

        private static string BuildSuccessMessage(SelectionOutcome r)
        {
            var left = r.Shown == 1 ? StringTable.GetString3162() : (r.Shown.ToString(StringTable.CachedString955()) + StringTable.GetString3161());
            // The extra text appears only when expansion produced more ids than were requested.
            // For example, 1 family id expanding to 12 instances gives Shown 12 and Found 1.
            var right = r.Shown <= r.Found ? StringTable.cv() : (StringTable.StringAt696() + r.Found.ToString(StringTable.CachedString955()) + StringTable.GetString3163());
            return StringTable.GetString3164() + left + right + StringTable.GetString3165();
        }

        private static View AsSingleView(Document doc, List<ElementId> ids)
        {
            if (ids.Count != 1) return null;
            try
            {
                var v = doc.GetElement(ids[0]) as View;
                // View templates are excluded, so a template id goes through normal expansion
                // instead.
                if (v == null || v.IsTemplate) return null;
                return v;
            }
            catch { return null; }
        }

        private static SelectionOutcome SwitchToView(UIDocument uidoc, View view)
        {
            // Found and Shown are fixed at 1. Succeeded is set only if the request does not throw.
            var r = new SelectionOutcome { Found = 1, Shown = 1 };
            try
            {
                // RequestViewChange queues the switch; the active view changes after the command
                // returns, not on this line.
                uidoc.RequestViewChange(view);
                r.Succeeded = true;
                r.Message = StringTable.StringAt598() + view.Name + StringTable.GetString3166();
            }
            catch (Exception ex)
            {
                r.Message = StringTable.GetString3167() + view.Name + StringTable.GetStringAt1574() + ex.Message;
            }
            return r;
        }
    }
}
