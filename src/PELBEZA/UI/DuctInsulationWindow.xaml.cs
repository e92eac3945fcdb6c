/*
 * Lists every duct and duct fitting instance in the model, works out the outer surface area of its
 * insulation, and writes that area into a chosen instance area parameter. Ducts and fittings can
 * each use their own parameter. Refresh reads the model into InsulationRow objects kept in the
 * shared _rows list. System chips filter the grid and assign a thickness per system name, and
 * Refresh turns that into each row's status. Review creates insulation inside a rolled-back
 * transaction only to measure area, while Apply creates missing insulation, writes areas and keeps
 * an undo record for Undo. Export and schedules read the same rows, so Refresh must run before any
 * of them has data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Alignment;
using WallSplitting;
using CadWallImport;
using ElementPlacement;
using ClosedXML.Excel;
using Microsoft.Win32;
using PELBEZA.Models;
using BIC = Autodesk.Revit.DB.BuiltInCategory;
using WpfWindow = System.Windows.Window;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;

namespace PELBEZA.UI
{
    /// <summary>
    /// Duct insulation area tool — reads Ducts AND Duct Fittings, writes the outer insulated surface area
    /// into an instance Area parameter (ducts and fittings separately), plus a quantities SCHEDULE
    /// (per category). Insulation thickness is assigned per System Type through the System Type chip strip
    /// and the "Set for ..." command; the material (BS/GS) can be edited per row or for several selected rows.
    /// </summary>
    public partial class DuctInsulationWindow : WpfWindow
    {
        /// <summary>
        /// The active model: every collector, transaction and lookup in the window runs against it,
        /// while _app is passed on to the parameter picker and the shared-parameter helpers.
        /// </summary>
        private readonly Document _doc;
        private readonly Autodesk.Revit.ApplicationServices.Application _app;

        /// <summary>
        /// Geometry helper shared by Refresh, Review and Apply: it classifies shape, resolves the
        /// system name and measures the free (outer) area of an insulation element in square feet.
        /// </summary>
        private readonly DuctMetrics _geomService = new DuctMetrics();

        /// <summary>
        /// One row per duct or fitting read by the last Refresh. The grid, chips, footer totals,
        /// export, schedules and Apply all read this list, and Refresh replaces it wholesale.
        /// </summary>
        private List<InsulationRow> _rows = new List<InsulationRow>();

        /// <summary>
        /// Apply and its button stay unavailable while this is empty, and every row falls back to
        /// it when no fitting parameter is set.
        /// </summary>
        private string _areaParamName;        // outer insulated surface area (instance Area) — ducts
        private string _fittingAreaParamName; // same for Duct Fittings; null until chosen (v2.28)

        /// <summary>
        /// Undo record of the last committed Apply only: element, parameter name and previous value
        /// in internal units for each successful write. Each Apply replaces it, so an earlier run
        /// can no longer be undone from here.
        /// </summary>
        private List<(ElementId Id, string ParamName, double OldValue)> _paramUndoSnapshot = new List<(ElementId, string, double)>();
        /// <summary>
        /// Insulation elements created by the last committed Apply, which Undo deletes; insulation
        /// that already existed is never added here.
        /// </summary>
        private List<ElementId> _createdInsulationIds = new List<ElementId>();

        // v2.31: per-System-Type-name insulation thickness (mm) — what Apply uses for rows that don't
        // already have their own existing insulation.
        private readonly Dictionary<string, double> _systemThickness =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The grid filter and the target of the thickness command both follow this one value.
        /// </summary>
        private string _activeSystemFilter; // null = show all rows
        /// <summary>
        /// Anchor row kept between clicks for the checkbox toggling helper, which receives it by
        /// reference so it can move it.
        /// </summary>
        private InsulationRow _tickAnchor;

        public DuctInsulationWindow(Document doc, Autodesk.Revit.ApplicationServices.Application app)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _doc = doc;
            _app = app;

            // Preset thicknesses in millimetres. The combo also accepts typed text, which
            // ApplyThicknessButton_Click parses, and "None" clears a system's thickness.
            ThicknessCombo.ItemsSource = new[] { "None", "25", "50", "75", "100" };
            ThicknessCombo.SelectedIndex = 0;
            // Labels the command for the starting state, in which no chip is active.
            UpdateApplyThicknessButtonLabel();
        }

        #region Selection

        // v2.28: which parameter a given row writes to — ducts or fittings (falls back to the
        // main duct parameter if only one has been chosen).
        private string AreaParamFor(InsulationRow row)
        {
            // A null row gets the duct parameter, and so does any row while no fitting parameter
            // is chosen, so one parameter then serves both categories.
            if (row == null) return _areaParamName;
            if (string.IsNullOrEmpty(_fittingAreaParamName)) return _areaParamName;
            bool isFitting = false;
            // Any failure while reading the category leaves isFitting false, which sends the row
            // to the duct parameter.
            try
            {
                // The category id is compared with the numeric value of the built-in fitting
                // category. Once a fitting parameter is set, a fitting row returns
                // _fittingAreaParamName and a duct row still returns _areaParamName.
                isFitting = row.RevitElement != null
                    && row.RevitElement.Category != null
                    && ElementSelection.ToIdValue(row.RevitElement.Category.Id) == (long)BIC.OST_DuctFitting;
            }
            catch { }
            return isFitting ? _fittingAreaParamName : _areaParamName;
        }

        private void ChooseAreaParamButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Both categories are fetched first: the picker works against Ducts, and the fitting
            // category is needed afterwards to extend the binding.
            var ducts = Category.GetCategory(_doc, BIC.OST_DuctCurves);
            var fittings = Category.GetCategory(_doc, BIC.OST_DuctFitting);

            var picker = new ParameterPickerWindow(
                _doc,
                _app,
                ducts,
                SpecTypeId.Area,
                "Choose the parameter to store outer insulated area in",
                "PELBEZA",
                "Duct Insulation Area")
            {
                Owner = this
            };

            // Cancelling the picker leaves the current parameter and the labels untouched.
            if (picker.ShowDialog() != true) return;

            _areaParamName = picker.ResultParameterName;

            string fittingNote = null;
            try
            {
                // The chosen name is matched case-insensitively against the shared parameter file
                // to get a definition that can also be bound to Duct Fittings.
                var harvester = new SharedParameterService();
                var si = harvester.ReadSharedParameters(_app, _doc, out var msg);
                var selected = si.Where(r => string.Equals(r.Name, _areaParamName, StringComparison.OrdinalIgnoreCase))
                                 .Select(r => r.Definition).ToList();

                // With no matching definition, fittings cannot be bound. The note is kept but only
                // shown below when no separate fitting parameter exists.
                if (selected.Count == 0)
                {
                    fittingNote = "'" + _areaParamName + "' is not in the shared parameter file, so it could not be "
                                + "added to Duct Fittings. Point Revit at the right shared parameter file "
                                + "(Manage ‣ Shared Parameters), or pick a parameter that is already on both "
                                + "Ducts and Duct Fittings.";
                }
                else
                {
                    // Binding changes the model, so it needs its own transaction.
                    using (var t = new Transaction(_doc, "PELBEZA - Bind Duct Insulation Parameter"))
                    {
                        t.Start();
                        var res = harvester.BindParameters(_doc, _app, selected, new List<Category> { fittings },
                                                 true, GroupTypeId.Data);
                        // The picker has already bound it to Ducts, so fittings join that binding.
                        bool bound = res.CreatedCount > 0
                            || harvester.AddCategoryToBinding(_doc, _app, fittings, _areaParamName, GroupTypeId.Data);
                        t.Commit();

                        // When neither a new binding nor the extended existing binding worked, up
                        // to three of the helper's warnings become the note.
                        if (!bound && res.Warnings.Count > 0)
                            fittingNote = string.Join(Environment.NewLine, res.Warnings.Take(3).ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is turned into the same note instead of ending the handler, so the
                // duct parameter choice still stands.
                fittingNote = ex.GetType().Name + " — " + ex.Message;
            }

            // The warning is suppressed when a separate fitting parameter is already chosen,
            // because fittings then write to that parameter.
            if (fittingNote != null && string.IsNullOrEmpty(_fittingAreaParamName))
            {
                System.Windows.MessageBox.Show(
                    "The parameter was set up for Ducts, but adding it to Duct Fittings did not succeed:"
                        + Environment.NewLine + Environment.NewLine + fittingNote
                        + Environment.NewLine + Environment.NewLine
                        + "Either sort that out, or choose a separate fitting area parameter — that binds "
                        + "Duct Fittings directly and avoids this entirely.",
                    "Duct Fittings not covered",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }

            // The label and footer update even when the fitting binding failed, since ducts can
            // already be written.
            AreaParamNameText.Text = _areaParamName;
            UpdateFooter();
        }

        private void ChooseFittingAreaParamButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Uses the same picker as for ducts but scoped to Duct Fittings, so the chosen
            // parameter is bound there directly and AreaParamFor starts routing fitting rows to
            // it.
            var fittings = Category.GetCategory(_doc, BIC.OST_DuctFitting);

            var picker = new ParameterPickerWindow(
                _doc,
                _app,
                fittings,
                SpecTypeId.Area,
                "Choose the parameter to store duct FITTING insulated area in",
                "PELBEZA",
                "Duct Fitting Insulation Area")
            {
                Owner = this
            };

            if (picker.ShowDialog() != true) return;

            _fittingAreaParamName = picker.ResultParameterName;
            FittingAreaParamNameText.Text = _fittingAreaParamName;
            UpdateFooter();
        }

        #endregion

        #region Refresh / Apply

        private void RefreshButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Keyed by element id, this keeps each row's tick and material across a re-read, so
            // user edits survive Refresh. Elements no longer in the model drop out, and new ones
            // start with defaults.
            var prevThickness = _rows.ToDictionary(r => r.Id.IntegerValue, r => (r.IsIncluded, r.IsGalvanized));

            _rows = new List<InsulationRow>();

            var ducts = new FilteredElementCollector(_doc).OfCategory(BIC.OST_DuctCurves).WhereElementIsNotElementType().ToElements();
            var fittings = new FilteredElementCollector(_doc).OfCategory(BIC.OST_DuctFitting).WhereElementIsNotElementType().ToElements();

            // Ducts come first and fittings second, which sets the grid's initial order.
            foreach (var e0 in ducts.Concat(fittings))
            {
                var shape = _geomService.GetShapeKind(e0);

                string family = "", typeName = "";
                // Fittings are family instances, so family and type come from the symbol. Ducts
                // are system elements whose type is looked up by id, and a failed lookup leaves
                // the type name empty.
                if (e0 is FamilyInstance fi)
                {
                    family = fi.Symbol?.Family?.Name ?? "";
                    typeName = fi.Symbol?.Name ?? "";
                }
                else
                {
                    try
                    {
                        var et = _doc.GetElement(e0.GetTypeId());
                        typeName = et?.Name ?? "";
                    }
                    catch { }
                }

                string systemType = _geomService.ResolveName(e0);
                // The material flag is parsed from the type name. The result, which may be null,
                // becomes the row's starting material unless a previous choice is restored below.
                bool? galv = SectionTable.ParseTrend(typeName);

                var r = new InsulationRow
                {
                    RevitElement = e0,
                    CategoryName = e0.Category?.Name ?? "",
                    FamilyName = family,
                    TypeName = typeName,
                    Shape = shape,
                    SystemType = systemType,
                    IsGalvanized = galv
                };

                // v2.30: a host that already has DuctInsulation doesn't need one created — report the
                // EXISTING insulation's own thickness and treat that as done.
                var existingInsId = GetFirstExistingInsulationId(e0.Id);
                // A host that already carries insulation takes that insulation's thickness instead
                // of its system's. Revit stores thickness in feet, so 0.164 ft becomes about 50 mm
                // through 304.8 mm per foot.
                if (existingInsId != null && existingInsId != ElementId.InvalidElementId)
                {
                    r.HasExistingInsulation = true;
                    var insEl = _doc.GetElement(existingInsId) as InsulationLiningBase;
                    double existingMm = (insEl?.Thickness ?? 0) * 304.8;
                    r.ExistingThicknessMm = existingMm;
                    r.AssignedThicknessMm = existingMm;
                    r.StatusText = $"Existing insulation ({existingMm:0} mm) — will use as-is";
                    try
                    {
                        // The free area comes back in square feet and 0.092903 converts it, so 100
                        // ft² shows as 9.29 m². A failed measurement leaves AreaSqM empty.
                        var ins = _geomService.ComputeFreeArea(insEl);
                        r.AreaSqM = ins.FreeArea * 0.092903;
                    }
                    catch { }
                }
                else
                {
                    // Without existing insulation the thickness comes from the per-system table,
                    // and a missing entry means Apply will skip the row. These rows get no area
                    // until Review runs, so any Refresh clears an earlier preview.
                    var assigned = _systemThickness.TryGetValue(systemType, out var t) ? (double?)t : null;
                    r.AssignedThicknessMm = assigned;
                    r.StatusText = assigned.HasValue && assigned.Value > 0
                        ? $"Will create {assigned.Value:0} mm insulation"
                        : "No thickness set for this system — will be skipped";
                }

                // The previous tick and material are restored last so that they override the
                // parsed material.
                if (prevThickness.TryGetValue(r.Id.IntegerValue, out var prev))
                {
                    r.IsIncluded = prev.Item1;
                    r.IsGalvanized = prev.Item2;
                }

                _rows.Add(r);
            }

            // Chips, grid and footer are rebuilt from the new rows so that every total reflects
            // them.
            BuildSystemChips();
            ApplyFilterAndBind();
            UpdateFooter();
        }

        private void ReviewAreasButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only rows that would get new insulation are previewed, since rows with existing
            // insulation already got their area during Refresh.
            var pending = _rows.Where(r => !r.HasExistingInsulation && r.AssignedThicknessMm.HasValue && r.AssignedThicknessMm.Value > 0).ToList();
            if (pending.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "Nothing pending to review — either everything already has insulation, or no system has a thickness assigned yet.",
                    "Nothing to review", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The preview uses the first Duct Insulation Type in the project, the same choice
            // Apply makes.
            var type = FindExistingInsulationType();
            if (type == null)
            {
                System.Windows.MessageBox.Show(
                    "No Duct Insulation Type exists in this project yet, so a real area can't be previewed. "
                    + "Apply will explain this in full when you get there.",
                    "Nothing to review", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Create, measure, fully undo — nothing is kept until Apply.
            using (Transaction t = new Transaction(_doc, "PELBEZA - Preview Insulation Area"))
            {
                t.Start();
                // The rollback in finally discards every preview insulation element even if
                // measuring throws. The model is left as it was, while the measured areas stay on
                // the rows.
                try
                {
                    foreach (var r in pending)
                    {
                        try
                        {
                            // Thickness goes from millimetres to feet, so 50 mm becomes about
                            // 0.164 ft. A row that Revit refuses is skipped silently and keeps its
                            // old area.
                            var ins = Autodesk.Revit.DB.Mechanical.DuctInsulation.Create(_doc, r.Id, type, r.AssignedThicknessMm.Value / 304.8);
                            var data = _geomService.ComputeFreeArea(ins);
                            r.AreaSqM = data.FreeArea * 0.092903;
                        }
                        catch { }
                    }
                }
                finally
                {
                    t.RollBack();
                }
            }

            // Rebinding is what shows the new areas, because AreaSqM raises no change notification
            // of its own.
            BuildSystemChips();
            ApplyFilterAndBind();
            UpdateFooter();
        }

        private void BuildSystemChips()
        {
            // Old chips are removed and rebuilt from scratch, each with a fresh click handler, so
            // counts, totals and the active highlight stay in step with _rows.
            SystemChipsPanel.Children.Clear();
            // Distinct here is case-sensitive while the thickness table ignores case, so two names
            // differing only in case get separate chips but share one thickness.
            var groups = _rows.Select(r => r.SystemType).Distinct().OrderBy(s => s).ToList();
            foreach (var sys in groups)
            {
                var inGroup = _rows.Where(r => r.SystemType == sys).ToList();
                // Only rows with a known area are summed: rows of 2.5 m² and 1.25 m² plus one
                // unknown show 3.75 m².
                double totalArea = inGroup.Where(r => r.AreaSqM.HasValue).Sum(r => r.AreaSqM.Value);
                var chip = new System.Windows.Controls.Button
                {
                    Content = $"{sys} ({inGroup.Count}) — {totalArea:0.00} m²",
                    Style = (System.Windows.Style)FindResource("ChipButton"),
                    Tag = sys
                };
                chip.Click += SystemChip_Click;
                // The chip whose Tag equals the active filter is highlighted.
                SetChipActive(chip, sys == _activeSystemFilter);
                SystemChipsPanel.Children.Add(chip);
            }
        }

        private void SystemChip_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var sys = (string)((System.Windows.Controls.Button)sender).Tag;
            // Clicking the active chip again clears the filter, and clicking another chip switches
            // to it. The label update keeps the thickness command naming what it will change.
            _activeSystemFilter = (_activeSystemFilter == sys) ? null : sys;
            BuildSystemChips();
            ApplyFilterAndBind();
            UpdateApplyThicknessButtonLabel();
        }

        private void UpdateApplyThicknessButtonLabel()
        {
            ApplyThicknessButton.Content = _activeSystemFilter != null
                ? "Set for " + _activeSystemFilter
                : "Set for ALL systems";
        }

        private static void SetChipActive(System.Windows.Controls.Button chip, bool active)
        {
            // Inactive chips go fully transparent, and active ones take the theme brushes.
            if (!active)
            {
                chip.Background = System.Windows.Media.Brushes.Transparent;
                chip.BorderBrush = System.Windows.Media.Brushes.Transparent;
                return;
            }
            chip.Background = ThemeBrush(chip, "ChipActiveBg", 0x2A, 0x17, 0x12);
            chip.BorderBrush = ThemeBrush(chip, "ChipActiveBorder", 0x7A, 0x3A, 0x22);
        }

        /// <summary>
        /// Looks the brush up in the theme resources visible to the chip, and falls back to a fixed
        /// colour built from the given bytes when the key is absent or is not a brush.
        /// </summary>
        private static System.Windows.Media.Brush ThemeBrush(System.Windows.FrameworkElement scope, string key, byte r, byte g, byte b)
            => (scope.TryFindResource(key) as System.Windows.Media.Brush)
               ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));

        private void ApplyFilterAndBind()
        {
            IEnumerable<InsulationRow> shown = _rows;
            if (_activeSystemFilter != null)
                shown = shown.Where(r => r.SystemType == _activeSystemFilter);

            // Clearing ItemsSource before assigning a fresh list makes the grid rebuild every row,
            // which is how changed areas and statuses appear.
            ItemsGrid.ItemsSource = null;
            ItemsGrid.ItemsSource = shown.ToList();
        }

        private void ApplyThicknessButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // System names come from _rows, so without rows there is nothing to assign.
            if (_rows.Count == 0)
            {
                System.Windows.MessageBox.Show("Refresh first so there's at least one System Type to set.",
                    "Nothing to set", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var raw = ThicknessCombo.Text?.Trim();
            double? thicknessMm = null;
            // "None", in any letter case, removes the thickness; anything else must parse as a
            // positive number.
            if (!string.Equals(raw, "None", StringComparison.OrdinalIgnoreCase))
            {
                // Invariant culture is tried first so that "50" or "37.5" work everywhere, then
                // the current culture. Zero, negative values and text such as "abc" are rejected
                // with a message, and nothing changes.
                if (!(double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                       || double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out parsed))
                    || !(parsed > 0))
                {
                    System.Windows.MessageBox.Show("\"" + raw + "\" isn't a thickness this tool understands. Type a plain number in millimetres, or \"None\" to clear it.",
                        "Thickness not understood", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                thicknessMm = parsed;
            }

            // With a chip active only that system changes. Otherwise every system present in the
            // rows gets the same value, so entering 50 sets all of them to 50 mm.
            var targets = _activeSystemFilter != null
                ? new[] { _activeSystemFilter }
                : _rows.Select(r => r.SystemType).Distinct().ToArray();

            foreach (var sys in targets)
            {
                if (thicknessMm.HasValue) _systemThickness[sys] = thicknessMm.Value;
                else _systemThickness.Remove(sys);
            }

            // The re-read turns the updated table into each row's thickness and status.
            RefreshButton_Click(sender, e); // re-assign Status messages and recompute the footer
        }

        // v2.30: the first DuctInsulation already hosting this element (null if none).
        private ElementId GetFirstExistingInsulationId(ElementId hostId)
        {
            try
            {
                // Returns the first insulation id Revit reports for the host, or null when there
                // is none or the call throws, so callers treat both cases as no insulation.
                var ids = InsulationLiningBase.GetInsulationIds(_doc, hostId);
                return ids != null && ids.Count > 0 ? ids.First() : null;
            }
            catch { return null; }
        }

        private void ItemsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The shared helper decides whether the click toggled IsIncluded on one or more rows
            // and updates the anchor. The footer is recomputed only when the helper reports a
            // change.
            if (GridCheckBoxes.Toggle<InsulationRow>(ItemsGrid, e, r => r.IsIncluded, (r, v) => r.IsIncluded = v, ref _tickAnchor))
            {
                UpdateFooter();
            }
        }

        // v2.29: the inline material (BS/GS) dropdown on each row.
        private void MaterialCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignores events raised by anything other than a row's combo, and events that only
            // removed a selection.
            if (!(sender is System.Windows.Controls.ComboBox cb) || !(cb.DataContext is InsulationRow row) ||
                e.AddedItems.Count == 0)
                return;

            var newMaterial = e.AddedItems[0] as string;
            var selectedRows = ItemsGrid.SelectedItems.Cast<object>().OfType<InsulationRow>().ToList();
            // The bulk path requires the edited row to be among the highlighted rows and at least
            // two rows to be highlighted; otherwise only this row changes.
            if (selectedRows.Contains(row) && selectedRows.Count > 1)
            {
                // editing one of several highlighted rows -> applies to ALL of them, not just this row
                foreach (var r in selectedRows) r.MaterialSelection = newMaterial;
            }
            else
            {
                row.MaterialSelection = newMaterial;
            }
        }

        private void UpdateFooter()
        {
            int total = _rows.Count;
            int included = _rows.Count(r => r.IsIncluded);

            SummaryText.Text = $"{total} elements found";

            bool hasAreaParam = !string.IsNullOrEmpty(_areaParamName);
            // Apply needs at least one ticked row and a duct area parameter; the fitting parameter
            // is optional.
            ApplyButton.IsEnabled = included > 0 && hasAreaParam;

            // The checks run in this order so that the most basic missing step is reported first.
            if (total == 0)
                FooterText.Text = "Press Refresh to read the model.";
            else if (included == 0)
                FooterText.Text = "Nothing ticked — tick the rows you want written.";
            else if (!hasAreaParam)
                FooterText.Text = $"{included} ready — choose a duct area parameter first.";
            else
                FooterText.Text = $"{included} ready to process";

            // v2.31: running display totals — ticked rows, and all rows
            double checkedArea = _rows.Where(r => r.IsIncluded && r.AreaSqM.HasValue).Sum(r => r.AreaSqM.Value);
            // Unknown areas count as nothing, so the totals grow as Refresh and Review fill them
            // in.
            double overallArea = _rows.Where(r => r.AreaSqM.HasValue).Sum(r => r.AreaSqM.Value);
            CheckedTotalText.Text = $"Checked total: {checkedArea:0.00} m²";
            OverallTotalText.Text = $"Overall total (all systems): {overallArea:0.00} m²";
        }

        #endregion

        #region Export Excel

        private void ExportExcelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Exports the rows the grid currently shows, so an active system filter limits the
            // file to that system. Unticked rows are included and marked "No".
            var rows = (ItemsGrid.ItemsSource as IEnumerable<InsulationRow>)?.ToList() ?? new List<InsulationRow>();
            if (rows.Count == 0)
            {
                System.Windows.MessageBox.Show("Nothing to export — Refresh first.",
                    "Nothing to export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var sfd = new SaveFileDialog
            {
                Title = "Export Duct Insulation",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"PELBEZA_DuctInsulation_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };
            // Cancelling the dialog returns without writing a file.
            if (sfd.ShowDialog() != true) return;

            try
            {
                using (var wb = new XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Duct Insulation");
                    string[] headers = { "Element ID", "Category", "Family", "Type", "Shape", "System Type", "Material", "Thickness (mm)", "Area (m²)", "Status", "Include" };
                    for (int i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
                    ws.Range(1, 1, 1, headers.Length).Style.Font.Bold = true;

                    int rIdx = 2;
                    foreach (var r in rows)
                    {
                        ws.Cell(rIdx, 1).Value = r.Id.IntegerValue;
                        ws.Cell(rIdx, 2).Value = r.CategoryName;
                        ws.Cell(rIdx, 3).Value = r.FamilyName;
                        ws.Cell(rIdx, 4).Value = r.TypeName;
                        ws.Cell(rIdx, 5).Value = r.ShapeText;
                        ws.Cell(rIdx, 6).Value = r.SystemType;
                        ws.Cell(rIdx, 7).Value = r.MaterialText;
                        // A missing thickness or area is written as 0, which keeps both columns
                        // numeric.
                        ws.Cell(rIdx, 8).Value = r.AssignedThicknessMm ?? 0;
                        ws.Cell(rIdx, 9).Value = r.AreaSqM ?? 0;
                        ws.Cell(rIdx, 10).Value = r.StatusText;
                        ws.Cell(rIdx, 11).Value = r.IsIncluded ? "Yes" : "No";
                        rIdx++;
                    }

                    // The total goes in the row after the data, under the thickness and area
                    // columns, and sums only rows with a known area.
                    ws.Cell(rIdx, 8).Value = "TOTAL";
                    ws.Cell(rIdx, 9).Value = rows.Where(x => x.AreaSqM.HasValue).Sum(x => x.AreaSqM.Value);
                    ws.Range(rIdx, 8, rIdx, 9).Style.Font.Bold = true;

                    // Columns are sized to their content and the header row stays frozen while
                    // scrolling.
                    ws.Columns().AdjustToContents();
                    ws.SheetView.FreezeRows(1);

                    wb.SaveAs(sfd.FileName);
                }

                System.Windows.MessageBox.Show("Exported.\n\nFile:\n" + sfd.FileName,
                    "Export complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure while building or saving the workbook is reported, and nothing else
                // changes.
                System.Windows.MessageBox.Show("Could not export:\n" + ex.Message,
                    "Export failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Create Schedule

        // v2.31: one quantities sheet per category (Ducts / Fittings), not one mixed sheet.
        private void CreateScheduleButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only ticked rows are scheduled, across all systems and regardless of the chip
            // filter.
            var all = _rows.Where(r => r.IsIncluded).ToList();
            if (all.Count == 0)
            {
                System.Windows.MessageBox.Show("Refresh first — there is nothing to schedule.",
                    "Create Schedule", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var baseName = Prompt.ForText(this, "Create Schedule", "Schedule name:",
                "PELBEZA - Duct Insulation");
            // A null result means the prompt was cancelled.
            if (baseName == null) return;

            bool hasAreaParam = !string.IsNullOrEmpty(_areaParamName);

            // Builds the column list for one sheet: five text columns, plus an area column that
            // uses the given parameter when there is one and a field named "Area" otherwise.
            Func<string, List<ScheduleFieldSpec>> cols = areaParam =>
            {
                var list = new List<ScheduleFieldSpec>
                {
                    new ScheduleFieldSpec { Heading = "Family",      ParameterName = "Family",      DataType = SpecTypeId.String.Text },
                    new ScheduleFieldSpec { Heading = "Type",        ParameterName = "Type",        DataType = SpecTypeId.String.Text },
                    new ScheduleFieldSpec { Heading = "Shape",       ParameterName = "Shape",       DataType = SpecTypeId.String.Text },
                    new ScheduleFieldSpec { Heading = "System Type", ParameterName = "System Type", DataType = SpecTypeId.String.Text },
                    new ScheduleFieldSpec { Heading = "Material",    ParameterName = "Material",    DataType = SpecTypeId.String.Text },
                };

                if (string.IsNullOrEmpty(areaParam))
                    list.Add(new ScheduleFieldSpec { Heading = "Area (m2)", ParameterName = "Area", DataType = SpecTypeId.Area });
                else
                    list.Add(new ScheduleFieldSpec { Heading = "Area (m2)", ParameterName = areaParam, IsBuiltIn = true });

                return list;
            };

            var builder = new WallSplitting.ScheduleBuilder();
            // Each entry holds a built-in category, its category object and the suffix added to
            // the schedule name, giving names such as "PELBEZA - Duct Insulation (Ducts)".
            var sheets = new[]
            {
                new Triple<BIC, Category, string>(BIC.OST_DuctCurves, Category.GetCategory(_doc, BIC.OST_DuctCurves), "Ducts"),
                new Triple<BIC, Category, string>(BIC.OST_DuctFitting, Category.GetCategory(_doc, BIC.OST_DuctFitting), "Fittings"),
            };

            int created = 0;
            string summary = "";

            foreach (var sheet in sheets)
            {
                // A category missing from the document, or one with no ticked rows, produces no
                // schedule.
                if (sheet.Second() == null) continue;

                var sheetRows = all.Where(r => r.RevitElement.Category != null && r.RevitElement.Category.Id == sheet.Second().Id).ToList();
                if (sheetRows.Count == 0) continue;

                var sheetElements = sheetRows.Select(r => r.RevitElement).ToList();
                // v2.28: each category reads/writes its own area parameter.
                string sheetAreaParam = AreaParamFor(sheetRows[0]);
                // All rows on a sheet share one category, so the first row decides the area
                // parameter for the whole sheet.
                var columns = cols(sheetAreaParam);
                bool sheetHasAreaParam = hasAreaParam && !string.IsNullOrEmpty(sheetAreaParam);
                // Starting values per element, keyed by field name. Areas go back to square feet
                // because Revit stores them that way, so 9.29 m² ÷ 0.092903 gives about 100 ft².
                var initValues = new Dictionary<ElementId, Dictionary<string, object>>();
                foreach (var r in sheetRows)
                {
                    var fields = new Dictionary<string, object>
                    {
                        { "Family", r.FamilyName ?? "" },
                        { "Type", r.TypeName ?? "" },
                        { "Shape", r.ShapeText ?? "" },
                        { "System Type", r.SystemType ?? "" },
                        { "Material", r.MaterialText ?? "" }
                    };
                    // The area is stored under the chosen parameter name when there is one and
                    // under "Area" otherwise. Rows without a known area get no area entry.
                    if (sheetHasAreaParam)
                    {
                        if (r.AreaSqM.HasValue) fields[sheetAreaParam] = r.AreaSqM.Value / 0.092903; // m² -> ft²
                    }
                    else if (r.AreaSqM.HasValue)
                    {
                        fields["Area"] = r.AreaSqM.Value / 0.092903;
                    }
                    initValues[r.Id] = fields;
                }

                try
                {
                    // A failure on one category is reported and the loop moves on, so the other
                    // sheet can still be created.
                    var createdSchedule = builder.CreateSchedule(_doc, _app, sheet.First(), baseName + " (" + sheet.Third() + ")", columns,
                        sheetElements, initValues, out var errMsg, false, null);

                    if (createdSchedule != null) { created++; summary += "\n• " + createdSchedule.Name; }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Could not create the " + sheet.Third() + " schedule:\n" + ex.Message,
                        "Create Schedule failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // The summary appears only when at least one schedule was created.
            if (created > 0)
            {
                System.Windows.MessageBox.Show("Created " + created + " schedule(s):" + summary +
                    "\n\nOpen from the Project Browser under Schedules/Quantities.",
                    "Schedule created", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        #endregion

        #region Apply

        private void ApplyButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Same requirement as the footer uses to enable the button.
            if (string.IsNullOrEmpty(_areaParamName))
            {
                System.Windows.MessageBox.Show("Choose an Area parameter first.",
                    "Nothing to apply", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // All ticked rows are taken, across every system and regardless of the chip filter.
            var toApply = _rows.Where(r => r.IsIncluded).ToList();
            if (toApply.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    _rows.Count == 0
                        ? "Nothing has been read yet — press Refresh first."
                        : "No row is ticked. Tick the ducts you want written, then Apply.",
                    "Nothing to apply", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // v2.31: a row with no existing insulation only gets insulation created when a thickness is
            // assigned for its System Type.
            bool wouldCreateInsulation = toApply.Any(r => !r.HasExistingInsulation && r.AssignedThicknessMm.HasValue && r.AssignedThicknessMm.Value > 0);

            // Names the target parameter, or both parameters, for the confirmation text.
            string fittingNote = string.IsNullOrEmpty(_fittingAreaParamName)
                ? "'" + _areaParamName + "'"
                : $"'{_areaParamName}' (ducts) and '{_fittingAreaParamName}' (fittings)";

            // Counts ticked elements whose target parameter already holds a non-zero value, so the
            // prompt can warn about overwrites. Parameters that cannot be read are not counted.
            int preExisting = 0;
            foreach (var r in toApply)
            {
                try
                {
                    var p = r.RevitElement.LookupParameter(AreaParamFor(r));
                    if (p != null && p.HasValue && Math.Abs(p.AsDouble()) > 1e-9) preExisting++;
                }
                catch { }
            }

            var warn = preExisting == 0 ? "" :
                "\n\n" + preExisting +
                " of them already hold a value — those will be OVERWRITTEN " +
                "with the freshly measured area. Undo Last Apply puts the old values back.";

            var prompt = $"This will write outer insulated area into {fittingNote} on {toApply.Count} element(s), creating insulation at each row's " +
                  "assigned System thickness where none exists yet. Rows with no thickness assigned for their system are skipped." + warn + "\n\nContinue?";

            MessageBoxResult confirm = System.Windows.MessageBox.Show(
                prompt,
                "Confirm Apply",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            // v2.28: resolve the area parameter once per category present in the selection, rather than
            // once for everything — ducts and fittings may have DIFFERENT parameters now.
            var missingParamBy = new List<string>();
            // Grouping by category name checks each category's parameter once on a sample element,
            // so 40 ducts and 12 fittings need two lookups. Categories with an empty parameter
            // name are not checked.
            foreach (var grp in toApply.Where(r => r.RevitElement != null && r.RevitElement.Category != null)
                                        .GroupBy(r => r.RevitElement.Category.Name))
            {
                var sample = grp.First();
                string p = AreaParamFor(sample);
                if (string.IsNullOrEmpty(p)) continue;

                Parameter found = null;
                try { found = sample.RevitElement.LookupParameter(p); } catch { }
                // Any category found without its parameter stops Apply before the transaction
                // opens.
                if (found == null)
                    missingParamBy.Add(grp.Key + " (" + grp.Count() + " element(s)) — needs '" + p + "'");
            }

            // Abort BEFORE opening the transaction, so nothing is changed.
            if (missingParamBy.Count > 0)
            {
                System.Windows.MessageBox.Show(
                    "The area parameter does not exist on:" + Environment.NewLine + Environment.NewLine
                    + "    " + string.Join(Environment.NewLine + "    ", missingParamBy.ToArray()) + Environment.NewLine + Environment.NewLine
                    + "Nothing has been changed. Re-pick the parameter for that category — the duct button binds "
                    + "Ducts, the fitting button binds Duct Fittings — then Apply again.",
                    "Parameter missing on a category", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Undo records are gathered locally and copied to the fields only after commit, so a
            // rolled-back run leaves the previous undo record intact.
            var paramUndoSnapshot   = new List<(ElementId, string, double)>();
            var createdInsulationIds = new List<ElementId>();

            int written = 0;
            int createdInsulationCount = 0;
            int skippedNoThickness = 0;
            int skippedNoInsulationCreated = 0;
            int skippedReadOnlyParam = 0;
            int skippedSetRefused = 0;

            using (Transaction t = new Transaction(_doc, "PELBEZA - Apply Duct Insulation Area"))
            {
                t.Start();
                try
                {
                    // Every insulation created in this run uses the first Duct Insulation Type. A
                    // type is only required when some row needs insulation created, so a run that
                    // only rewrites existing insulation proceeds without one.
                    var insType = FindExistingInsulationType();

                    if (insType == null && wouldCreateInsulation)
                    {
                        t.RollBack();
                        System.Windows.MessageBox.Show(
                            "No Duct Insulation Type exists in this project yet, and PELBEZA can't safely invent one "
                            + "(its material/construction would need to match your project's actual standard).\n\n"
                            + "Add insulation to any one duct in Revit first (Modify | Ducts → Add Insulation), or "
                            + "load a Duct Insulation Type from a template, then run this tool again.",
                            "No insulation type found", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    foreach (var r in toApply)
                    {
                        // Insulation is looked up again now instead of trusting the row's flag, so
                        // insulation added in Revit since Refresh is reused rather than
                        // duplicated.
                        var existingId = GetFirstExistingInsulationId(r.Id);

                        if (existingId == null || existingId == ElementId.InvalidElementId)
                        {
                            // A row with no existing insulation and no positive thickness for its
                            // system is counted and skipped.
                            if (!(r.AssignedThicknessMm.HasValue && r.AssignedThicknessMm.Value > 0))
                            {
                                skippedNoThickness++;
                                continue;
                            }
                            try
                            {
                                // Thickness goes from millimetres to feet. Created ids are kept so
                                // Undo can delete them, and a refusal by Revit only skips that
                                // row.
                                var created = Autodesk.Revit.DB.Mechanical.DuctInsulation.Create(_doc, r.Id, insType, r.AssignedThicknessMm.Value / 304.8);
                                existingId = created.Id;
                                createdInsulationIds.Add(existingId);
                                createdInsulationCount++;
                            }
                            catch
                            {
                                skippedNoInsulationCreated++;
                                continue;
                            }
                        }

                        var insElement = _doc.GetElement(existingId);
                        // A measuring exception is not caught per row, so it reaches the outer
                        // handler and rolls back the whole run.
                        var ins = _geomService.ComputeFreeArea(insElement);

                        string paramForRow = AreaParamFor(r);
                        var p = r.RevitElement.LookupParameter(paramForRow);
                        // A missing or read-only parameter skips the row, but any insulation just
                        // created for it stays in the model and in the undo list.
                        if (p == null || p.IsReadOnly)
                        {
                            skippedReadOnlyParam++;
                            continue;
                        }

                        // The old value is read first so the snapshot can restore it. FreeArea is
                        // written unchanged because it and Revit's area values are both in square
                        // feet.
                        double oldVal = p.AsDouble();
                        // Only writes that Revit accepts are counted and recorded for undo.
                        if (p.Set(ins.FreeArea))
                        {
                            paramUndoSnapshot.Add((r.Id, paramForRow, oldVal));
                            written++;
                        }
                        else
                        {
                            skippedSetRefused++;
                        }
                    }

                    t.Commit();
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    System.Windows.MessageBox.Show("Rolled back due to an error:\n" + ex.Message,
                        "Apply failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            _paramUndoSnapshot = paramUndoSnapshot;
            _createdInsulationIds = createdInsulationIds;
            // Undo becomes available when this run wrote a value or created insulation.
            UndoButton.IsEnabled = paramUndoSnapshot.Count > 0 || createdInsulationIds.Count > 0;

            var skippedLines = new List<string>();
            if (skippedNoThickness > 0) skippedLines.Add(skippedNoThickness + " had no thickness assigned for their system — set one in the System Type chips");
            if (skippedNoInsulationCreated > 0) skippedLines.Add(skippedNoInsulationCreated + " were refused insulation by Revit (odd geometry, or no connectors)");
            // The wording depends on whether one parameter serves both categories.
            if (skippedReadOnlyParam > 0) skippedLines.Add(skippedReadOnlyParam + " do not carry " + (string.IsNullOrEmpty(_fittingAreaParamName) ? "'" + _areaParamName + "'" : "their category's area parameter") + ", or it is read-only there");
            if (skippedSetRefused > 0) skippedLines.Add(skippedSetRefused + " were refused the value by Revit");

            string msg = "Written: " + written + Environment.NewLine +
                "New insulation created: " + createdInsulationCount;

            if (skippedLines.Count > 0)
                msg += Environment.NewLine + Environment.NewLine + "Skipped:" +
                    Environment.NewLine + "    " + string.Join(Environment.NewLine + "    ", skippedLines.ToArray());

            // When nothing was written, created insulation may still have changed the model, and
            // the message says so.
            if (written == 0)
                msg += Environment.NewLine + Environment.NewLine +
                    "Nothing was written. The reasons above say why — the model is unchanged apart from any insulation created.";

            System.Windows.MessageBox.Show(msg,
                "Duct insulation area applied",
                MessageBoxButton.OK, written == 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        private ElementId FindExistingInsulationType()
        {
            // Returns the first Duct Insulation Type the collector yields, or null when the
            // project has none; no particular type is preferred.
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(Autodesk.Revit.DB.Mechanical.DuctInsulationType))
                .Cast<Autodesk.Revit.DB.Mechanical.DuctInsulationType>()
                .FirstOrDefault()?.Id;
        }

        #endregion

        #region Undo

        private void UndoButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Both lists are empty when no Apply has committed since the last undo.
            if (_paramUndoSnapshot.Count == 0 && _createdInsulationIds.Count == 0)
            {
                System.Windows.MessageBox.Show("Nothing to undo.",
                    "Undo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MessageBoxResult confirm = System.Windows.MessageBox.Show(
                $"This will restore {_paramUndoSnapshot.Count} parameter value(s) and delete {_createdInsulationIds.Count} " +
                "insulation element(s) this run created.\n\nContinue?",
                "Confirm Undo",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            int restored = 0;
            int failed = 0;
            int removed = 0;

            using (Transaction t = new Transaction(_doc, "PELBEZA - Undo Duct Insulation"))
            {
                t.Start();
                try
                {
                    // Values are restored before created insulation is deleted, all in one
                    // transaction. A failure on one entry is counted and does not stop the rest.
                    foreach (var entry in _paramUndoSnapshot)
                    {
                        try
                        {
                            var p = _doc.GetElement(entry.Id)?.LookupParameter(entry.ParamName);
                            // A deleted element or a parameter that is now read-only counts as a
                            // failure.
                            if (p != null && !p.IsReadOnly)
                            {
                                p.Set(entry.OldValue);
                                restored++;
                            }
                            else
                            {
                                failed++;
                            }
                        }
                        catch
                        {
                            failed++;
                        }
                    }

                    foreach (var id in _createdInsulationIds)
                    {
                        try
                        {
                            // Insulation already removed by other means is skipped and counted as
                            // neither removed nor failed.
                            if (_doc.GetElement(id) != null)
                            {
                                _doc.Delete(id);
                                removed++;
                            }
                        }
                        catch
                        {
                            failed++;
                        }
                    }

                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Only an exception that escapes the loops rolls everything back, which leaves
                    // the undo record in place for another attempt.
                    t.RollBack();
                    System.Windows.MessageBox.Show("Undo rolled back:\n" + ex.Message,
                        "Undo failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // After a committed undo the record is cleared, so the same changes cannot be undone
            // twice.
            _paramUndoSnapshot = new List<(ElementId, string, double)>();
            _createdInsulationIds = new List<ElementId>();
            UndoButton.IsEnabled = false;

            System.Windows.MessageBox.Show(
                $"Undo complete.\n\nParameters restored: {restored}\nInsulation elements removed: {removed}"
                    + (failed > 0 ? $"\nFailed: {failed}" : ""),
                "Undo done", MessageBoxButton.OK, failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        #endregion

        #region Row model

        /// <summary>
        /// Grid row wrapping one Revit element. Only IsGalvanized and IsIncluded raise change
        /// notifications, so changes to other properties show only after the grid is rebound.
        /// </summary>
        private class InsulationRow : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Must be set before Id or ElementIdText is read, since both derive from it.
            /// </summary>
            public Element RevitElement;

            private bool? _isGalvanized;
            /// <summary>
            /// New rows start ticked.
            /// </summary>
            private bool _isIncluded = true;

            public ElementId Id => RevitElement.Id;
            public string ElementIdText => Id.IntegerValue.ToString();

            public string CategoryName { get; set; }
            public string FamilyName { get; set; }
            public string TypeName { get; set; }
            public DuctShapeKind Shape { get; set; }
            public string ShapeText => Shape.ToString();
            public string SystemType { get; set; }

            /// <summary>
            /// Setting the flag also notifies MaterialText and MaterialSelection, so the row's text
            /// and combo follow every change, including bulk edits.
            /// </summary>
            public bool? IsGalvanized
            {
                get => _isGalvanized;
                set
                {
                    _isGalvanized = value;
                    OnPropertyChanged(nameof(IsGalvanized));
                    OnPropertyChanged(nameof(MaterialText));
                    OnPropertyChanged(nameof(MaterialSelection));
                }
            }

            /// <summary>
            /// Display text for the grid and the export; a null flag shows as "Unknown".
            /// </summary>
            public string MaterialText
            {
                get
                {
                    if (IsGalvanized == true) return "GS";
                    if (IsGalvanized == false) return "BS";
                    return "Unknown";
                }
            }

            /// <summary>
            /// Options offered by the material combo on each row.
            /// </summary>
            public string[] MaterialChoices => new[] { "BS", "GS" };

            /// <summary>
            /// Bound to the row's combo, where a null flag shows no selection. Setting "GS" makes
            /// the flag true and MaterialText "GS"; any other value except "BS", including null,
            /// clears the flag.
            /// </summary>
            public string MaterialSelection
            {
                get
                {
                    if (IsGalvanized == true) return "GS";
                    if (IsGalvanized == false) return "BS";
                    return null;
                }
                set
                {
                    if (value == "GS") IsGalvanized = true;
                    else if (value == "BS") IsGalvanized = false;
                    else IsGalvanized = null;
                }
            }

            public bool HasExistingInsulation { get; set; }
            public double? ExistingThicknessMm { get; set; }
            public double? AssignedThicknessMm { get; set; }

            /// <summary>
            /// A zero or missing thickness shows as "None".
            /// </summary>
            public string ThicknessText =>
                AssignedThicknessMm.HasValue && AssignedThicknessMm.Value > 0
                    ? $"{AssignedThicknessMm.Value:0} mm"
                    : "None";

            public double? AreaSqM { get; set; }
            /// <summary>
            /// Area to two decimals, or a dash while it is unknown.
            /// </summary>
            public string AreaSqMText => AreaSqM.HasValue ? AreaSqM.Value.ToString("0.00") : "—";

            public string StatusText { get; set; }

            public bool IsIncluded
            {
                get => _isIncluded;
                set
                {
                    _isIncluded = value;
                    OnPropertyChanged(nameof(IsIncluded));
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// CallerMemberName supplies the property name when this is called without an argument.
            /// </summary>
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }

        #endregion
    }
}
