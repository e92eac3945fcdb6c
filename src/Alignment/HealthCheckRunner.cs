/*
 * Runs a fixed sequence of model checks over a Revit document and collects them in a
 * HealthCheckReport; each check yields one HealthCheckSection of counted, severity-tagged issues.
 * ExportToExcel turns a report into a workbook with a summary sheet, one sheet per section and a
 * fixed-layout baseline sheet. LoadBaseline reads that baseline sheet back from a saved file, and
 * BuildTrendRows matches its rows to a new report's sections by Key to show what changed. The
 * baseline writer and reader share cell positions, so a change to one layout must be made in the
 * other. Each check catches its own exceptions and records them as a skip reason instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using WallSplitting;

namespace Alignment
{
    /// <summary>
    /// Project health report: runs a set of independent checks against a document, exports the
    /// findings to .xlsx and compares them against a baseline written by an earlier export.
    /// </summary>
    public class HealthCheckRunner
    {
        /// <summary>
        /// Type catalog shared by the naming check and the unused-type check; each of them calls
        /// GetFineTuneRows on its own, so the rows are read twice per run.
        /// </summary>
        private readonly FineTuneCatalog fineTuneCatalog = new FineTuneCatalog();
        /// <summary>
        /// Used only by CheckWorksets: first to test whether the document is workshared, then to
        /// list worksets with their element counts.
        /// </summary>
        private readonly WorksetService worksetService = new WorksetService();
        /// <summary>
        /// Used only by CheckDisconnected; the items it returns supply Severity, SeverityRank,
        /// Category and Id to that check.
        /// </summary>
        private readonly DisconnectedFinder disconnectedFinder = new DisconnectedFinder();

        // ============================================================================
        // Public API — Run + Export
        // ============================================================================

        public HealthCheckReport RunChecks(Autodesk.Revit.DB.Document document, string prefix, string suffix, Action<string> progress = null)
        {
            // Progress messages go out before each check starts, so the caller sees which check is
            // running while it runs.
            var report = new HealthCheckReport();
            // If reading Title throws, a fixed table string is used as the title so the report is
            // still built.
            try { report.DocumentTitle = document.Title; } catch { report.DocumentTitle = StringTable.GetStringAt1708(); }

            // Each check wrapped in its own try/catch so a single check failure doesn't blank out the rest.
            void AddSection(string message, Func<HealthCheckSection> runSection) { progress?.Invoke(message); report.Sections.Add(runSection()); }

            // The order of these calls fixes the order of Sections. That order is also the row
            // order on the summary and baseline sheets and the order of the per-section
            // worksheets. Since every check catches its own exceptions, a failure in one still
            // lets the following checks run.
            AddSection(StringTable.GetStringAt1709(), () => CheckWarnings(document));
            AddSection(StringTable.GetStringAt1710(), () => CheckFineTune(document, prefix, suffix));
            AddSection(StringTable.GetStringAt1711(), () => CheckWorksets(document, prefix));
            AddSection(StringTable.GetStringAt1712(), () => CheckDisconnected(document));
            AddSection(StringTable.GetStringAt1713(), () => CheckFamiliesAndImports(document));
            AddSection(StringTable.GetStringAt1714(), () => CheckViewsAndSheets(document));

            progress?.Invoke(StringTable.DefaultText());
            return report;
        }

        // ============================================================================
        // Sub-check: Revit Warnings
        // ============================================================================

        private HealthCheckSection CheckWarnings(Autodesk.Revit.DB.Document document)
        {
            // Groups all document warnings by description text, giving one issue per distinct text
            // with the largest groups first. Severity depends on group size: 500 or more is
            // Critical, 50 to 499 is Warning, and fewer is Info. For example, 120 identical
            // warnings give one Warning issue with Count 120.
            var section = new HealthCheckSection { Key = StringTable.GetStringAt1715(), Title = StringTable.GetStringAt1716(), Description = StringTable.GetStringAt1717() };
            try
            {
                IList<FailureMessage> warnings = document.GetWarnings();
                var groups = warnings.GroupBy(GetFailureText).OrderByDescending(g => g.Count());
                foreach (var group in groups)
                {
                    var issue = new HealthIssue { Title = group.Key, Count = group.Count(), Detail = StringTable.GetStringAt1718(), Severity = group.Count() >= 500 ? HealthSeverity.Critical : group.Count() >= 50 ? HealthSeverity.Warning : HealthSeverity.Info };
                    foreach (var warning in group)
                    {
                        // Ids are gathered per warning, so if one warning throws only its ids are
                        // lost and the rest of the group is kept. Ids shared by several warnings
                        // are appended once per warning.
                        try { issue.ElementIds.AddRange(warning.GetFailingElements()); } catch { }
                    }
                    section.Issues.Add(issue);
                }
            }
            catch (Exception ex) { section.SkippedReason = StringTable.GetStringAt1719() + ex.Message; }
            return section;
        }

        private static string GetFailureText(FailureMessage warning)
        {
            // This text is the grouping key, so every warning whose text is null or throws falls
            // into one shared group under the fallback table string.
            try { return warning.GetDescriptionText() ?? StringTable.GetStringAt1720(); } catch { return StringTable.GetStringAt1720(); }
        }

        // ============================================================================
        // Sub-check: Fine-Tune (Family/Type naming compliance)
        // ============================================================================

        private HealthCheckSection CheckFineTune(Autodesk.Revit.DB.Document document, string prefix, string suffix)
        {
            // The description is built from the prefix and suffix, so the exported sheet shows
            // which naming rule was applied.
            var section = new HealthCheckSection { Key = StringTable.StringAt518(), Title = StringTable.GetStringAt1721(), Description = StringTable.GetStringAt1722() + prefix + StringTable.GetStringAt1723() + suffix + StringTable.GetStringAt1724() };
            try
            {
                var rows = fineTuneCatalog.GetFineTuneRows(document);
                // A name conforms when it carries the requested prefix and suffix; a blank prefix or suffix is not checked.
                bool MatchesName(string name)
                {
                    // A null name is replaced with StringTable.DefaultText() before trimming, and
                    // a name that is empty after trimming never conforms.
                    string trimmed = (name ?? StringTable.DefaultText()).Trim();
                    if (trimmed.Length == 0) return false;
                    // The prefix must be followed by the StringAt544 separator, and the suffix
                    // must be preceded by it; both tests ignore case. With prefix "AB" and a blank
                    // suffix, "ab" plus separator plus "Wall" passes, while "ABWall" fails because
                    // the separator is missing.
                    if (!string.IsNullOrWhiteSpace(prefix) && !trimmed.StartsWith(prefix + StringTable.StringAt544(), StringComparison.OrdinalIgnoreCase)) return false;
                    if (!string.IsNullOrWhiteSpace(suffix) && !trimmed.EndsWith(StringTable.StringAt544() + suffix, StringComparison.OrdinalIgnoreCase)) return false;
                    return true;
                }

                // Types whose name is non-conforming.
                var nonConforming = rows.Where(row => !MatchesName(row.TypeName)).ToList();
                if (nonConforming.Count > 0)
                {
                    // Gives one issue per category name, compared without case, with the largest
                    // first. Detail shows at most three sample type names, while Count and
                    // ElementIds cover every offending type in the category.
                    foreach (var group in nonConforming.GroupBy(row => row.CategoryName, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()))
                    {
                        var issue = new HealthIssue { Title = group.Key + StringTable.GetStringAt1725(), Detail = StringTable.GetStringAt1726() + string.Join(StringTable.CachedString982(), group.Take(3).Select(row => row.TypeName)), Count = group.Count(), Severity = HealthSeverity.Warning };
                        issue.ElementIds.AddRange(group.Select(row => row.TypeId));
                        section.Issues.Add(issue);
                    }
                }

                // Family containers whose Name is non-conforming.
                var families = rows.Where(row => row.CanRenameFamily && !MatchesName(row.FamilyName)).GroupBy(row => row.FamilyName, StringComparer.OrdinalIgnoreCase).ToList();
                // Only rows whose family can be renamed are tested, and they are grouped by family
                // name. A family therefore counts once however many of its types are listed: three
                // rows of one family give Count 1. This issue carries no element ids.
                if (families.Count > 0)
                {
                    var issue = new HealthIssue { Title = StringTable.GetStringAt1727(), Detail = StringTable.GetStringAt1726() + string.Join(StringTable.CachedString982(), families.Take(3).Select(g => g.Key)), Count = families.Count, Severity = HealthSeverity.Warning };
                    section.Issues.Add(issue);
                }
            }
            catch (Exception ex) { section.SkippedReason = StringTable.GetStringAt1728() + ex.Message; }
            return section;
        }

        // ============================================================================
        // Sub-check: Workset inventory
        // ============================================================================

        private HealthCheckSection CheckWorksets(Autodesk.Revit.DB.Document document, string prefix)
        {
            var section = new HealthCheckSection { Key = StringTable.StringAt523(), Title = StringTable.GetStringAt1711(), Description = StringTable.GetStringAt1729() + prefix + StringTable.GetStringAt1730() };
            // Non-workshared documents are skipped at once, before any workset is read; this skip
            // is set outside the try block.
            if (!worksetService.IsDocumentWorkshared(document)) { section.SkippedReason = StringTable.CachedString1731(); return section; }

            try
            {
                var worksets = worksetService.GetWorksetRows(document);
                // Finds the workset whose name matches a fixed table string, ignoring case. Any
                // element on it produces a Critical issue whose title starts with the element
                // count, formatted by a table format string.
                var defaultWorkset = worksets.FirstOrDefault(w => string.Equals(w.Name, StringTable.CachedString892(), StringComparison.OrdinalIgnoreCase));
                if (defaultWorkset != null && defaultWorkset.ElementCount > 0)
                {
                    section.Issues.Add(new HealthIssue { Title = defaultWorkset.ElementCount.ToString(StringTable.CachedString955()) + StringTable.CachedString1732() + StringTable.CachedString892() + StringTable.StringAt598(), Detail = StringTable.CachedString1733(), Count = defaultWorkset.ElementCount, Severity = HealthSeverity.Critical });
                }
                // The prefix test runs only when a prefix is given, so a blank prefix never yields
                // this issue. Otherwise a name must start with the prefix plus the StringAt544
                // separator, and a null name is tested as DefaultText(). Detail lists at most six
                // names, while Count gives the full total.
                var outsidePrefix = worksets.Where(w => !string.IsNullOrWhiteSpace(prefix)
                                   && !(w.Name ?? StringTable.DefaultText()).StartsWith(prefix + StringTable.StringAt544(), StringComparison.OrdinalIgnoreCase)).ToList();
                if (outsidePrefix.Count > 0)
                {
                    section.Issues.Add(new HealthIssue { Title = StringTable.CachedString1734(), Detail = string.Join(StringTable.CachedString982(), outsidePrefix.Take(6).Select(w => w.Name)), Count = outsidePrefix.Count, Severity = HealthSeverity.Warning });
                }
                // Worksets with zero elements.
                var empty = worksets.Where(w => w.ElementCount == 0).ToList();
                // Empty worksets are reported only as Info. A matching workset from above that
                // holds zero elements lands here rather than in the Critical issue.
                if (empty.Count > 0)
                {
                    section.Issues.Add(new HealthIssue {
                        Title = StringTable.CachedString1735(), Detail = string.Join(StringTable.CachedString982(), empty.Take(6).Select(w => w.Name)),
                        Count = empty.Count, Severity = HealthSeverity.Info });
                }
            }
            catch (Exception ex) { section.SkippedReason = StringTable.CachedString1736() + ex.Message; }
            return section;
        }

        // ============================================================================
        // Sub-check: Disconnected elements
        // ============================================================================

        private HealthCheckSection CheckDisconnected(Autodesk.Revit.DB.Document document)
        {
            var section = new HealthCheckSection { Key = StringTable.CachedString1737(), Title = StringTable.GetStringAt1712(), Description = StringTable.CachedString1738() };
            try
            {
                var items = disconnectedFinder.FindDisconnected(document);
                // With no items the section returns with no issues and no skip reason, so the
                // export writes its no-issues message for it.
                if (items.Count == 0) return section;

                // Items are grouped by their Severity text, and the groups are ordered by the
                // SeverityRank of each group's first item.
                var groups = items.GroupBy(item => item.Severity).OrderByDescending(g => g.First().SeverityRank);
                foreach (var group in groups)
                {
                    // Detail names the four most common categories in the group with their counts.
                    // The group whose key equals StringTable.GetStringAt1490(), ignoring case, is
                    // Critical, and every other group is Warning.
                    var issue = new HealthIssue
                    {
                        Title = group.Key + StringTable.CachedString1739(),
                        Detail = string.Join(StringTable.CachedString982(), group.GroupBy(item => item.Category).OrderByDescending(g => g.Count()).Take(4).Select(g => g.Key + StringTable.StringAt696() + g.Count() + StringTable.StringAt697())),
                        Count = group.Count(),
                        Severity = string.Equals(group.Key, StringTable.GetStringAt1490(), StringComparison.OrdinalIgnoreCase) ? HealthSeverity.Critical : HealthSeverity.Warning,
                    };
                    issue.ElementIds.AddRange(group.Select(item => item.Id));
                    section.Issues.Add(issue);
                }
            }
            catch (Exception ex) { section.SkippedReason = StringTable.CachedString1740() + ex.Message; }
            return section;
        }

        // ============================================================================
        // Sub-check: In-place families, imports, unused types, model groups, rooms
        // ============================================================================

        private HealthCheckSection CheckFamiliesAndImports(Autodesk.Revit.DB.Document document)
        {
            // Five independent sub-checks share this section, each with its own try and an empty
            // catch. A failing sub-check therefore just adds no issue and sets no skip reason, and
            // the outer catch sees only errors outside them.
            var section = new HealthCheckSection { Key = StringTable.CachedString1741(), Title = StringTable.CachedString1742(), Description = StringTable.CachedString1743() };
            try
            {
                // In-place families.
                try
                {
                    // A family whose IsInPlace throws is counted as not in place. Twenty or more
                    // in-place families make the issue Critical, and Detail names the first six.
                    var inPlace = new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>().Where(f => { try { return f.IsInPlace; } catch { return false; } }).ToList();
                    if (inPlace.Count > 0)
                    {
                        section.Issues.Add(new HealthIssue { Title = StringTable.CachedString1744(), Detail = string.Join(StringTable.CachedString982(), inPlace.Take(6).Select(f => GetElementName(f))), Count = inPlace.Count, Severity = inPlace.Count >= 20 ? HealthSeverity.Critical : HealthSeverity.Warning });
                    }
                }
                catch { }

                // Imported (non-linked) CAD instances.
                try
                {
                    // Only import instances that are not links are counted; an instance whose
                    // IsLinked throws is left out.
                    var imports = new FilteredElementCollector(document).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().Where(i => { try { return !i.IsLinked; } catch { return false; } }).ToList();
                    if (imports.Count > 0)
                    {
                        var issue = new HealthIssue { Title = StringTable.CachedString1745(), Detail = StringTable.CachedString1746(), Count = imports.Count, Severity = HealthSeverity.Warning };
                        issue.ElementIds.AddRange(imports.Select(i => i.Id));
                        section.Issues.Add(issue);
                    }
                }
                catch { }

                // Unused types: every type that no placed instance refers to.
                try
                {
                    // Collects the type id of every non-type element, skipping missing or invalid
                    // ids. This set alone defines "used" below, so a type reached only some other
                    // way than an element's GetTypeId is reported as unused.
                    var usedTypeIds = new HashSet<ElementId>();
                    foreach (var element in new FilteredElementCollector(document).WhereElementIsNotElementType())
                    {
                        try
                        {
                            var typeId = element.GetTypeId();
                            if (typeId != null && typeId != ElementId.InvalidElementId) usedTypeIds.Add(typeId);
                        }
                        catch { }
                    }

                    // Candidate = types (not pattern templates) that aren't placed.
                    var unused = fineTuneCatalog.GetFineTuneRows(document).Where(row => !row.IsPattern && !usedTypeIds.Contains(row.TypeId)).ToList();
                    if (unused.Count > 0)
                    {
                        var issue = new HealthIssue { Title = StringTable.CachedString1747() };
                        issue.Detail = StringTable.CachedString1748() + string.Join(StringTable.CachedString982(), unused.GroupBy(row => row.CategoryName).OrderByDescending(g => g.Count()).Take(4).Select(g => g.Key + StringTable.StringAt696() + g.Count() + StringTable.StringAt697()));
                        issue.Count = unused.Count;
                        issue.Severity = unused.Count >= 500 ? HealthSeverity.Warning : HealthSeverity.Info;
                        issue.ElementIds.AddRange(unused.Select(row => row.TypeId));
                        section.Issues.Add(issue);
                    }
                }
                catch { }

                // Model group instances.
                try
                {
                    // Counts model group instances without loading them. One hundred or more give
                    // Warning, and fewer give Info; no ids are attached.
                    var groupCount = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_IOSModelGroups).WhereElementIsNotElementType().GetElementCount();
                    if (groupCount > 0)
                    {
                        section.Issues.Add(new HealthIssue { Title = StringTable.CachedString1749(), Detail = StringTable.CachedString1750(), Count = groupCount, Severity = groupCount >= 100 ? HealthSeverity.Warning : HealthSeverity.Info });
                    }
                }
                catch { }

                // Rooms without area.
                try
                {
                    // A room counts only when it has an area parameter whose value is zero or
                    // less. Rooms without that parameter, or whose read throws, are left out.
                    var rooms = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().Where(room => { try { var area = room.get_Parameter(BuiltInParameter.ROOM_AREA); return area != null && area.AsDouble() <= 0; } catch { return false; } }).ToList();
                    if (rooms.Count > 0)
                    {
                        var issue = new HealthIssue { Title = StringTable.CachedString1751(), Detail = StringTable.CachedString1752(), Count = rooms.Count, Severity = HealthSeverity.Warning };
                        issue.ElementIds.AddRange(rooms.Select(room => room.Id));
                        section.Issues.Add(issue);
                    }
                }
                catch { }
            }
            catch (Exception ex) { section.SkippedReason = StringTable.CachedString1753() + ex.Message; }
            return section;
        }

        // ============================================================================
        // Sub-check: Unplaced views, unused templates, empty sheets
        // ============================================================================

        private HealthCheckSection CheckViewsAndSheets(Autodesk.Revit.DB.Document document)
        {
            var section = new HealthCheckSection { Key = StringTable.StringAt521(), Title = StringTable.CachedString1754(), Description = StringTable.CachedString1755() };
            try
            {
                // Sheet templates are dropped. The ids of views placed on every sheet are
                // collected first, because both the unplaced-view test and the empty-sheet test
                // depend on them.
                var sheets = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => !s.IsTemplate).ToList();
                var placedViewIds = new HashSet<ElementId>();
                foreach (var sheet in sheets)
                {
                    try
                    {
                        foreach (var viewId in sheet.GetAllPlacedViews()) placedViewIds.Add(viewId);
                    }
                    catch { }
                }
                // Schedules sit on sheets as schedule instances, which GetAllPlacedViews does not list.
                // A titleblock's revision schedule does not make its sheet non-empty.
                var sheetsWithSchedules = new HashSet<ElementId>();
                try
                {
                    // Each schedule instance marks its schedule as placed, but only instances that
                    // are not titleblock revision schedules mark their owner sheet as having
                    // content. If this collector throws, every schedule counts as unplaced and
                    // sheets holding only schedules count as empty.
                    foreach (var scheduleInstance in new FilteredElementCollector(document).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()) { placedViewIds.Add(scheduleInstance.ScheduleId); if (!scheduleInstance.IsTitleblockRevisionSchedule) sheetsWithSchedules.Add(scheduleInstance.OwnerViewId); }
                }
                catch { }

                // Views never placed on a sheet.
                var views = new FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>().Where(v => { try { return !v.IsTemplate && !(v is ViewSheet) && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser && v.ViewType != ViewType.Internal && v.ViewType != ViewType.Undefined; } catch { return false; } }).ToList();
                var unplaced = views.Where(v => !placedViewIds.Contains(v.Id)).ToList();
                if (unplaced.Count > 0)
                {
                    var issue = new HealthIssue { Title = StringTable.CachedString1756(), Detail = StringTable.CachedString1757(), Count = unplaced.Count, Severity = unplaced.Count >= 300 ? HealthSeverity.Warning : HealthSeverity.Info };
                    issue.ElementIds.AddRange(unplaced.Select(v => v.Id));
                    section.Issues.Add(issue);
                }

                // View templates that no view uses.
                try
                {
                    var templates = new FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>().Where(v => { try { return v.IsTemplate; } catch { return false; } }).ToList();
                    var usedTemplateIds = new HashSet<ElementId>();
                    // Template use is read only from the candidate views above. A template
                    // assigned only to a view that the filter left out is therefore reported as
                    // unused.
                    foreach (var view in views)
                    {
                        try
                        {
                            var templateId = view.ViewTemplateId;
                            if (templateId != null && templateId != ElementId.InvalidElementId) usedTemplateIds.Add(templateId);
                        }
                        catch { }
                    }
                    var unusedTemplates = templates.Where(t => !usedTemplateIds.Contains(t.Id)).ToList();
                    if (unusedTemplates.Count > 0)
                    {
                        section.Issues.Add(new HealthIssue { Title = StringTable.CachedString1758(), Detail = string.Join(StringTable.CachedString982(), unusedTemplates.Take(6).Select(t => GetElementName(t))), Count = unusedTemplates.Count, Severity = HealthSeverity.Info });
                    }
                }
                catch { }

                // Sheets with no placed views and no schedules.
                var emptySheets = sheets.Where(s => { try { return s.GetAllPlacedViews().Count == 0 && !sheetsWithSchedules.Contains(s.Id); } catch { return false; } }).ToList();
                if (emptySheets.Count > 0)
                {
                    var issue = new HealthIssue { Title = StringTable.CachedString1759(), Detail = string.Join(StringTable.CachedString982(), emptySheets.Take(6).Select(s => GetElementName(s))), Count = emptySheets.Count, Severity = HealthSeverity.Info };
                    issue.ElementIds.AddRange(emptySheets.Select(s => s.Id));
                    section.Issues.Add(issue);
                }
            }
            catch (Exception ex) { section.SkippedReason = StringTable.CachedString1760() + ex.Message; }
            return section;
        }

        private static string GetElementName(Element element)
        {
            // Null names and names that throw both fall back to DefaultText(), so the Detail joins
            // never see null.
            try { return element.Name ?? StringTable.DefaultText(); } catch { return StringTable.DefaultText(); }
        }

        // ============================================================================
        // EXPORT — .xlsx with one sheet per section, severity-coloured rows
        // ============================================================================

        public void ExportToExcel(HealthCheckReport report, string path)
        {
            // The workbook is built in memory and written to path only by the final SaveAs, so an
            // exception partway through writes no file. The sheet order is the summary, then one
            // sheet per section, then the baseline.
            using (var workbook = new ClosedXML.Excel.XLWorkbook())
            {
                var summary = workbook.Worksheets.Add(StringTable.CachedString1003());
                summary.Cell(1, 1).Value = StringTable.CachedString1761(); summary.Cell(1, 1).Style.Font.Bold = true; summary.Cell(1, 1).Style.Font.FontSize = 15;

                summary.Cell(3, 1).Value = StringTable.DocumentLabel(); summary.Cell(3, 2).Value = report.DocumentTitle;
                summary.Cell(4, 1).Value = StringTable.CachedString1762(); summary.Cell(4, 2).Value = report.RunAt.ToString(StringTable.GetStringAt1553());
                // Score and Grade are read from the report as they stand; nothing in this class
                // sets them.
                summary.Cell(5, 1).Value = StringTable.CachedString1763(); summary.Cell(5, 2).Value = report.Score + StringTable.CachedString1764() + report.Grade + StringTable.StringAt697(); summary.Cell(5, 2).Style.Font.Bold = true;

                int row = 7;
                // Row 7 is the header, followed by one row per section in report order. A skipped
                // section shows the skip text, and any other section shows its upper-cased
                // Severity name, coloured by GetSeverityColor.
                summary.Cell(row, 1).Value = StringTable.SectionColumnLabel(); summary.Cell(row, 2).Value = StringTable.CachedString909(); summary.Cell(row, 3).Value = StringTable.CachedString1765(); summary.Cell(row, 4).Value = StringTable.CachedString1000();
                var header = summary.Range(row, 1, row, 4);
                header.Style.Font.Bold = true; header.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
                header.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml(StringTable.CachedString817());
                row++;

                foreach (var section in report.Sections)
                {
                    summary.Cell(row, 1).Value = section.Title;
                    summary.Cell(row, 2).Value = section.WasSkipped ? StringTable.CachedString1766() : section.Severity.ToString().ToUpperInvariant();
                    summary.Cell(row, 3).Value = section.Issues.Count;
                    summary.Cell(row, 4).Value = section.TotalCount;
                    summary.Cell(row, 2).Style.Font.FontColor = GetSeverityColor(section.Severity, section.WasSkipped);
                    summary.Cell(row, 2).Style.Font.Bold = true;
                    row++;
                }
                summary.Columns(1, 4).AdjustToContents();

                foreach (var section in report.Sections)
                {
                    // A skipped section shows its reason and a section with no issues shows a
                    // message, both at row 4 and without an issue table.
                    var sheet = workbook.Worksheets.Add(SanitizeSheetName(section.Title));
                    sheet.Cell(1, 1).Value = section.Title; sheet.Cell(1, 1).Style.Font.Bold = true; sheet.Cell(1, 1).Style.Font.FontSize = 13;
                    sheet.Cell(2, 1).Value = section.Description;
                    if (section.WasSkipped)
                    {
                        sheet.Cell(4, 1).Value = StringTable.CachedString1767() + section.SkippedReason;
                        sheet.Columns(1, 4).AdjustToContents();
                        continue;
                    }
                    if (section.Issues.Count == 0) { sheet.Cell(4, 1).Value = StringTable.CachedString1768(); sheet.Columns(1, 4).AdjustToContents(); continue; }

                    int issueRow = 4;
                    sheet.Cell(issueRow, 1).Value = StringTable.CachedString1769(); sheet.Cell(issueRow, 2).Value = StringTable.CachedString1770(); sheet.Cell(issueRow, 3).Value = StringTable.CachedString1771(); sheet.Cell(issueRow, 4).Value = StringTable.CachedString1772();
                    var issueHeader = sheet.Range(issueRow, 1, issueRow, 4); issueHeader.Style.Font.Bold = true; issueHeader.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
                    issueHeader.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml(StringTable.CachedString817());
                    issueRow++;
                    // Issues are sorted by the numeric value of HealthSeverity, descending, then
                    // by Count descending, so the severity order follows the enum's values.
                    foreach (var issue in section.Issues.OrderByDescending(i => i.Severity).ThenByDescending(i => i.Count))
                    {
                        sheet.Cell(issueRow, 1).Value = issue.Severity.ToString().ToUpperInvariant();
                        sheet.Cell(issueRow, 1).Style.Font.FontColor = GetSeverityColor(issue.Severity, false);
                        sheet.Cell(issueRow, 1).Style.Font.Bold = true;
                        sheet.Cell(issueRow, 2).Value = issue.Title;
                        sheet.Cell(issueRow, 3).Value = issue.Count;
                        sheet.Cell(issueRow, 4).Value = issue.Detail ?? StringTable.DefaultText();
                        issueRow++;
                    }
                    sheet.Columns(1, 3).AdjustToContents();
                    sheet.Column(4).Width = 80;
                    // Freezing four rows keeps the title, description, blank row and column header
                    // in view while scrolling.
                    sheet.SheetView.FreezeRows(4);
                }

                WriteBaselineSheet(workbook, report);

                workbook.SaveAs(path);
            }
        }

        /// <summary>
        /// Writes the layout that LoadBaseline reads. A1 holds a marker string and B1 the number 1.
        /// Column B of rows 2 to 4 holds the title, run time and score. Row 6 is a header, and from
        /// row 7 each section fills columns A to E with key, title, status, issue count and
        /// TotalCount. Unlike the summary sheet, status is the Severity name without upper-casing.
        /// </summary>
        private static void WriteBaselineSheet(ClosedXML.Excel.XLWorkbook workbook, HealthCheckReport report)
        {
            var sheet = workbook.Worksheets.Add(StringTable.CachedString1773());
            sheet.Cell(1, 1).Value = StringTable.CachedString1774();
            sheet.Cell(1, 2).Value = 1;
            sheet.Cell(2, 1).Value = StringTable.GetStringAt1551(); sheet.Cell(2, 2).Value = report.DocumentTitle ?? StringTable.DefaultText();
            sheet.Cell(3, 1).Value = StringTable.CachedString1775(); sheet.Cell(3, 2).Value = report.RunAt.ToString(StringTable.GetStringAt1553());
            sheet.Cell(4, 1).Value = StringTable.CachedString1776(); sheet.Cell(4, 2).Value = report.Score;
            int row = 6;
            sheet.Cell(row, 1).Value = StringTable.CachedString1777(); sheet.Cell(row, 2).Value = StringTable.CachedString1778(); sheet.Cell(row, 3).Value = StringTable.CachedString909();
            sheet.Cell(row, 4).Value = StringTable.CachedString1765(); sheet.Cell(row, 5).Value = StringTable.CachedString1000();
            sheet.Range(row, 1, row, 5).Style.Font.Bold = true;
            row++;
            foreach (var section in report.Sections)
            {
                sheet.Cell(row, 1).Value = section.Key ?? StringTable.DefaultText();
                sheet.Cell(row, 2).Value = section.Title ?? StringTable.DefaultText();
                sheet.Cell(row, 3).Value = section.WasSkipped ? StringTable.CachedString1766() : section.Severity.ToString();
                sheet.Cell(row, 4).Value = section.Issues.Count;
                sheet.Cell(row, 5).Value = section.TotalCount;
                row++;
            }
            sheet.Columns(1, 5).AdjustToContents();
        }

        // ============================================================================
        // BASELINE LOAD + TREND comparison
        // ============================================================================

        public HealthBaseline LoadBaseline(string path)
        {
            // Returns null when the baseline sheet is missing or its A1 text, trimmed, does not
            // match the marker exactly. The number in B1 is never read.
            using (var workbook = new ClosedXML.Excel.XLWorkbook(path))
            {
                if (!workbook.TryGetWorksheet(StringTable.CachedString1773(), out var sheet)) return null; // not a baseline file
                if (!string.Equals(sheet.Cell(1, 1).GetString().Trim(), StringTable.CachedString1774(), StringComparison.Ordinal)) return null;

                var baseline = new HealthBaseline { FileName = System.IO.Path.GetFileName(path), DocumentTitle = sheet.Cell(2, 2).GetString().Trim() };
                // Values that fail to parse keep their defaults: RunAt becomes DateTime.MinValue
                // and Score becomes 0. The numeric cells are read through GetString and then
                // parsed.
                DateTime.TryParse(sheet.Cell(3, 2).GetString().Trim(), out var runAt); baseline.RunAt = runAt;
                int.TryParse(sheet.Cell(4, 2).GetString().Trim(), out var score); baseline.Score = score;

                var rows = sheet.RowsUsed();
                foreach (var row in rows)
                {
                    // Rows 1 to 6 hold metadata and the header. Later rows with a blank key and
                    // title are skipped, and unparseable counts become 0.
                    if (row.RowNumber() <= 6) continue;
                    string key = row.Cell(1).GetString().Trim();
                    string title = row.Cell(2).GetString().Trim();
                    if (key.Length == 0 && title.Length == 0) continue;
                    int.TryParse(row.Cell(4).GetString().Trim(), out var findings);
                    int.TryParse(row.Cell(5).GetString().Trim(), out var elements);
                    baseline.Rows.Add(new HealthBaselineRow { Key = key, Title = title, Status = row.Cell(3).GetString().Trim(), Findings = findings, Elements = elements });
                }
                return baseline;
            }
        }

        public static List<HealthTrendRow> BuildTrendRows(HealthCheckReport report, HealthBaseline baseline)
        {
            var trend = new List<HealthTrendRow>();
            // A null report or baseline yields an empty list rather than an exception.
            if (report == null || baseline == null) return trend;

            var baselineRows = new Dictionary<string, HealthBaselineRow>(StringComparer.OrdinalIgnoreCase);
            // Baseline rows are indexed by key, ignoring case. Blank keys are ignored, and when a
            // key repeats, the later row wins.
            foreach (var baselineRow in baseline.Rows) if (!string.IsNullOrEmpty(baselineRow.Key)) baselineRows[baselineRow.Key] = baselineRow;

            foreach (var section in report.Sections)
            {
                bool found = baselineRows.TryGetValue(section.Key ?? StringTable.DefaultText(), out var previous);
                // Was takes the baseline's fifth column, which holds TotalCount when it was
                // written, so it compares like with like against Now. A section absent from the
                // baseline gets Was 0 and IsNew; baseline sections missing from the report produce
                // no row.
                trend.Add(new HealthTrendRow { Title = section.Title, Was = found ? previous.Elements : 0, Now = section.TotalCount, IsNew = !found });
            }

            // Rows are ordered by the absolute value of Delta, largest first: a row with Delta -30
            // comes before one with +12.
            return trend.OrderByDescending(t => Math.Abs(t.Delta)).ToList();
        }

        private static ClosedXML.Excel.XLColor GetSeverityColor(HealthSeverity severity, bool skipped)
        {
            // A skipped section is grey whatever its severity. After that, Critical, Warning, the
            // enum's zero value and every other value each map to their own table colour.
            if (skipped) return ClosedXML.Excel.XLColor.Gray;
            if (severity == HealthSeverity.Critical) return ClosedXML.Excel.XLColor.FromHtml(StringTable.CachedString1779());
            if (severity == HealthSeverity.Warning) return ClosedXML.Excel.XLColor.FromHtml(StringTable.CachedString1780());
            if (severity == default(HealthSeverity)) return ClosedXML.Excel.XLColor.FromHtml(StringTable.CachedString1781());
            return ClosedXML.Excel.XLColor.FromHtml(StringTable.CachedString1782());
        }

        private static string SanitizeSheetName(string title)
        {
            // Replaces the seven characters Excel forbids in sheet names with underscores and cuts
            // the name to Excel's 31-character limit. A null title uses DefaultSheetName(), and
            // two titles that agree in their first 31 characters after replacement produce the
            // same name.
            char[] invalidChars = new char[] { '\\', '/', '*', '?', ':', '[', ']' };
            var name = new string((title ?? StringTable.DefaultSheetName()).Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
            return name.Length > 31 ? name.Substring(0, 31) : name;
        }
    }
}
