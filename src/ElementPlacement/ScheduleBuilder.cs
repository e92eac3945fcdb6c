/*
 * Builds Revit schedules from a set of chosen schedulable fields. GetSchedulableFields creates a
 * throwaway multi-category schedule inside a transaction that is always rolled back, and collects
 * its available fields once per name. CreateFieldSchedule takes those items, adds their fields to
 * a new schedule, then applies totals, category filters, an optional sort and a name in a single
 * transaction. Problems are reported as text in the returned RoutingState's Names list rather than
 * thrown, so a caller gets a partial schedule plus messages where possible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Resources;
using CadWallImport;
using PELBEZA.Models;
using WallSplitting;

namespace ElementPlacement
{
    public class ScheduleBuilder
    {
        public List<PELBEZA.Models.ScheduleFieldItem> GetSchedulableFields(Document doc)
        {
            List<PELBEZA.Models.ScheduleFieldItem> fields = new List<PELBEZA.Models.ScheduleFieldItem>();
            // Names are deduplicated case-insensitively, so the first field seen under a name wins
            // and later ones with the same name are dropped.
            HashSet<System.String> seen = new HashSet<System.String>((IEqualityComparer<System.String>)System.StringComparer.OrdinalIgnoreCase);
            using (Transaction tx = new Transaction(doc, StringTable.GetString2616()))
            {
                tx.Start();
                try
                {
                    // Passing InvalidElementId makes a multi-category schedule, whose definition
                    // exposes the fields offered across categories.
                    ViewSchedule tmp = ViewSchedule.CreateSchedule(doc, ElementId.InvalidElementId);
                    foreach (SchedulableField field in tmp.Definition.GetSchedulableFields())
                    {
                        System.String name;
                        try { name = field.GetName(doc); }
                        catch { name = null; }
                        // Fields whose name cannot be read or is blank are skipped, since the name
                        // is the only key callers use to pick and match them.
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        if (!seen.Add(name)) continue;
                        fields.Add(new PELBEZA.Models.ScheduleFieldItem { Name = name, Field = field });
                    }
                }
                catch { }
                finally { tx.RollBack(); }
            }
            return fields.OrderBy(item => item.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
        }

        public RoutingState CreateFieldSchedule(Document doc, IEnumerable<PELBEZA.Models.ScheduleFieldItem> fields, IEnumerable<Autodesk.Revit.DB.BuiltInCategory> categories, System.String scheduleName, System.String sortFieldName = null, System.Boolean itemized = true, System.Boolean showTotals = true)
        {
            RoutingState result = new RoutingState();
            List<PELBEZA.Models.ScheduleFieldItem> fieldList = (fields ?? Enumerable.Empty<PELBEZA.Models.ScheduleFieldItem>()).ToList();
            // With no fields the call returns before opening a transaction, so Created stays at
            // its initial value and only a message is added.
            if (fieldList.Count == 0)
            {
                result.Names.Add(StringTable.GetString2617());
                return result;
            }

            using (Transaction tx = new Transaction(doc, StringTable.GetString2618()))
            {
                tx.Start();
                try
                {
                    ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, Autodesk.Revit.DB.ElementId.InvalidElementId);
                    ScheduleDefinition definition = schedule.Definition;
                    // Maps each item name to the id of its added field, case-insensitively, so the
                    // sort field can be looked up by name later; a repeated name keeps the last id
                    // added.
                    Dictionary<System.String, ScheduleFieldId> fieldIds = new Dictionary<System.String, ScheduleFieldId>((IEqualityComparer<System.String>)System.StringComparer.OrdinalIgnoreCase);
                    foreach (PELBEZA.Models.ScheduleFieldItem item in fieldList)
                    {
                        try
                        {
                            ScheduleField added = definition.AddField(item.Field);
                            fieldIds[item.Name] = added.FieldId;
                        }
                        catch (Exception ex)
                        {
                            result.Names.Add(string.Format(StringTable.GetString2619(), item.Name, ex.Message));
                        }
                    }
                    // If every field failed to add, the whole schedule is discarded rather than
                    // left empty in the document.
                    if (fieldIds.Count == 0)
                    {
                        result.Names.Add(StringTable.GetString2620());
                        tx.RollBack();
                        return result;
                    }

                    definition.IsItemized = itemized;
                    // Totals settings are best-effort; a failure here leaves the schedule without
                    // totals instead of aborting it.
                    try { definition.ShowGrandTotal = showTotals; definition.ShowGrandTotalTitle = showTotals; definition.ShowGrandTotalCount = showTotals; } catch { }

                    AddCategoryFilters(doc, definition, categories, result);

                    // Sorting applies only when the requested name matches a field that was
                    // actually added. A name that is unknown or failed to add is ignored without a
                    // message.
                    if (!string.IsNullOrWhiteSpace(sortFieldName) && fieldIds.TryGetValue(sortFieldName, out ScheduleFieldId sortFieldId))
                    {
                        try
                        {
                            definition.AddSortGroupField(new ScheduleSortGroupField(sortFieldId, ScheduleSortOrder.Ascending)
                            {
                                ShowHeader = true,
                                ShowFooter = showTotals,
                                ShowBlankLine = false
                            });
                        }
                        catch (Exception ex)
                        {
                            result.Names.Add(string.Format(StringTable.GetString2621(), sortFieldName, ex.Message));
                        }
                    }

                    RenameSchedule(schedule, System.String.IsNullOrWhiteSpace(scheduleName) ? StringTable.GetString2622() : scheduleName, result);
                    // Created and the schedule id are set before Commit, so only this path reports
                    // a schedule.
                    result.Created = 1;
                    result.ElementIds.Add(schedule.Id);
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    result.Names.Add(StringTable.GetString2623() + ex.Message);
                    // The rollback is wrapped because the failure may have left the transaction
                    // unable to roll back cleanly.
                    try { tx.RollBack(); } catch { }
                }
            }
            return result;
        }

        /// <summary>
        /// Refers to the same array as ElementCatalog.TargetCategories, not a copy.
        /// </summary>
        public static readonly BuiltInCategory[] DefaultCategories = ElementCatalog.TargetCategories;

        private static void AddCategoryFilters(Document doc, ScheduleDefinition definition, IEnumerable<BuiltInCategory> categories, RoutingState result)
        {
            // A null argument falls back to the default categories, while an empty one means no
            // filtering at all. Duplicate categories are removed so no filter is added twice.
            List<BuiltInCategory> categoryList = (categories ?? DefaultCategories).Distinct().ToList();
            if (categoryList.Count == 0) return;

            ScheduleFieldId categoryFieldId = null;
            // Searches the fields already added for one whose name matches the cached string.
            // Without that field, no category filter can be attached.
            foreach (ScheduleFieldId fieldId in definition.GetFieldOrder())
            {
                ScheduleField field = definition.GetField(fieldId);
                if (field != null && field.GetName() != null && field.GetName().Equals(StringTable.CachedString800(), StringComparison.OrdinalIgnoreCase))
                {
                    categoryFieldId = fieldId;
                    break;
                }
            }

            if (categoryFieldId == null)
            {
                result.Names.Add(StringTable.GetString2624());
                return;
            }

            List<System.String> categoryNames = new List<System.String>();
            foreach (BuiltInCategory category in categoryList)
            {
                System.String categoryName;
                try
                {
                    Category resolved = Category.GetCategory(doc, category);
                    categoryName = resolved?.Name;
                }
                catch { categoryName = null; }

                // Categories that do not resolve to a named category in this document are skipped
                // without a message.
                if (string.IsNullOrWhiteSpace(categoryName)) continue;
                categoryNames.Add(categoryName);
            }

            // Schedule filters are combined with AND, so equality filters for two or more
            // categories would match nothing. Two or more categories are kept instead by a
            // not-equal filter for each other model category that has elements in the document.
            ScheduleFilterType filterType = ScheduleFilterType.Equal;
            if (categoryNames.Count > 1)
            {
                filterType = ScheduleFilterType.NotEqual;
                // Example: requested Walls and Doors in a document with elements in Walls, Doors,
                // Floors and Furniture gives NotEqual filters for Floors and Furniture. Except
                // also returns each remaining name once.
                categoryNames = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                    .Select(e => e.Category).Where(c => c != null && c.CategoryType == CategoryType.Model).Select(c => c.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n)).Except(categoryNames, StringComparer.OrdinalIgnoreCase).ToList();
                // If every model category in use was requested, no exclusion is needed, so no
                // filter or message is added.
                if (categoryNames.Count == 0) return;
            }

            int filterCount = 0;
            foreach (System.String categoryName in categoryNames)
            {
                try
                {
                    definition.AddFilter(new ScheduleFilter(categoryFieldId, filterType, categoryName));
                    filterCount++;
                }
                catch (Exception ex)
                {
                    result.Names.Add(string.Format(StringTable.GetString2625(), categoryName, ex.Message));
                }
            }

            // This also covers the case where no requested category resolved to a name, because
            // the loop then ran zero times.
            if (filterCount == 0) result.Names.Add(StringTable.GetString2626());
        }

        private static void RenameSchedule(ViewSchedule schedule, System.String name, RoutingState result)
        {
            // The plain name is tried first. If Revit rejects it, for example because a view
            // already has that name, numbered variants follow.
            try { schedule.Name = name; return; } catch { }
            // Tries numbers 2 to 50 between the two suffix strings. For example, with "Doors"
            // taken, the next attempt is "Doors" + part + "2" + part. After 49 failed tries, the
            // schedule keeps its default name and a message is added.
            for (int attempt = 2; attempt <= 50; attempt++)
            {
                try { schedule.Name = name + StringTable.StringAt696() + attempt + StringTable.StringAt697(); return; } catch { }
            }
            result.Names.Add(StringTable.GetString2627());
        }
    }
}
