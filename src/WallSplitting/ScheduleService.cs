/*
 * Creates, lists, renames, deletes and exports Revit schedules for the document passed in. It also
 * holds a small settings class with case-insensitive text replacements. GetSchedulableFields
 * supplies the field items that tabs carry. CreateSchedules reads each tab's selected items, sort
 * levels and filters to build one schedule per tab, and returns messages along with the new
 * schedule ids. Those ids, or the ids from GetExistingSchedules, can be passed back to
 * DeleteSchedules, RenameSchedules and ExportToExcel. Failures for single items are collected as
 * messages instead of thrown, and each editing method commits its whole batch once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using PELBEZA.Models;

namespace WallSplitting
{
    public class ScheduleService
    {
        /// <summary>
        /// Revit only exposes a category's schedulable fields through a schedule definition, so
        /// this method builds a throwaway schedule to read them. The list is unique by name
        /// ignoring case, and the first field seen with a name wins.
        /// </summary>
        public List<ScheduleFieldItem> GetSchedulableFields(Document doc, ElementId categoryId)
        {
            var fields = new List<ScheduleFieldItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The transaction is always rolled back in the finally block, so the temporary
            // schedule never persists in the document. Any failure while creating it is swallowed,
            // which leaves whatever was gathered so far, possibly an empty list.
            using (var trans = new Transaction(doc, StringTable.GetString3190()))
            {
                trans.Start();
                try
                {
                    var tempSchedule = ViewSchedule.CreateSchedule(doc, categoryId);
                    var def = tempSchedule.Definition;
                    foreach (var sf in def.GetSchedulableFields())
                    {
                        string name;
                        // If a field throws while naming itself or has a blank name, it is dropped
                        // rather than aborting the whole list.
                        try { name = sf.GetName(doc); } catch { name = null; }
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        if (seen.Add(name)) fields.Add(new ScheduleFieldItem { Name = name, Field = sf });
                    }
                }
                catch { }
                finally
                {
                    trans.RollBack();
                }
            }

            // The list is sorted by name ignoring case, so the order is stable for display no
            // matter what order Revit enumerates the fields in.
            return fields.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Each tab is handled inside its own try block, so one failing tab only adds a message and
        /// the others still go ahead. Every schedule that was created is committed together in one
        /// transaction at the end.
        /// </summary>
        public RoutingState CreateSchedules(Document doc,
            List<CategoryScheduleTab> tabs, string prefix, string suffix)
        {
            var result = new RoutingState();

            using (var trans = new Transaction(doc, StringTable.GetString3191()))
            {
                trans.Start();
                foreach (var tab in tabs)
                {
                    try
                    {
                        var selected = tab.Fields.Where(f => f.IsSelected).ToList();
                        // A tab with no selected fields is reported by category name and skipped,
                        // so no empty schedule is created for it.
                        if (selected.Count == 0)
                        {
                            result.Names.Add(tab.Category.Name + StringTable.GetString3192());
                            continue;
                        }

                        // 1. Create empty schedule in this category
                        var schedule = ViewSchedule.CreateSchedule(doc, tab.Category.Category.Id);
                        // The names used as dictionary keys below are the item names from
                        // GetSchedulableFields. Sort levels and filters refer to fields by these
                        // names, and they can only reach fields that were added here.
                        var def = schedule.Definition;

                        // 2. Add schedulable fields to the empty definition
                        var addedFields = new Dictionary<string, ScheduleFieldId>(StringComparer.OrdinalIgnoreCase);
                        foreach (var item in selected)
                        {
                            ScheduleField sched = def.AddField(item.Field);
                            addedFields[item.Name] = sched.FieldId;
                        }

                        // 3. Columns = itemize
                        def.IsItemized = tab.Itemize;

                        // 4. Grand totals
                        try
                        {
                            // Grand total settings are tried as a group and any exception is
                            // ignored, so the schedule is still created when these properties are
                            // rejected.
                            def.ShowGrandTotal = tab.GrandTotal;
                            def.ShowGrandTotalTitle = tab.GrandTotal;
                            def.ShowGrandTotalCount = tab.GrandTotal;
                        }
                        catch { }

                        // 5. Sort / Group
                        foreach (var level in tab.SortLevels)
                        {
                            if (string.IsNullOrEmpty(level.FieldName)) continue;
                            // A level whose name equals this table string is skipped, as is any
                            // level naming a field that was not selected. If Revit rejects a sort
                            // group, that becomes a message and the remaining levels continue.
                            if (level.FieldName == StringTable.CachedString1879()) continue;
                            if (!addedFields.TryGetValue(level.FieldName, out var fieldId)) continue;
                            var sortGroup = new ScheduleSortGroupField(
                                fieldId,
                                level.Descending ? ScheduleSortOrder.Descending : ScheduleSortOrder.Ascending)
                            {
                                ShowHeader = level.ShowHeader,
                                ShowFooter = level.ShowFooter,
                                ShowBlankLine = level.ShowBlankLine
                            };
                            try { def.AddSortGroupField(sortGroup); }
                            catch (Exception sortEx) { result.Names.Add(tab.Category.Name + StringTable.GetString3193() + level.FieldName + StringTable.GetString3194() + sortEx.Message + StringTable.GetString3195()); }
                        }

                        // 6. Filters
                        foreach (var filterRow in tab.Filters)
                        {
                            if (string.IsNullOrEmpty(filterRow.FieldName)) continue;
                            if (filterRow.FieldName == StringTable.CachedString1879()) continue;
                            if (!addedFields.TryGetValue(filterRow.FieldName, out var fieldId)) continue;

                            // Find operator by display name
                            var opt = ScheduleFilterOperators.All
                                .FirstOrDefault(o => o.Display == filterRow.OperatorDisplay);
                            // The operator is matched by exact display text. If no operator
                            // matches, the filter row is silently dropped.
                            if (opt == null) continue;

                            try
                            {
                                ScheduleFilter filter;
                                // Operators that need no value get a two-argument filter.
                                // Otherwise the text is tried as an invariant-culture number
                                // first, so "1.5" becomes a double filter while "abc" falls back
                                // to a string filter.
                                if (!opt.NeedsValue)
                                {
                                    filter = new ScheduleFilter(fieldId, opt.Type);
                                }
                                else
                                {
                                    if (double.TryParse(filterRow.ValueText,
                                        System.Globalization.NumberStyles.Any,
                                        System.Globalization.CultureInfo.InvariantCulture,
                                        out var dVal))
                                        filter = new ScheduleFilter(fieldId, opt.Type, dVal);
                                    else
                                        filter = new ScheduleFilter(fieldId, opt.Type, filterRow.ValueText ?? StringTable.cv());
                                }
                                def.AddFilter(filter);
                            }
                            catch (Exception filterEx) { result.Names.Add(tab.Category.Name + StringTable.GetString3196() + filterRow.FieldName + StringTable.GetString3194() + filterEx.Message + StringTable.GetString3195()); }
                        }

                        // 7. Rename
                        var desiredName = prefix + tab.ScheduleName + suffix;
                        try
                        {
                            // Setting the name throws when it is not allowed, for example when the
                            // name is already taken. That exception drives the numbered retry
                            // below.
                            schedule.Name = desiredName;
                        }
                        catch
                        {
                            // Name collision — try appending a number up to 50
                            var resolvedName = desiredName;
                            var suffix2 = 2;
                            var renamed = false;
                            // The loop tries counters 2 through 50, which is 49 attempts. Each
                            // attempt is built from desiredName, not from the previous attempt, so
                            // the counters never stack. If every attempt fails, the schedule keeps
                            // its default name and still counts as created.
                            while (suffix2 <= 50)
                            {
                                resolvedName = desiredName + StringTable.StringAt696() + suffix2 + StringTable.StringAt697();
                                try
                                {
                                    schedule.Name = resolvedName;
                                    renamed = true;
                                    break;
                                }
                                catch { suffix2++; }
                            }
                            if (renamed)
                                result.Names.Add(StringTable.StringAt598() + desiredName + StringTable.GetString3197() + resolvedName + StringTable.GetString3198());
                            else
                                result.Names.Add(StringTable.StringAt598() + desiredName + StringTable.GetString3199());
                        }

                        // Created counts only the schedules that reached this point. ElementIds
                        // lists the same schedules.
                        result.Created++;
                        result.ElementIds.Add(schedule.Id);
                    }
                    catch (Exception ex)
                    {
                        // The null-conditional guards a tab with no category, so the message
                        // itself cannot throw inside the catch.
                        result.Names.Add(tab.Category?.Name + StringTable.D() + ex.Message);
                    }
                }
                // The commit runs even when some tabs failed. Their errors are already in
                // result.Names, and any partial schedule those tabs left behind is committed along
                // with the rest.
                trans.Commit();
            }
            return result;
        }

        public (int Deleted, List<string> Errors) DeleteSchedules(Document doc, List<ElementId> ids)
        {
            var deleted = 0;
            var errors = new List<string>();
            using (var trans = new Transaction(doc, StringTable.GetString3200()))
            {
                trans.Start();
                foreach (var id in ids)
                {
                    try
                    {
                        // An id with no element is reported and skipped without being counted, so
                        // Deleted only counts ids that the document actually held.
                        if (doc.GetElement(id) == null) { errors.Add(StringTable.GetString3201() + id.IntegerValue + StringTable.GetStringAt1674()); continue; }
                        doc.Delete(id);
                        deleted++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add(StringTable.GetString3202() + id.IntegerValue + StringTable.D() + ex.Message);
                    }
                }
                trans.Commit();
            }
            return (deleted, errors);
        }

        public List<ExistingScheduleItem> GetExistingSchedules(Document doc)
        {
            var result = new List<ExistingScheduleItem>();
            foreach (var s in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(s => !s.IsTemplate && !s.IsTitleblockRevisionSchedule))
            {
                var catName = StringTable.cv();
                // The category name is looked up from the definition's CategoryId first. If that
                // yields nothing, the id's integer value is cast to BuiltInCategory and looked up
                // a second time.
                try { catName = Category.GetCategory(doc, s.Definition.CategoryId)?.Name ?? StringTable.cv(); }
                catch { }
                if (string.IsNullOrEmpty(catName))
                {
                    try { catName = Category.GetCategory(doc, (BuiltInCategory)s.Definition.CategoryId.IntegerValue)?.Name ?? StringTable.cv(); }
                    catch { }
                }
                // View templates and title block revision schedules are excluded by the filter
                // above, so only ordinary schedules are listed.
                result.Add(new ExistingScheduleItem { Id = s.Id, Name = s.Name, CategoryName = catName });
            }
            return result.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public (int Renamed, List<string> Errors) RenameSchedules(Document doc,
            List<(ElementId Id, string NewName)> renames)
        {
            var renamed = 0;
            var errors = new List<string>();
            using (var trans = new Transaction(doc, StringTable.GetString3203()))
            {
                trans.Start();
                foreach (var (id, newName) in renames)
                {
                    try
                    {
                        // A missing id and an element that is not a schedule produce the same
                        // message and are skipped without being counted.
                        if (!(doc.GetElement(id) is ViewSchedule sched)) { errors.Add(StringTable.GetString3201() + id.IntegerValue + StringTable.GetStringAt1674()); continue; }
                        sched.Name = newName;
                        renamed++;
                    }
                    catch (Exception ex)
                    {
                        // A name Revit rejects, such as a duplicate, lands here, and the remaining
                        // renames still run.
                        errors.Add(StringTable.GetStringAt1675() + newName + StringTable.GetStringAt1574() + ex.Message);
                    }
                }
                trans.Commit();
            }
            return (renamed, errors);
        }

        public void ExportToExcel(Document doc, List<ElementId> ids, string outputPath)
        {
            using (var wb = new XLWorkbook())
            {
                foreach (var id in ids)
                {
                    // Ids that do not resolve to a schedule are skipped without any message.
                    if (!(doc.GetElement(id) is ViewSchedule sched)) continue;
                    var wsName = SanitiseSheetName(sched.Name);
                    var baseName = wsName;
                    // Sheet names must be unique ignoring case, so a counter tag is added until
                    // the name is free. For a 31-character base, "_2" makes the length 33, so the
                    // base is cut to 29 characters and the result is exactly 31.
                    for (var n = 2; wb.Worksheets.Any(w => string.Equals(w.Name, wsName, StringComparison.OrdinalIgnoreCase)); n++)
                    {
                        var tag = "_" + n;
                        wsName = (baseName.Length + tag.Length > 31 ? baseName.Substring(0, 31 - tag.Length) : baseName) + tag;
                    }
                    var ws = wb.Worksheets.Add(wsName);

                    // Export displayed rows: header, body and summary
                    var td = sched.GetTableData();
                    // Excel rows and columns start at 1, so the row starts at 1 and each column
                    // index gets +1. The row keeps counting across sections, which stacks header,
                    // body and summary rows one after another on the same sheet.
                    var rowOffset = 1; // current Excel row

                    foreach (SectionType st in new[] { SectionType.Header, SectionType.Body, SectionType.Summary })
                    {
                        TableSectionData sectionData;
                        // A section that throws or returns null is skipped, so the remaining
                        // sections are still exported.
                        try { sectionData = td.GetSectionData(st); }
                        catch { continue; }
                        if (sectionData == null) continue;

                        for (int r = 0; r < sectionData.NumberOfRows; r++)
                        {
                            for (int c = 0; c < sectionData.NumberOfColumns; c++)
                            {
                                var cellStr = StringTable.cv();
                                // A cell whose text cannot be read is treated as empty and left
                                // blank. Its row still advances, so the rows stay aligned.
                                try { cellStr = sched.GetCellText(st, r, c); } catch { }
                                if (!string.IsNullOrEmpty(cellStr))
                                    ws.Cell(rowOffset, c + 1).Value = cellStr;
                            }
                            rowOffset++;
                        }
                    }

                    ws.Columns().AdjustToContents();
                    ws.SheetView.FreezeRows(1);
                }

                // When no id resolved to a schedule, a single named sheet is added so the saved
                // workbook is never without a sheet.
                if (wb.Worksheets.Count == 0)
                    wb.Worksheets.Add(StringTable.GetString3204());

                wb.SaveAs(outputPath);
            }
        }

        /// <summary>
        /// This replaces the characters that Excel forbids in sheet names with underscores. It then
        /// cuts the result to Excel's 31-character limit, so a 40-character name keeps only its
        /// first 31 characters.
        /// </summary>
        private static string SanitiseSheetName(string name)
        {
            var bad = new[] { '\\', '/', '*', '?', ':', '[', ']' };
            var s = new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray());
            return s.Length > 31 ? s.Substring(0, 31) : s;
        }
    }

    public class ReportSettings
    {
        public string Title { get; set; }

        public string Prefix { get; set; }

        public string Suffix { get; set; }

        public string Separator { get; set; }

        public string Footer { get; set; }

        public string Header { get; set; }

        public string Template { get; set; }

        public Dictionary<string, string> Replacements { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The lookup ignores case, because the dictionary is created with OrdinalIgnoreCase. A
        /// blank key or a missing key both return null instead of throwing.
        /// </summary>
        public string LookupReplacement(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            return Replacements.TryGetValue(key, out var v) ? v : null;
        }
    }
}
