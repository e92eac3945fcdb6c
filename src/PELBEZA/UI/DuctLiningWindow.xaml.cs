/*
 * Collects every duct and duct fitting instance in a Revit document, lists each with its family,
 * type, shape, system, material and net area, and writes those areas into a chosen area parameter.
 * Refresh rebuilds the shared row list. System chips filter that list for the grid, and the footer
 * totals and the Apply button's state are recomputed from the same list. Apply needs a parameter
 * chosen first, checks per category that the parameter exists before any write, and records each
 * prior value so Undo can restore it in one later transaction. Export writes the rows the grid
 * currently shows, while Create Schedule and Apply use every ticked row whether or not a chip
 * filter hides it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ClosedXML.Excel;
using Microsoft.Win32;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using Alignment;
using WallSplitting;

namespace PELBEZA.UI
{
    /// <summary>
    /// WPF window for Duct Lining Area.
    ///
    /// System chips filter the grid; a Material column (combo BS/GS) sets the material
    /// per row. The toolbar offers Export and Create Schedule.
    ///
    /// The material lives in its own column and its own ComboBox. The Family and Type
    /// columns show exactly what Revit reports.
    /// </summary>
    public partial class DuctLiningWindow : Window
    {
        private readonly Document _doc;
        private readonly Autodesk.Revit.ApplicationServices.Application _app;
        /// <summary>
        /// Supplies free area, shape kind and system name per element; one instance is reused
        /// across every refresh.
        /// </summary>
        private readonly DuctMetrics _geomService = new DuctMetrics();

        /// <summary>
        /// The full, unfiltered row set. Filtering, footer totals, Apply and Create Schedule all
        /// read it, so rebuilding it discards every earlier tick and material choice.
        /// </summary>
        private List<LiningRow> _rows = new List<LiningRow>();
        /// <summary>
        /// Stays null until the picker returns a name; Apply is disabled and refuses to run while
        /// it is null or empty.
        /// </summary>
        private string _areaParamName;
        /// <summary>
        /// Null means no filter; otherwise it holds the Tag text of the active chip.
        /// </summary>
        private string _activeSystemFilter;
        /// <summary>
        /// Kept between clicks and handed by reference to GridCheckBoxes.Toggle, so that call can
        /// change it.
        /// </summary>
        private LiningRow _tickAnchor;

        /// <summary>
        /// Holds one entry per successful write from the latest Apply. Each Apply replaces it
        /// whole, and a committed Undo empties it, so only the most recent Apply can be undone.
        /// </summary>
        private List<(ElementId Id, string ParamName, double OriginalOrZero)>
            _undoSnapshot = new List<(ElementId, string, double)>();

        public DuctLiningWindow(Document doc, Autodesk.Revit.ApplicationServices.Application app)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _doc = doc;
            _app = app;
        }

        /// <summary>
        /// Opens the picker on Duct Curves, then tries to extend the chosen parameter to Duct
        /// Fittings. A failure on fittings only warns: the name is kept and still used for Ducts.
        /// </summary>
        private void ChooseAreaParamButton_Click(object sender, RoutedEventArgs e)
        {
            // The picker is opened for Duct Curves; the chosen parameter is then
            // bound to Duct Fittings as well.
            Category ductCategory     = Category.GetCategory(_doc, BuiltInCategory.OST_DuctCurves);
            Category fittingsCategory = Category.GetCategory(_doc, BuiltInCategory.OST_DuctFitting);

            var picker = new ParameterPickerWindow(_doc, _app,
                ductCategory, SpecTypeId.Area,
                "Choose the parameter to store duct lining net area in",
                "PELBEZA",
                "Duct Liner Area")
            {
                Owner = this
            };
            // Cancelling leaves the previous parameter name, label and footer as they were.
            if (picker.ShowDialog() != true) return;

            // Stored before the fittings attempt, so a failure below does not undo the choice.
            _areaParamName = picker.ResultParameterName;

            // Looked up by NAME: the definition is read back from the shared parameter
            // FILE itself, which needs nothing from the dialog at all.
            string fittingsIssue = null;
            try
            {
                var nr = new SharedParameterService();
                // The list filled through this out argument is not used.
                List<string> ignore;
                // Names match ignoring case, so "duct liner area" matches "Duct Liner Area". If
                // several definitions share the name, all of them are passed on to the binding
                // call.
                var defs = new List<ExternalDefinition>(
                    nr.ReadSharedParameters(_app, _doc, out ignore)
                      .Where(r => string.Equals(r.Name, _areaParamName, StringComparison.OrdinalIgnoreCase))
                      .Select(r => r.Definition));

                if (defs.Count == 0)
                {
                    fittingsIssue = "'" + _areaParamName + "' is not in the shared parameter file, " +
                        "so it could not be added to Duct Fittings. Point Revit at the right " +
                        "shared parameter file (Manage ‣ Shared Parameters), or pick a parameter " +
                        "that is already on both Ducts and Duct Fittings.";
                }
                else
                {
                    // Changing bindings needs its own transaction. It is committed before the
                    // warnings are judged.
                    using (Transaction t = new Transaction(_doc, "PELBEZA - Bind Duct Lining Parameter"))
                    {
                        t.Start();
                        var result = nr.BindParameters(_doc, _app, defs,
                            new Category[] { fittingsCategory },
                            true,
                            GroupTypeId.Data);
                        // The picker has already bound it to Ducts, so fittings join that binding.
                        bool bound = result.CreatedCount > 0
                            || nr.AddCategoryToBinding(_doc, _app, fittingsCategory, _areaParamName, GroupTypeId.Data);
                        t.Commit();

                        // Reported as a problem only when nothing was bound and Revit gave
                        // warnings. At most three warnings are shown.
                        if (!bound && result.Warnings.Count > 0)
                        {
                            fittingsIssue = string.Join(Environment.NewLine, result.Warnings.Take(3).ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading or binding becomes the message text. Leaving the
                // using block without Commit discards the started transaction.
                fittingsIssue = ex.GetType().Name + " — " + ex.Message;
            }

            // Only a warning: the method goes on to show the name and refresh the footer either
            // way.
            if (fittingsIssue != null)
            {
                MessageBox.Show(
                    "The parameter was set up for Ducts, but adding it to Duct Fittings did not succeed:" +
                        Environment.NewLine + Environment.NewLine + fittingsIssue +
                        Environment.NewLine + Environment.NewLine +
                        "Fittings will be skipped on Apply until this is sorted.",
                    "Duct Fittings not covered",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            AreaParamNameText.Text = _areaParamName;
            // Re-evaluates the Apply button now that a parameter name may exist.
            UpdateFooter();
        }

        /// <summary>
        /// Enumerates Duct Curves AND Duct Fittings. Builds metadata + geometry per row.
        /// </summary>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Fresh rows start ticked, since IsIncluded defaults to true, and carry the material
            // parsed from their type name.
            _rows = new List<LiningRow>();

            // Only instances, never types. Ducts come first and fittings after, which sets the row
            // order before any filtering.
            var ductElements = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_DuctCurves)
                .WhereElementIsNotElementType()
                .ToElements();

            var fittingElements = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_DuctFitting)
                .WhereElementIsNotElementType()
                .ToElements();

            foreach (Element e2 in ductElements.Concat(fittingElements))
            {
                // FreeArea goes straight into AreaSqFt. That value is converted to m² only for
                // display and export, and is written unconverted by Parameter.Set on Apply.
                DuctMetrics.AreaResult ar = _geomService.ComputeFreeArea(e2);
                DuctShapeKind shape = _geomService.GetShapeKind(e2);

                string familyName = "";
                string typeName = "";
                FamilyInstance fi = e2 as FamilyInstance;
                // Fittings are family instances and take their names from the symbol. Ducts fall
                // through to the type lookup, so their family name stays empty.
                if (fi != null)
                {
                    familyName = fi.Symbol?.Family?.Name ?? "";
                    typeName = fi.Symbol?.Name ?? "";
                }
                else
                {
                    // Ducts: read the duct type's name as-is.
                    try
                    {
                        // If the lookup throws, typeName stays empty and the refresh continues.
                        var ductType = _doc.GetElement(e2.GetTypeId());
                        typeName = ductType?.Name ?? "";
                    }
                    catch { }
                }

                string sysType = _geomService.ResolveName(e2);
                // A null result means the material is unknown: the Material column shows "Unknown"
                // and the combo has no selection.
                bool? isGalv = SectionTable.ParseTrend(typeName);

                _rows.Add(new LiningRow
                {
                    RevitElement = e2,
                    CategoryName = e2.Category?.Name ?? "",
                    FamilyName = familyName,
                    TypeName = typeName,
                    Shape = shape,
                    SystemType = sysType,
                    IsGalvanized = isGalv,
                    AreaSqFt = ar.FreeArea
                });
            }

            // The active filter survives a refresh. If its system is no longer present, no chip is
            // highlighted and the grid shows no rows until the filter is cleared.
            BuildSystemChips();
            ApplyFilterAndBind();
            UpdateFooter();
        }

        private void BuildSystemChips()
        {
            SystemChipsPanel.Children.Clear();
            var systems = _rows.Select(r => r.SystemType).Distinct().OrderBy(s => s).ToList();
            foreach (string sys in systems)
            {
                // Chip counts and totals include every row, ticked or not. For example, three rows
                // totalling 107.64 ft² give a label ending "(3) — 10.00 m²".
                var rowsOfSys = _rows.Where(r => r.SystemType == sys).ToList();
                double totalM2 = rowsOfSys.Sum(r => r.AreaSqM);
                var chip = new Button
                {
                    Content = $"{sys} ({rowsOfSys.Count}) — {totalM2:0.00} m²",
                    Style = (Style)FindResource("ChipButton"),
                    Tag = sys
                };
                chip.Click += SystemChip_Click;
                // The highlight is decided from the stored filter on every rebuild, so at most one
                // chip appears active.
                SetChipActive(chip, sys == _activeSystemFilter);
                SystemChipsPanel.Children.Add(chip);
            }
        }

        private void SystemChip_Click(object sender, RoutedEventArgs e)
        {
            string sys = (string)((Button)sender).Tag;
            // Clicking the active chip again clears the filter; clicking another chip switches to
            // that system.
            _activeSystemFilter = (_activeSystemFilter == sys) ? null : sys;
            // Chips are rebuilt entirely so that the previous highlight is dropped.
            BuildSystemChips();
            ApplyFilterAndBind();
        }

        /// <summary>
        /// Resolves a brush against the window's theme. Uses TryFindResource so a missing
        /// key yields the supplied fallback colour.
        /// </summary>
        private static Brush ThemeBrush(FrameworkElement scope, string key,
            byte r, byte g, byte b)
        {
            if (scope.TryFindResource(key) is Brush b2) return b2;
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        }

        /// <summary>
        /// Chip active state: themed background and border when active, transparent otherwise.
        /// </summary>
        private static void SetChipActive(Button chip, bool active)
        {
            if (!active)
            {
                chip.Background = Brushes.Transparent;
                chip.BorderBrush = Brushes.Transparent;
                return;
            }
            chip.Background = ThemeBrush(chip, "ChipActiveBg", 42, 23, 18);
            chip.BorderBrush = ThemeBrush(chip, "ChipActiveBorder", 122, 58, 34);
        }

        private void ApplyFilterAndBind()
        {
            IEnumerable<LiningRow> shown = _rows;
            if (_activeSystemFilter != null)
                shown = shown.Where(r => r.SystemType == _activeSystemFilter);

            // Clear before rebinding so the grid does not keep a selection of rows
            // that are no longer shown.
            ItemsGrid.ItemsSource = null;
            // ToList binds a snapshot of the filtered sequence. The row objects are shared with
            // _rows, so tick and material edits made in the grid reach Apply, Export and the
            // schedules.
            ItemsGrid.ItemsSource = shown.ToList();
        }

        private void ItemsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The footer is refreshed only when Toggle reports that it changed something.
            if (GridCheckBoxes.Toggle(ItemsGrid, e,
                    r => r.IsIncluded, (r, v) => r.IsIncluded = v, ref _tickAnchor)) UpdateFooter();
        }

        private void MaterialCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Events without a LiningRow data context, or with no newly added item, are ignored.
            if (!(sender is ComboBox cb) || cb.DataContext is not LiningRow clickedRow || e.AddedItems.Count == 0)
                return;
            string v = e.AddedItems[0] as string;
            var selected = ItemsGrid.SelectedItems.Cast<object>().OfType<LiningRow>().ToList();
            // If the edited row is part of a multi-row selection, the value goes to every selected
            // row. For example, with three rows selected, choosing GS on one sets all three to GS;
            // otherwise only the edited row changes.
            if (selected.Contains(clickedRow) && selected.Count > 1)
                foreach (var row in selected) row.MaterialSelection = v;
            else
                clickedRow.MaterialSelection = v;
        }

        private void UpdateFooter()
        {
            int total = _rows.Count;
            // Counts cover all rows, not only the filtered view, so ticked rows hidden by a chip
            // still count toward "ready to write" and the checked total.
            int checkedCount = _rows.Count(r => r.IsIncluded);
            SummaryText.Text = $"{total} elements found";
            FooterText.Text = $"{checkedCount} ready to write";
            // Apply needs at least one ticked row and a chosen parameter.
            ApplyButton.IsEnabled = checkedCount > 0 && !string.IsNullOrEmpty(_areaParamName);

            double checkedM2 = _rows.Where(r => r.IsIncluded).Sum(r => r.AreaSqM);
            double allM2 = _rows.Sum(r => r.AreaSqM);
            CheckedTotalText.Text = $"Checked total: {checkedM2:0.00} m²";
            OverallTotalText.Text = $"Overall total (all systems): {allM2:0.00} m²";
        }

        private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            // Exports exactly what the grid shows, so an active chip limits the export. Ticks do
            // not filter; they appear in the Include column instead.
            var rows = (ItemsGrid.ItemsSource as IEnumerable<LiningRow>)?.ToList()
                       ?? new List<LiningRow>();
            if (rows.Count == 0)
            {
                MessageBox.Show("Nothing to export — Refresh first.", "Nothing to export",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new SaveFileDialog
            {
                Title = "Export Duct Lining",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"PELBEZA_DuctLining_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                using (var wb = new XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Duct Lining");
                    string[] headers =
                    {
                        "Element ID", "Category", "Family", "Type", "Shape",
                        "System Type", "Material", "Net Area (m²)", "Include"
                    };
                    for (int c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
                    ws.Range(1, 1, 1, headers.Length).Style.Font.Bold = true;

                    int r = 2;
                    foreach (var row in rows)
                    {
                        ws.Cell(r, 1).Value = row.Id.IntegerValue;
                        ws.Cell(r, 2).Value = row.CategoryName;
                        ws.Cell(r, 3).Value = row.FamilyName;
                        ws.Cell(r, 4).Value = row.TypeName;
                        ws.Cell(r, 5).Value = row.ShapeText;
                        ws.Cell(r, 6).Value = row.SystemType;
                        ws.Cell(r, 7).Value = row.MaterialText;
                        // Written as a number in m², so the sheet can sum it.
                        ws.Cell(r, 8).Value = row.AreaSqM;
                        ws.Cell(r, 9).Value = row.IsIncluded ? "Yes" : "No";
                        r++;
                    }

                    // The total sits directly under the last data row and sums every exported row,
                    // ticked or not. With two data rows, headers fill row 1, data fills rows 2–3,
                    // and the total goes in row 4.
                    ws.Cell(r, 7).Value = "TOTAL";
                    ws.Cell(r, 8).Value = rows.Sum(x => x.AreaSqM);
                    ws.Range(r, 7, r, 8).Style.Font.Bold = true;

                    ws.Columns().AdjustToContents();
                    ws.SheetView.FreezeRows(1);
                    // Saving inside the try means a file that cannot be written ends in the error
                    // box rather than an unhandled exception.
                    wb.SaveAs(dlg.FileName);
                }

                MessageBox.Show("Exported.\n\nFile:\n" + dlg.FileName,
                    "Export complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not export:\n" + ex.Message, "Export failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CreateScheduleButton_Click(object sender, RoutedEventArgs e)
        {
            // Takes every ticked row across all systems and ignores the chip filter.
            var rows = _rows.Where(r => r.IsIncluded).ToList();
            if (rows.Count == 0)
            {
                MessageBox.Show("Refresh first — there is nothing to schedule.",
                    "Create Schedule", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string baseName = Prompt.ForText(this, "Create Schedule", "Schedule name:", "PELBEZA - Duct Lining");
            // A null answer from the prompt is treated as cancel.
            if (baseName == null) return;

            // With a parameter chosen, the area column names that parameter and is flagged
            // IsBuiltIn. Otherwise the column is declared as "Area" with the Area spec. Both
            // variants share the heading "Area (m2)".
            bool useExistingParam = !string.IsNullOrEmpty(_areaParamName);
            var columns = new List<ScheduleFieldSpec>
            {
                new ScheduleFieldSpec
                {
                    Heading = "Family",
                    ParameterName = "Family",
                    DataType = SpecTypeId.String.Text
                },
                new ScheduleFieldSpec
                {
                    Heading = "Type",
                    ParameterName = "Type",
                    DataType = SpecTypeId.String.Text
                },
                new ScheduleFieldSpec
                {
                    Heading = "Shape",
                    ParameterName = "Shape",
                    DataType = SpecTypeId.String.Text
                },
                new ScheduleFieldSpec
                {
                    Heading = "System Type",
                    ParameterName = "System Type",
                    DataType = SpecTypeId.String.Text
                },
                new ScheduleFieldSpec
                {
                    Heading = "Material",
                    ParameterName = "Material",
                    DataType = SpecTypeId.String.Text
                },
                useExistingParam
                    ? new ScheduleFieldSpec
                    {
                        Heading = "Area (m2)",
                        ParameterName = _areaParamName,
                        IsBuiltIn = true
                    }
                    : new ScheduleFieldSpec
                    {
                        Heading = "Area (m2)",
                        ParameterName = "Area",
                        DataType = SpecTypeId.Area
                    }
            };

            ScheduleBuilder builder = new ScheduleBuilder();

            // One schedule per category: Ducts and Fittings.
            var categoryDefs = new (BuiltInCategory bic, Category cat, string label)[]
            {
                (BuiltInCategory.OST_DuctCurves,  Category.GetCategory(_doc, BuiltInCategory.OST_DuctCurves),  "Ducts"),
                (BuiltInCategory.OST_DuctFitting, Category.GetCategory(_doc, BuiltInCategory.OST_DuctFitting), "Fittings")
            };

            int created = 0;
            string report = "";
            foreach (var def in categoryDefs)
            {
                if (def.cat == null) continue;
                // Rows are split by category Id, and rows whose element has no category go into
                // neither schedule.
                var subset = rows.Where(r => r.RevitElement.Category != null && r.RevitElement.Category.Id == def.cat.Id).ToList();
                if (subset.Count == 0) continue;

                var subsetElements = subset.Select(r => r.RevitElement).ToList();
                // Per-element values keyed by the column's parameter name. Area is stored under
                // the same name the area column uses, in the square-foot value held on the row.
                var injected = new Dictionary<ElementId, Dictionary<string, object>>();
                foreach (var row in subset)
                {
                    var vals = new Dictionary<string, object>
                    {
                        ["Family"]      = row.FamilyName ?? "",
                        ["Type"]        = row.TypeName ?? "",
                        ["Shape"]       = row.ShapeText ?? "",
                        ["System Type"] = row.SystemType ?? "",
                        ["Material"]    = row.MaterialText ?? ""
                    };
                    if (useExistingParam) vals[_areaParamName] = row.AreaSqFt;
                    else vals["Area"] = row.AreaSqFt;
                    injected[row.Id] = vals;
                }

                try
                {
                    string detail;
                    // A failure for one category shows a message and moves on to the next
                    // category. The detail text is not used.
                    ViewSchedule sched = builder.CreateSchedule(
                        _doc, _app, def.bic, baseName + " (" + def.label + ")",
                        columns, subsetElements, injected, out detail, false, null);
                    // A null result is neither counted nor reported.
                    if (sched != null)
                    {
                        created++;
                        report += "\n• " + sched.Name;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not create the " + def.label + " schedule:\n" + ex.Message,
                        "Create Schedule failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // If no schedule was created, no summary is shown.
            if (created > 0)
            {
                MessageBox.Show("Created " + created + " schedule(s):" + report +
                    "\n\nOpen from the Project Browser under Schedules/Quantities.",
                    "Schedule created", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_areaParamName))
            {
                MessageBox.Show("Choose an Area parameter first.", "Nothing to apply",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var checkedRows = _rows.Where(r => r.IsIncluded).ToList();
            if (checkedRows.Count == 0)
            {
                MessageBox.Show("Nothing to apply.", "Nothing to apply",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirm = MessageBox.Show(
                $"This will write net area into '{_areaParamName}' on {checkedRows.Count} element(s).\n\nContinue?",
                "Confirm Apply", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // Pre-flight BEFORE any write: the parameter must exist on a sample element
            // of every category in the run; otherwise nothing is changed.
            var missingCategories = checkedRows
                .Where(r => r.RevitElement != null && r.RevitElement.Category != null)
                .GroupBy(r => r.RevitElement.Category.Name)
                .Where(g => {
                    var sample = g.First().RevitElement;
                    Parameter p = null;
                    // A lookup that throws counts as missing, which blocks the whole run.
                    try { p = sample.LookupParameter(_areaParamName); } catch { }
                    return p == null;
                })
                .Select(g => g.Key + " (" + g.Count() + " element(s))")
                .ToList();

            if (missingCategories.Count > 0)
            {
                MessageBox.Show(
                    "'" + _areaParamName + "' does not exist on:" +
                    Environment.NewLine + Environment.NewLine +
                    "    " + string.Join(Environment.NewLine + "    ", missingCategories.ToArray()) +
                    Environment.NewLine + Environment.NewLine +
                    "Nothing has been changed. Add the parameter to that category — re-pick it with 'Choose Area parameter', which binds Ducts and Duct Fittings together — then Apply again.",
                    "Parameter missing on a category",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var beforeList = new List<(ElementId Id, string ParamName, double OriginalOrZero)>();
            int written = 0;
            int skipped = 0;
            int failed = 0;

            // All writes share one transaction. An exception rolls every write back and returns
            // before the undo snapshot is replaced, so the previous snapshot stays usable.
            using (Transaction t = new Transaction(_doc, "PELBEZA - Apply Duct Lining Area"))
            {
                t.Start();
                try
                {
                    foreach (var r in checkedRows)
                    {
                        Parameter p = r.RevitElement.LookupParameter(_areaParamName);
                        // Absent or read-only parameters count as skipped, not failed, and get no
                        // undo entry.
                        if (p == null || p.IsReadOnly) { skipped++; continue; }
                        // Read before Set so that Undo can put it back.
                        double original = p.AsDouble();
                        // A false return from Set means Revit refused the value; the row counts as
                        // failed and no undo entry is recorded.
                        if (p.Set(r.AreaSqFt))
                        {
                            beforeList.Add((r.Id, _areaParamName, original));
                            written++;
                        }
                        else
                        {
                            failed++;
                        }
                    }
                    t.Commit();
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    MessageBox.Show("Rolled back due to an error:\n" + ex.Message,
                        "Apply failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // Replaces any earlier snapshot. When nothing was written, the snapshot is empty and
            // Undo is disabled.
            _undoSnapshot = beforeList;
            UndoButton.IsEnabled = beforeList.Count > 0;

            var notes = new List<string>();
            if (skipped > 0) notes.Add(skipped + " do not carry '" + _areaParamName +
                                       "', or it is read-only there");
            if (failed > 0) notes.Add(failed + " were refused the value by Revit");

            string finalMessage = "Written: " + written;
            if (notes.Count > 0)
                finalMessage += Environment.NewLine + Environment.NewLine +
                    "Skipped:" + Environment.NewLine + "    " +
                    string.Join(Environment.NewLine + "    ", notes.ToArray());
            MessageBox.Show(finalMessage, "Duct lining area applied", MessageBoxButton.OK,
                written == 0 && notes.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            if (_undoSnapshot.Count == 0)
            {
                MessageBox.Show("Nothing to undo.", "Undo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirm = MessageBox.Show(
                $"This will restore {_undoSnapshot.Count} parameter value(s).\n\nContinue?",
                "Confirm Undo", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            int restored = 0;
            int failed = 0;
            using (Transaction t = new Transaction(_doc, "PELBEZA - Undo Duct Lining"))
            {
                t.Start();
                try
                {
                    // Each entry is restored in its own try, so an element that is gone or throws
                    // counts as failed without stopping the rest.
                    foreach (var (id, paramName, origVal) in _undoSnapshot)
                    {
                        try
                        {
                            var el = _doc.GetElement(id);
                            Parameter p = el?.LookupParameter(paramName);
                            // Set's return value is not checked; any attempted write counts as
                            // restored.
                            if (p != null && !p.IsReadOnly) { p.Set(origVal); restored++; }
                            else failed++;
                        }
                        catch { failed++; }
                    }
                    t.Commit();
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    MessageBox.Show("Undo rolled back:\n" + ex.Message, "Undo failed",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            // Cleared only after a committed undo, so a second click reports that there is nothing
            // to undo.
            _undoSnapshot = new List<(ElementId, string, double)>();
            UndoButton.IsEnabled = false;
            MessageBox.Show($"Undo complete.\n\nRestored: {restored}" +
                (failed > 0 ? $"\nFailed: {failed}" : ""),
                "Undo done", MessageBoxButton.OK, failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>
        /// One grid row per element. Only the material and tick properties raise change
        /// notifications; the others are filled once during Refresh.
        /// </summary>
        private class LiningRow : INotifyPropertyChanged
        {
            public Element RevitElement;
            public ElementId Id => RevitElement.Id;
            public string ElementIdText => Id.IntegerValue.ToString();
            public string CategoryName { get; set; }
            public string FamilyName { get; set; }
            public string TypeName { get; set; }
            public DuctShapeKind Shape { get; set; }
            public string ShapeText => Shape.ToString();
            public string SystemType { get; set; }
            private bool? _isGalvanized;
            public bool? IsGalvanized
            {
                get { return _isGalvanized; }
                // Raises three notifications because MaterialText and MaterialSelection are both
                // derived from this value.
                set { _isGalvanized = value; OnPropertyChanged(nameof(IsGalvanized)); OnPropertyChanged(nameof(MaterialText)); OnPropertyChanged(nameof(MaterialSelection)); }
            }
            public string MaterialText => IsGalvanized == true ? "GS" : (IsGalvanized == false ? "BS" : "Unknown");
            public string[] MaterialChoices => new[] { "BS", "GS" };
            public string MaterialSelection
            {
                get => IsGalvanized == true ? "GS" : (IsGalvanized == false ? "BS" : null);
                // "GS" maps to true and "BS" to false; any other string, including null, resets
                // the row to unknown.
                set => IsGalvanized = value == "GS" ? true : (value == "BS" ? false : (bool?)null);
            }
            public double AreaSqFt { get; set; }
            /// <summary>
            /// Square feet to square metres. For example, 10 ft² gives 0.92903 m², which shows as
            /// "0.93".
            /// </summary>
            public double AreaSqM => AreaSqFt * 0.092903;
            public string AreaSqMText => AreaSqM.ToString("0.00");

            /// <summary>
            /// Starts true, so every refreshed row is ticked until the user clears it.
            /// </summary>
            private bool _isIncluded = true;
            public bool IsIncluded
            {
                get { return _isIncluded; }
                set { _isIncluded = value; OnPropertyChanged(nameof(IsIncluded)); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Every caller passes an explicit name, so the CallerMemberName default is never used.
            /// </summary>
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
