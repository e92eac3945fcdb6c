/*
 * Loads a duct weight workbook into a SectionTable and scans the Revit model for duct segments and
 * duct fittings. For each element it computes a weight as unit weight times free area in square
 * metres, with the unit weight taken from the table by material (BS or GV) and gauge. Each scan
 * builds DuctRow or FittingRow objects that the two grids bind to. Chips, a type dropdown and
 * Include ticks filter and select those rows, and editing a row's material or gauge recomputes
 * that row in place. The pressure class, Standard/Modified source and BS gauge override combos
 * feed every gauge lookup, and changing any of them reruns the scans. Results can be exported to
 * Excel, turned into a Revit schedule, or written into chosen parameters in one transaction whose
 * previous values the Undo buttons restore.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using PELBEZA.Models;    // DuctShapeKind lives in the shared models
using Alignment;       // SectionTable, DuctMetrics, AlignMode
using WallSplitting;   // ScheduleBuilder, ScheduleFieldSpec

namespace PELBEZA.UI
{
    public partial class DuctWeightsWindow : Window
    {
        /// <summary>
        /// The Revit document that every scan, parameter write and undo works against. The
        /// application object is only passed on to the parameter picker and the schedule builder.
        /// </summary>
        private readonly Document _doc;
        private readonly Autodesk.Revit.ApplicationServices.Application _app;
        /// <summary>
        /// Chip filter key for the duct grid. ToggleDuctsFilter flips it and
        /// ApplyDuctsFilterAndBind reads it. Because it is a single string, at most one chip is
        /// active at a time.
        /// </summary>
        private string _ductsFilter;               // null | "BS" | "GV" | "Unknown" | "Round" | "Rectangular" | "Oval"
        /// <summary>
        /// Fittings counterpart of _ductsFilter, with the same keys and the same one-chip-at-a-time
        /// rule.
        /// </summary>
        private string _fittingsFilter;            // null | "BS" | "GV" | "Unknown" | "Round" | "Rectangular" | "Oval"
        /// <summary>
        /// Exact TypeName the duct grid is narrowed to, combined with the chip filter by AND.
        /// PopulateTypeFilter nulls it when a rescan no longer contains that type.
        /// </summary>
        private string _ductsTypeFilter;           // null = all types
        /// <summary>
        /// Fittings type filter. It is matched against ConnectedDuctType, not against the fitting's
        /// own type name.
        /// </summary>
        private string _fittingsTypeFilter;        // null = all types
        /// <summary>
        /// Set only while PopulateTypeFilter assigns ItemsSource and SelectedItem, so the type
        /// dropdown handlers skip the rebind those assignments would otherwise trigger.
        /// </summary>
        private bool _loadingTypeFilters;          // guard against SelectionChanged while rebuilding the lists
        /// <summary>
        /// Raised while BrowseExcelButton_Click repopulates the three drive combos.
        /// ReapplyGaugeSelection returns early while it is set, so the rescans run once after
        /// loading instead of once per combo assignment.
        /// </summary>
        private bool _loadingSheet;                // guard against re-entry while a weight sheet is loading
        private const string AllTypesLabel = "All types";
        /// <summary>
        /// One table shared by the window and by every row through WeightServiceRef, so a newly
        /// loaded workbook is what later row recomputes read.
        /// </summary>
        private readonly SectionTable _weightService = new SectionTable();
        /// <summary>
        /// Supplies free area, largest size (treated as feet by the 304.8 factor below), shape kind
        /// and connected elements for each scanned element.
        /// </summary>
        private readonly DuctMetrics _geomService = new DuctMetrics();

        // Chosen parameter names (null = nothing chosen yet).
        private string _weightParamName;
        private string _areaParamName;
        private string _lengthParamName;
        private string _fittingWeightParamName;
        /// <summary>
        /// Must name a text parameter: the fitting write skips elements where this parameter's
        /// storage type is not String.
        /// </summary>
        private string _ductTypeParamName;

        // Anchors for Shift-range ticking of the Include column.
        private DuctRow _ductTickAnchor;
        private FittingRow _fittingTickAnchor;

        /// <summary>
        /// Full scan results. Filtering never removes entries; it only binds a subset to the grids.
        /// A refresh replaces each list with new row objects.
        /// </summary>
        private List<DuctRow> _ductRows = new List<DuctRow>();
        private List<FittingRow> _fittingRows = new List<FittingRow>();

        // Undo snapshots (ductType has its own string-typed snapshot).
        private List<(ElementId Id, string ParamName, double Value)> _ductsUndoSnapshot = new List<(ElementId, string, double)>();
        /// <summary>
        /// Replaced on each committed fitting apply together with _fittingsDuctTypeUndo.
        /// UndoFittingsButton_Click restores both.
        /// </summary>
        private List<(ElementId Id, string ParamName, double Value)> _fittingsUndoSnapshot = new List<(ElementId, string, double)>();
        private List<(ElementId Id, string ParamName, string Value)> _fittingsDuctTypeUndo = new List<(ElementId, string, string)>();

        /// <summary>
        /// Only stores the document and application and sets the images. No scan runs here, so the
        /// grids stay empty until a Refresh button is clicked.
        /// </summary>
        public DuctWeightsWindow(Document doc, Autodesk.Revit.ApplicationServices.Application app)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _doc = doc;
            _app = app;

            // LoadImage returns null for a missing image file, so the badge is left without a
            // source instead of the constructor failing.
            HeaderBadgeImage.Source = LoadImage("Resources/duct32.png");
        }

        /// <summary>
        /// Resolves the path against the folder of the executing assembly. Returns null when the
        /// file is missing or when building the image throws.
        /// </summary>
        private BitmapImage LoadImage(string relativePath)
        {
            try
            {
                var asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
                var full = Path.Combine(asmDir, relativePath);
                return File.Exists(full) ? new BitmapImage(new Uri(full)) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Maps the Standard/Modified dropdown to the mode passed to LookupSection. Exactly
        /// "Modified" gives AlignMode.Right; anything else, including no selection, gives
        /// AlignMode.Left.
        /// </summary>
        private AlignMode SelectedGaugeSource =>
            (GaugeSourceCombo.SelectedItem as string) == "Modified"
                ? AlignMode.Right
                : AlignMode.Left;

        // "Auto" → null, no override. A number → that gauge, forced on the
        // black-steel rows only; galvanized rows always take the table gauge.
        private int? SelectedBsGaugeOverride
        {
            get
            {
                // Returns null for no selection, for "Auto", or for text that is not an integer.
                // For example, "16" yields 16 and "Auto" yields no override.
                string sel = BsGaugeOverrideCombo.SelectedItem as string;
                if (string.IsNullOrEmpty(sel) || sel == "Auto") return null;
                return int.TryParse(sel, out var g) ? g : (int?)null;
            }
        }

        /// <summary>
        /// All three drive combos end up here, because the other two forward to this handler, so
        /// any change reruns the loaded scans.
        /// </summary>
        private void PressureClassCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ReapplyGaugeSelection();
        }

        /// <summary>
        /// Re-stamps every already-loaded row with the newly selected pressure
        /// class / source workbook / gauge override. Called whenever one of those
        /// drives changes after a Refresh has populated the grid. No-op if Refresh
        /// hasn't been run yet (empty row lists) or while a sheet is still loading
        /// in BrowseExcelButton_Click (_loadingSheet guard).
        /// </summary>
        private void ReapplyGaugeSelection()
        {
            // Returns while a sheet load is repopulating the combos. BrowseExcelButton_Click calls
            // this method itself once the guard is lowered.
            if (_loadingSheet) return;
            // A rescan builds new row objects. Include ticks and manual material or gauge edits
            // made in the grid are replaced by freshly computed rows, each ticked again.
            if (_ductRows.Count > 0) RefreshDuctsButton_Click(this, null);
            if (_fittingRows.Count > 0) RefreshFittingsButton_Click(this, null);
        }

        private void GaugeSourceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => PressureClassCombo_SelectionChanged(sender, e);

        private void BsGaugeOverrideCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => PressureClassCombo_SelectionChanged(sender, e);

        // ---------- Weight sheet ----------

        private void BrowseExcelButton_Click(object sender, RoutedEventArgs e)
        {
            // Only .xlsx files are offered. Cancelling the dialog leaves the current table, combos
            // and grids unchanged.
            var dlg = new OpenFileDialog
            {
                Title = "Select Duct Weight Sheet",
                Filter = "Excel Files (*.xlsx)|*.xlsx"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // Load the whole workbook in one file open.
                _weightService.Load(dlg.FileName, out var warnings);
                // The file name label is updated only after Load returns without throwing. A throw
                // jumps to the catch and leaves the label as it was.
                ExcelFileNameText.Text = Path.GetFileName(dlg.FileName);

                // Block the drive combos' SelectionChanged handlers while
                // repopulating them — assigning ItemsSource/SelectedIndex here
                // would otherwise re-trigger ReapplyGaugeSelection mid-repopulate.
                _loadingSheet = true;
                try
                {
                    // Pressure class names come from the table's PrimaryHeaders. The first one is
                    // preselected so lookups have a class; an empty list leaves no selection,
                    // which the scans treat as no pressure class.
                    PressureClassCombo.ItemsSource = _weightService.PrimaryHeaders;
                    if (_weightService.PrimaryHeaders.Count > 0)
                        PressureClassCombo.SelectedIndex = 0;

                    // The Modified/Standard dropdown only offers Modified when some
                    // modified data is actually loaded, and resets to Standard
                    // (index 0) on every file load.
                    GaugeSourceCombo.ItemsSource = _weightService.HasSecondarySections
                        ? new[] { "Standard", "Modified" }
                        : (new[] { "Standard" });
                    GaugeSourceCombo.SelectedIndex = 0;

                    // The BS gauge override lists the gauges of the black-steel table.
                    var overrideOptions = new List<string> { "Auto" };
                    // Gauges are sorted as integers before being turned into text, so the dropdown
                    // reads in numeric order after "Auto".
                    overrideOptions.AddRange(_weightService.SecondaryValues.Keys
                        .OrderBy(g => g).Select(g => g.ToString()));
                    BsGaugeOverrideCombo.ItemsSource = overrideOptions;
                    BsGaugeOverrideCombo.SelectedIndex = 0;
                }
                finally { _loadingSheet = false; }

                // Runs once after the guard is lowered, rescanning whichever grids already hold
                // rows against the newly loaded table.
                ReapplyGaugeSelection();

                // Warnings from Load are shown even though the table loaded, joined one per line.
                if (warnings.Count > 0)
                    MessageBox.Show(string.Join(Environment.NewLine, warnings),
                        "Import warnings", MessageBoxButton.OK, MessageBoxImage.Warning);

                // Checked after the rescan, so any grids that were rescanned already reflect the
                // new table by the time this warning appears.
                if (!_weightService.HasData)
                    MessageBox.Show(
                        "Couldn't find usable Gauge/GV/BS sheets in that file.",
                        "Load failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Any exception from loading or from repopulating the combos ends here.
                // _loadingSheet has already been reset by the inner finally.
                MessageBox.Show("Could not read the Excel file:\n" + ex.Message,
                    "Import failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ---------- Ducts ----------

        private void ChooseWeightParamButton_Click(object sender, RoutedEventArgs e)
        {
            // The picker is limited to the duct curve category and number-typed parameters. On OK
            // the chosen name is stored and the footer re-evaluates whether Apply can be enabled.
            var cat = Category.GetCategory(_doc, BuiltInCategory.OST_DuctCurves);
            var picker = new ParameterPickerWindow(_doc, _app, cat, SpecTypeId.Number,
                "Choose the parameter to store computed duct weight in",
                "PELBEZA",
                "Duct Weight")
            {
                Owner = this
            };
            if (picker.ShowDialog() == true)
            {
                _weightParamName = picker.ResultParameterName;
                WeightParamNameText.Text = _weightParamName;
                UpdateDuctsFooter();
            }
        }

        /// <summary>
        /// Rebuilds every duct row from the model using the current pressure class, gauge source
        /// and BS override. It then updates the footer, rebuilds the type dropdown and binds the
        /// grid, in that order, so the type filter is validated before the rows are bound.
        /// </summary>
        private void RefreshDuctsButton_Click(object sender, RoutedEventArgs e)
        {
            _ductRows = new List<DuctRow>();
            var pcName = PressureClassCombo.SelectedItem as string;
            var gaugeSource = SelectedGaugeSource;
            int? bsOverride = SelectedBsGaugeOverride;

            // Instances only; duct types are excluded by WhereElementIsNotElementType.
            var ducts = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_DuctCurves)
                .WhereElementIsNotElementType()
                .ToElements();

            foreach (var el in ducts)
            {
                string typeName = "";
                // A failing type lookup leaves an empty type name. Empty names are left out of the
                // type dropdown.
                try { typeName = _doc.GetElement(el.GetTypeId())?.Name ?? ""; } catch { }

                var geom = _geomService.ComputeFreeArea(el);
                var shape = _geomService.GetShapeKind(el);
                // Feet to millimetres: a MaxSize of 2.0 ft gives 609.6 mm, which is the size
                // passed to LookupSection.
                double sizeMm = geom.MaxSize * 304.8;
                // Material is read from the duct's type name only. True marks GV, false BS and
                // null unknown, which is the IsGalvanized convention used throughout this window.
                bool? isGv = SectionTable.ParseTrend(typeName);

                var row = new DuctRow
                {
                    RevitElement = el,
                    WeightServiceRef = _weightService,  // material-flip fallback reads from the same loaded table
                    TypeName = typeName,
                    Shape = shape,
                    SizeMm = sizeMm,
                    IsGalvanized = isGv,
                    AreaSqFt = geom.FreeArea
                };

                // Status precedence: unknown material comes before a missing pressure class, which
                // comes before a failed gauge lookup. In each failure case Gauge, UnitWeight and
                // WeightKg stay null, so the row is not ready.
                if (isGv == null)
                    row.StatusText = "Could not tell material from Type Name — set it manually";
                else if (string.IsNullOrEmpty(pcName))
                    row.StatusText = "No pressure class selected";
                else
                {
                    // A chosen BS gauge override applies to black-steel rows only;
                    // galvanized rows always take the gauge from the table.
                    if (!isGv.Value && bsOverride != null)
                        row.Gauge = bsOverride;
                    else
                        row.Gauge = _weightService.LookupSection(sizeMm, pcName, gaugeSource);
                    // RecomputeWeight runs only when a gauge exists. It can still leave the row
                    // not ready if the table has no unit weight for that material and gauge.
                    if (row.Gauge == null)
                        row.StatusText = "No gauge found for this size/pressure class";
                    else
                        row.RecomputeWeight();
                }
                _ductRows.Add(row);
            }

            UpdateDuctsFooter();
            PopulateTypeFilter(DuctsTypeFilterCombo, _ductRows.Select(r => r.TypeName), ref _ductsTypeFilter);
            ApplyDuctsFilterAndBind();
        }

        /// <summary>
        /// Rebuilds a duct/fitting grid's Type Name dropdown from the freshly
        /// scanned rows. Preserves the current selection when the previously
        /// selected type is still present; otherwise falls back to "All types".
        /// </summary>
        private void PopulateTypeFilter(ComboBox combo, IEnumerable<string> typeNames, ref string current)
        {
            // "All types" always comes first. The remaining names are distinct, non-empty and
            // sorted with the default string comparer.
            var options = new List<string> { AllTypesLabel };
            options.AddRange(typeNames.Where(s => !string.IsNullOrEmpty(s)).Distinct().OrderBy(s => s));

            // The guard covers both assignments, because setting ItemsSource can itself raise
            // SelectionChanged before SelectedItem is set.
            _loadingTypeFilters = true;
            combo.ItemsSource = options;
            // If the filter was a type the new scan no longer contains, the dropdown falls back to
            // "All types" and the caller's filter field is nulled through the ref parameter.
            if (current != null && options.Contains(current))
                combo.SelectedItem = current;
            else
            {
                combo.SelectedItem = AllTypesLabel;
                current = null;
            }
            _loadingTypeFilters = false;
        }

        /// <summary>
        /// Ctrl/Shift-range-tick for the Include-checkbox column — see
        /// GridCheckBoxes.Toggle.
        /// </summary>
        private void DuctsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // When Toggle returns false nothing else happens. When it returns true, the footer and
            // table totals are recounted because Include drives both.
            if (!GridCheckBoxes.Toggle(DuctsGrid, e, r => r.IsIncluded, (r, v) => r.IsIncluded = v, ref _ductTickAnchor)) return;
            UpdateDuctsFooter();
            RefreshDuctsTableTotals();
        }

        /// <summary>
        /// Material dropdown changed for this row's combo. Applies the same
        /// selection to every other currently-selected grid row when this row
        /// is part of a multi-row selection; otherwise only to this row.
        /// </summary>
        private void DuctMaterialCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores events with no added item, such as a cleared selection, and events from
            // combos whose DataContext is not a DuctRow.
            if (!(sender is ComboBox combo) || !(combo.DataContext is DuctRow row) || e.AddedItems.Count == 0) return;

            // Through MaterialSelection, any value other than "BS" or "GS" would set the material
            // to unknown.
            string newVal = e.AddedItems[0] as string;
            // Order matters for each row: material first so the gauge lookup uses the new
            // material, then the weight from that gauge.
            ForEachInDuctsSelection(row, r =>
            {
                r.MaterialSelection = newVal;
                RecomputeDuctGaugeForMaterialChange(r);
                r.RecomputeWeight();
            });
            UpdateDuctsFooter();
            RefreshDuctsTableTotals();
        }

        /// <summary>
        /// Gauge dropdown changed for this row — same all-selected-rows rule as
        /// the material dropdown above.
        /// </summary>
        private void DuctGaugeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is ComboBox combo) || !(combo.DataContext is DuctRow row) || e.AddedItems.Count == 0) return;
            // Only integer items are accepted, matching the int keys that AvailableGauges supplies
            // to the dropdown.
            if (!(e.AddedItems[0] is int newGauge)) return;

            // A manually chosen gauge bypasses the table lookup. It is kept until a material
            // change or a rescan recomputes it.
            ForEachInDuctsSelection(row, r =>
            {
                r.Gauge = newGauge;
                r.RecomputeWeight();
            });
            UpdateDuctsFooter();
            RefreshDuctsTableTotals();
        }

        /// <summary>
        /// Applies the edit to the whole grid selection only when the edited row is part of it and
        /// more than one row is selected. For example, editing row A while only B and C are
        /// selected changes A alone.
        /// </summary>
        private void ForEachInDuctsSelection(DuctRow editedRow, Action<DuctRow> apply)
        {
            var selected = DuctsGrid.SelectedItems.Cast<object>().OfType<DuctRow>().ToList();
            if (selected.Contains(editedRow) && selected.Count > 1)
            {
                foreach (var r in selected) apply(r);
            }
            else apply(editedRow);
        }

        /// <summary>
        /// Recomputes a duct row's gauge after its material changed, using the
        /// same rule the full Refresh uses: the BS override for black steel when
        /// one is chosen, otherwise the table gauge for size + pressure class.
        /// </summary>
        private void RecomputeDuctGaugeForMaterialChange(DuctRow row)
        {
            // With no material the gauge is cleared, so the following RecomputeWeight reports
            // "Material not set".
            if (row.IsGalvanized == null) { row.Gauge = null; return; }

            var pcName = PressureClassCombo.SelectedItem as string;
            int? bsOverride = SelectedBsGaugeOverride;

            // Same precedence as the scan: an override applies only to BS rows, and every other
            // row gets the table lookup for its stored SizeMm.
            row.Gauge = (!row.IsGalvanized.Value && bsOverride != null)
                ? bsOverride
                : _weightService.LookupSection(row.SizeMm, pcName, SelectedGaugeSource);
        }

        /// <summary>
        /// Footer counts cover all scanned rows, not just the filtered grid. For example, ten ducts
        /// with seven included and ready show "10 ducts found" and "7 ready to write".
        /// </summary>
        private void UpdateDuctsFooter()
        {
            var ready = _ductRows.Count(r => r.IsIncluded && r.IsReady);
            // Built once so the total and the five chip breakdowns share the same set of included
            // rows that have a weight.
            var withWeight = _ductRows.Where(r => r.IsIncluded && r.WeightKg != null).ToList();
            double total = withWeight.Sum(r => r.WeightKg.Value);

            DuctsSummaryText.Text = $"{_ductRows.Count} ducts found";
            DuctsFooterText.Text = $"{ready} ready to write";
            DuctsTotalWeightText.Text = $"Total weight: {total:0.0} kg";

            // Breakdown chips sum included weighted rows across the whole scan, so they do not
            // change when a chip filter narrows the grid.
            SetBreakdown(DuctsBsChip, "BS", withWeight.Where(r => r.IsGalvanized == false));
            SetBreakdown(DuctsGvChip, "GS", withWeight.Where(r => r.IsGalvanized == true));
            SetBreakdown(DuctsRoundChip, "Round", withWeight.Where(r => r.Shape == DuctShapeKind.Round));
            SetBreakdown(DuctsRectChip, "Rectangular", withWeight.Where(r => r.Shape == DuctShapeKind.Rectangular));
            SetBreakdown(DuctsOvalChip, "Oval", withWeight.Where(r => r.Shape == DuctShapeKind.Oval));
            // Counts included rows without a material. Such rows never get a weight, so this chip
            // shows a count instead of a kilogram sum.
            int unknownIncluded = _ductRows.Count(r => r.IsIncluded && r.IsGalvanized == null);
            DuctsUnknownChip.Content = unknownIncluded > 0 ? $"Unknown: {unknownIncluded}" : "Unknown: —";

            // Apply needs both a chosen target parameter and at least one included ready row.
            ApplyDuctsButton.IsEnabled = ready > 0 && !string.IsNullOrEmpty(_weightParamName);
        }

        /// <summary>
        /// Shows "BS: 12.3 kg (5)" on a filter chip (0/0 → "BS: —"), where the
        /// number is the summed weight and (n) the contributing row count, so
        /// you can see each group's total alongside it being filtered.
        /// </summary>
        private static void SetBreakdown(System.Windows.Controls.Button chip, string label, IEnumerable<DuctRow> rows)
        {
            // Callers pass only rows with WeightKg set, which is why Value is read without a null
            // check. For example, rows of 5.0 and 7.3 kg give "BS: 12.3 kg (2)".
            var list = rows.ToList();
            chip.Content = list.Count > 0 ? $"{label}: {list.Sum(r => r.WeightKg.Value):0.0} kg ({list.Count})" : $"{label}: —";
        }

        /// <summary>
        /// Fitting version of the same formatting; the two overloads differ only in row type.
        /// </summary>
        private static void SetBreakdown(System.Windows.Controls.Button chip, string label, IEnumerable<FittingRow> rows)
        {
            var list = rows.ToList();
            chip.Content = list.Count > 0 ? $"{label}: {list.Sum(r => r.WeightKg.Value):0.0} kg ({list.Count})" : $"{label}: —";
        }

        // ---------- BS / GV / shape filter chips + DataGrid ----------

        private void DuctsBsChip_Click(object sender, RoutedEventArgs e) => ToggleDuctsFilter("BS");
        /// <summary>
        /// Each chip passes its key to ToggleDuctsFilter. The GV chip's key is "GV", which is what
        /// the switch in ApplyDuctsFilterAndBind matches.
        /// </summary>
        private void DuctsGvChip_Click(object sender, RoutedEventArgs e) => ToggleDuctsFilter("GV");
        private void DuctsUnknownChip_Click(object sender, RoutedEventArgs e) => ToggleDuctsFilter("Unknown");
        private void DuctsRoundChip_Click(object sender, RoutedEventArgs e) => ToggleDuctsFilter("Round");
        private void DuctsRectChip_Click(object sender, RoutedEventArgs e) => ToggleDuctsFilter("Rectangular");
        private void DuctsOvalChip_Click(object sender, RoutedEventArgs e) => ToggleDuctsFilter("Oval");

        private void DuctsClearFilterButton_Click(object sender, RoutedEventArgs e)
        {
            // Reset the Type Name dropdown too, even when no material/shape
            // chip was active: otherwise the two filters have no visible state
            // of their own and their AND can leave the grid apparently broken.
            if (DuctsTypeFilterCombo.SelectedItem as string != AllTypesLabel)
                DuctsTypeFilterCombo.SelectedItem = AllTypesLabel;   // fires SelectionChanged → filter rebinds
            // Nulled here as well, because the SelectionChanged path does not run when the
            // dropdown already shows "All types".
            _ductsTypeFilter = null;

            // Passing null always clears the chip filter. If a chip was active, null differs from
            // its key and becomes the new value; if none was active, null equals null and the
            // toggle yields null again.
            ToggleDuctsFilter(null);
        }

        private void ToggleDuctsFilter(string key)
        {
            // Clicking the active chip again clears it. "BS" followed by "BS" gives null, while
            // "BS" followed by "Oval" switches straight to Oval.
            _ductsFilter = _ductsFilter == key ? null : key;
            SetChipActive(DuctsBsChip, _ductsFilter == "BS");
            SetChipActive(DuctsGvChip, _ductsFilter == "GV");
            SetChipActive(DuctsUnknownChip, _ductsFilter == "Unknown");
            SetChipActive(DuctsRoundChip, _ductsFilter == "Round");
            SetChipActive(DuctsRectChip, _ductsFilter == "Rectangular");
            SetChipActive(DuctsOvalChip, _ductsFilter == "Oval");
            UpdateDuctsClearButton();
            ApplyDuctsFilterAndBind();
        }

        /// <summary>
        /// Inactive chips are fully transparent; active ones use theme resources when those exist.
        /// </summary>
        private static void SetChipActive(Button chip, bool active)
        {
            if (!active)
            {
                chip.Background = Brushes.Transparent;
                chip.BorderBrush = Brushes.Transparent;
            }
            else
            {
                chip.Background = ThemeBrush(chip, "ChipActiveBg", 0x2A, 0x17, 0x12);
                chip.BorderBrush = ThemeBrush(chip, "ChipActiveBorder", 0x7A, 0x3A, 0x22);
            }
        }

        /// <summary>
        /// TryFindResource searches from the chip upward through the element tree and application
        /// resources. If the key is missing or is not a Brush, a solid brush built from the given
        /// RGB bytes is used instead.
        /// </summary>
        private static System.Windows.Media.Brush ThemeBrush(System.Windows.FrameworkElement scope, string key, byte r, byte g, byte b)
            => (scope.TryFindResource(key) as System.Windows.Media.Brush)
               ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));

        private void ApplyDuctsFilterAndBind()
        {
            // Chip and type filters combine by AND. For example, the "Round" chip plus type filter
            // X shows only round ducts of type X.
            IEnumerable<DuctRow> rows = _ductRows;
            switch (_ductsFilter)
            {
                case "BS": rows = rows.Where(r => r.IsGalvanized == false); break;
                case "GV": rows = rows.Where(r => r.IsGalvanized == true); break;
                case "Unknown": rows = rows.Where(r => r.IsGalvanized == null); break;
                case "Round": rows = rows.Where(r => r.Shape == DuctShapeKind.Round); break;
                case "Rectangular": rows = rows.Where(r => r.Shape == DuctShapeKind.Rectangular); break;
                case "Oval": rows = rows.Where(r => r.Shape == DuctShapeKind.Oval); break;
            }
            if (!string.IsNullOrEmpty(_ductsTypeFilter))
                rows = rows.Where(r => r.TypeName == _ductsTypeFilter);
            // Reset before rebinding so the grid always rebuilds its rows.
            DuctsGrid.ItemsSource = null;
            // ToList fixes the filtered set at bind time. Later material or gauge edits change the
            // same row objects, but which rows are shown only changes on the next bind.
            DuctsGrid.ItemsSource = rows.ToList();
            RefreshDuctsTableTotals();
        }

        private void DuctsTypeFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the rebind while PopulateTypeFilter is assigning items, because the refresh
            // binds the grid right after that.
            if (_loadingTypeFilters) return;
            var sel = DuctsTypeFilterCombo.SelectedItem as string;
            // Both "All types" and no selection mean no type filter.
            _ductsTypeFilter = (sel == null || sel == AllTypesLabel) ? null : sel;
            UpdateDuctsClearButton();
            ApplyDuctsFilterAndBind();
        }

        /// <summary>
        /// The Clear button is visible whenever the chip filter or the type filter is active.
        /// </summary>
        private void UpdateDuctsClearButton()
            => DuctsClearFilterButton.Visibility = (_ductsFilter != null || _ductsTypeFilter != null)
                ? Visibility.Visible : Visibility.Collapsed;

        private void RefreshDuctsTableTotals()
        {
            // Unlike the footer, these totals cover only the rows currently bound to the grid, so
            // they follow the active filters.
            var shown = (DuctsGrid.ItemsSource as System.Collections.Generic.IEnumerable<DuctRow>)?.ToList()
                        ?? new List<DuctRow>();
            // Totals track the same Include checkbox that Apply/Export/Schedule
            // gate on.
            var countable = shown.Where(r => r.IsIncluded).ToList();
            // Area counts every included shown row, but weight counts only rows that have one. An
            // included row with unknown material therefore adds area but no kilograms.
            double area = countable.Sum(r => r.AreaSqM);
            double weight = countable.Where(r => r.WeightKg != null).Sum(r => r.WeightKg.Value);
            DuctsTableTotalAreaText.Text = $"Area: {area:0.00} m²";
            DuctsTableTotalWeightText.Text = $"Weight: {weight:0.0} kg";
        }

        private void CheckSelectedDuctsButton_Click(object sender, RoutedEventArgs e) => BulkSetIncluded(DuctsGrid, true);
        private void UncheckSelectedDuctsButton_Click(object sender, RoutedEventArgs e) => BulkSetIncluded(DuctsGrid, false);

        private void CheckSelectedFittingsButton_Click(object sender, RoutedEventArgs e) => BulkSetIncluded(FittingsGrid, true);
        private void UncheckSelectedFittingsButton_Click(object sender, RoutedEventArgs e) => BulkSetIncluded(FittingsGrid, false);

        private void BulkSetIncluded(DataGrid grid, bool included)
        {
            // Acts on the grid's selected rows, not on the rows ticked by Include. Each object is
            // tested for both row types, so one method serves both grids.
            var rows = grid.SelectedItems.Cast<object>().ToList();
            if (rows.Count == 0)
            {
                MessageBox.Show("Select one or more rows first (click a row, then Ctrl/Shift-click for more).",
                    "Nothing selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            foreach (var o in rows)
            {
                if (o is DuctRow dr) dr.IsIncluded = included;
                else if (o is FittingRow fr) fr.IsIncluded = included;
            }
            // Recounts the footer and the totals of whichever grid was passed.
            if (grid == DuctsGrid) { UpdateDuctsFooter(); RefreshDuctsTableTotals(); }
            else { UpdateFittingsFooter(); RefreshFittingsTableTotals(); }
        }

        private void CopyDuctIds_Click(object sender, RoutedEventArgs e) => CopyGridElementIds(DuctsGrid);
        private void CopyFittingIds_Click(object sender, RoutedEventArgs e) => CopyGridElementIds(FittingsGrid);

        private void CopyGridElementIds(DataGrid grid)
        {
            // Each selected row contributes its element id as text, one per line. Rows of another
            // type or with no text are dropped, and an empty result leaves the clipboard
            // untouched.
            var ids = grid.SelectedItems.Cast<object>()
                          .Select(o => (o as DuctRow)?.ElementIdText ?? (o as FittingRow)?.ElementIdText)
                          .Where(s => !string.IsNullOrEmpty(s))
                          .ToList();
            if (ids.Count == 0) return;
            // Clipboard exceptions are swallowed, so a failed copy is not reported.
            try { Clipboard.SetText(string.Join(Environment.NewLine, ids)); }
            catch { /* clipboard busy — ignore */ }
        }

        private void ExportDuctsExcelButton_Click(object sender, RoutedEventArgs e)
        {
            // Exports exactly the rows bound to the grid, so active filters narrow the export.
            // Rows are written whether or not they are ticked, and the Include column records
            // which are.
            var rows = ((DuctsGrid.ItemsSource as System.Collections.Generic.IEnumerable<DuctRow>)?.ToList()
                        ?? new List<DuctRow>());
            if (rows.Count == 0)
            {
                MessageBox.Show("Nothing to export — Refresh first.",
                    "Nothing to export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = "Export Duct Weights",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"PELBEZA_DuctWeights_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // The workbook is built in memory and saved only at SaveAs. An exception before
                // that point shows a message without writing the file.
                using (var wb = new XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Ducts");
                    var headers = new[] { "Element ID", "Type Name", "Shape", "Size (mm)", "Material", "Gauge", "Unit Wt", "Area (m²)", "Weight (kg)", "Status", "Include" };
                    for (int i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
                    ws.Range(1, 1, 1, headers.Length).Style.Font.Bold = true;

                    int r = 2;
                    foreach (var row in rows)
                    {
                        // A missing gauge, unit weight or weight is written as 0 rather than left
                        // blank.
                        ws.Cell(r, 1).Value = row.Id.IntegerValue;
                        ws.Cell(r, 2).Value = row.TypeName;
                        ws.Cell(r, 3).Value = row.ShapeText;
                        ws.Cell(r, 4).Value = row.SizeMm;
                        ws.Cell(r, 5).Value = row.MaterialText;
                        ws.Cell(r, 6).Value = row.Gauge ?? 0;
                        ws.Cell(r, 7).Value = row.UnitWeight ?? 0;
                        ws.Cell(r, 8).Value = row.AreaSqM;
                        ws.Cell(r, 9).Value = row.WeightKg ?? 0;
                        ws.Cell(r, 10).Value = row.StatusText;
                        ws.Cell(r, 11).Value = row.IsIncluded ? "Yes" : "No";
                        r++;
                    }
                    // The total row sits directly under the last data row. Its sums cover all
                    // exported rows, including unticked ones, unlike the on-screen totals.
                    ws.Cell(r, 7).Value = "TOTAL";
                    ws.Cell(r, 8).Value = rows.Sum(x => x.AreaSqM);
                    ws.Cell(r, 9).Value = rows.Where(x => x.WeightKg != null).Sum(x => x.WeightKg.Value);
                    ws.Range(r, 7, r, 9).Style.Font.Bold = true;

                    ws.Columns().AdjustToContents();
                    // Freezing row 1 keeps the header visible while scrolling.
                    ws.SheetView.FreezeRows(1);
                    wb.SaveAs(dlg.FileName);
                }
                MessageBox.Show($"Exported {rows.Count:N0} row(s).\n\nFile:\n{dlg.FileName}",
                    "Export complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Could not export:\n" + ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void CreateDuctsScheduleButton_Click(object sender, RoutedEventArgs e)
        {
            // Schedules every included row from the full scan and ignores the grid filters, unlike
            // the export.
            var rows = _ductRows.Where(r => r.IsIncluded).ToList();
            if (rows.Count == 0)
            {
                MessageBox.Show("Refresh first — there are no ducts to schedule.",
                    "Create Schedule", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Each ParameterName doubles as the key into the per-element value dictionaries below.
            // When a weight parameter was chosen, the weight field names that parameter and is
            // flagged IsBuiltIn; otherwise a field called Weight is used.
            var fields = new List<ScheduleFieldSpec>
            {
                new ScheduleFieldSpec { Heading = "Type", ParameterName = "Type", DataType = SpecTypeId.String.Text },
                new ScheduleFieldSpec { Heading = "Shape", ParameterName = "Shape", DataType = SpecTypeId.String.Text },
                new ScheduleFieldSpec { Heading = "Size (mm)", ParameterName = "Size", DataType = SpecTypeId.String.Text },
                new ScheduleFieldSpec { Heading = "Material", ParameterName = "Material", DataType = SpecTypeId.String.Text },
                new ScheduleFieldSpec { Heading = "Gauge", ParameterName = "Gauge", DataType = SpecTypeId.String.Text },
                new ScheduleFieldSpec { Heading = "Area (m2)", ParameterName = "Area", DataType = SpecTypeId.Area },
                string.IsNullOrEmpty(_weightParamName)
                    ? new ScheduleFieldSpec { Heading = "Weight (kg)", ParameterName = "Weight", DataType = SpecTypeId.Mass }
                    : new ScheduleFieldSpec { Heading = "Weight (kg)", ParameterName = _weightParamName, IsBuiltIn = true }
            };
            var elements = rows.Select(r => r.RevitElement).ToList();
            var valueMap = new Dictionary<ElementId, Dictionary<string, object>>();
            foreach (var row in rows)
            {
                // Area is passed in square feet, not the square metres shown in the grid. Size is
                // rounded to whole millimetres and passed as text.
                var d = new Dictionary<string, object>
                {
                    ["Type"] = row.TypeName ?? "",
                    ["Shape"] = row.ShapeText ?? "",
                    ["Size"] = row.SizeMm.ToString("0"),
                    ["Material"] = row.MaterialText ?? "",
                    ["Gauge"] = row.GaugeText ?? "",
                    ["Area"] = row.AreaSqFt
                };
                // The weight key follows the field spec chosen above. Rows without a weight get no
                // weight entry at all.
                if (!string.IsNullOrEmpty(_weightParamName))
                {
                    if (row.WeightKg != null) d[_weightParamName] = row.WeightKg.Value;
                }
                else if (row.WeightKg != null)
                    d["Weight"] = row.WeightKg.Value;
                valueMap[row.Id] = d;
            }

            // The name prompt comes after the data is gathered. A null result means the user
            // cancelled, and nothing is created.
            string scheduleName = Prompt.ForText(this,
                "Create Schedule",
                "Schedule name:",
                "PELBEZA - Duct Weights");
            if (scheduleName == null) return; // user cancelled

            try
            {
                var svc = new ScheduleBuilder();
                string warning;
                // Any exception from building the schedule is shown as an error. A warning
                // returned by the builder is appended to the success message.
                var sched = svc.CreateSchedule(_doc, _app, BuiltInCategory.OST_DuctCurves,
                    scheduleName, fields, elements, valueMap, out warning, false, null);
                MessageBox.Show(
                    (sched != null ? "Created schedule: " + sched.Name : "Schedule created.")
                    + "\n\nOpen it from the Project Browser under Schedules/Quantities."
                    + (string.IsNullOrEmpty(warning) ? "" : "\n\nNote: " + warning),
                    "Schedule created", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not create the schedule:\n" + ex.Message,
                    "Create Schedule failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes WeightKg into the chosen parameter of every included ready duct in one
        /// transaction, keeping each element's previous value for Undo.
        /// </summary>
        private void ApplyDuctsButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_weightParamName))
            {
                MessageBox.Show("Choose a Weight parameter first.", "Nothing to apply", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // IsReady already implies WeightKg is set, which the write below relies on when it
            // reads Value.
            var targets = _ductRows.Where(r => r.IsIncluded && r.IsReady).ToList();

            if (targets.Count == 0)
            {
                // Tell the user *why* nothing is ready, instead of silently
                // doing nothing.
                var included = _ductRows.Where(r => r.IsIncluded).ToList();
                // The three counts split the included, not-ready rows by the first missing piece:
                // material, then gauge, then unit weight.
                int noMaterial = included.Count(r => r.IsGalvanized == null);
                int noGauge = included.Count(r => r.IsGalvanized != null && r.Gauge == null);
                int noUnitWeight = included.Count(r => r.IsGalvanized != null && r.Gauge != null && r.UnitWeight == null);

                var parts = new List<string>();
                if (noMaterial > 0) parts.Add($"{noMaterial} — material not detected (galvanised / black steel)");
                if (noGauge > 0) parts.Add($"{noGauge} — no gauge for that size at this pressure class");
                if (noUnitWeight > 0) parts.Add($"{noUnitWeight} — no unit weight in the loaded weight sheet");

                string detail = "Nothing ready to write.";
                if (parts.Count > 0) detail += "\n\n    " + string.Join("\n    ", parts);
                MessageBox.Show(detail, "Nothing to apply", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Declining the confirmation returns before any transaction starts.
            if (MessageBox.Show($"This will write computed weight into '{_weightParamName}' on {targets.Count} duct(s).\n\nContinue?",
                "Confirm Apply", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Built locally and assigned to the field only after a commit, so a rolled-back
            // attempt keeps the previous undo snapshot.
            var snapshot = new List<(ElementId, string, double)>();
            int written = 0, skipped = 0, refused = 0;

            using (var tx = new Transaction(_doc, "PELBEZA - Apply Duct Weights"))
            {
                tx.Start();
                try
                {
                    foreach (var row in targets)
                    {
                        var p = row.RevitElement.LookupParameter(_weightParamName);
                        // Elements without the parameter, or where it is read-only, are counted as
                        // skipped and left unchanged.
                        if (p == null || p.IsReadOnly) { skipped++; continue; }
                        // Read before Set so the snapshot holds the value this apply overwrites.
                        double previous = p.AsDouble();
                        // Set returning false counts as refused, and that element is not added to
                        // the snapshot, so Undo only touches values that were changed.
                        if (p.Set(row.WeightKg.Value))
                        {
                            snapshot.Add((row.Id, _weightParamName, previous));
                            written++;
                        }
                        else refused++;
                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception undoes every write made in this transaction, and the counts
                    // gathered so far are discarded with it.
                    tx.RollBack();
                    MessageBox.Show("Rolled back due to an error:\n" + ex.Message, "Apply failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // Replaces the previous snapshot even when the new one is empty, so an apply that
            // wrote nothing also disables Undo.
            _ductsUndoSnapshot = snapshot;
            UndoDuctsButton.IsEnabled = snapshot.Count > 0;

            var messages = new List<string>();
            if (skipped > 0) messages.Add(skipped + " do not carry '" + _weightParamName + "', or it is read-only there");
            if (refused > 0) messages.Add(refused + " were refused the value by Revit");

            // For example, 10 targets with 2 skipped and 1 refused report "on 7 of 10 duct(s)".
            string resultMsg = $"Wrote computed weight into '{_weightParamName}' on {written} of {targets.Count} duct(s).";

            if (messages.Count > 0)
                resultMsg += "\n\nSkipped:\n    " + string.Join("\n    ", messages.ToArray());

            MessageBox.Show(resultMsg, "Duct weights applied", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void UndoDuctsButton_Click(object sender, RoutedEventArgs e)
        {
            // RestoreDoubleSnapshot disables the button only when its transaction commits.
            // Declining the prompt or a rollback leaves both the button and the snapshot in place
            // for another try.
            RestoreDoubleSnapshot(_ductsUndoSnapshot, UndoDuctsButton);
            if (!UndoDuctsButton.IsEnabled)
                _ductsUndoSnapshot = new List<(ElementId, string, double)>();
        }

        // ---------- Fittings ----------

        private void ChooseAreaParamButton_Click(object sender, RoutedEventArgs e)
        {
            // The fitting pickers are all limited to the duct fitting category, each with its own
            // spec type: area here, then length, number and text below.
            var cat = Category.GetCategory(_doc, BuiltInCategory.OST_DuctFitting);
            var picker = new ParameterPickerWindow(_doc, _app, cat, SpecTypeId.Area,
                "Choose the parameter to store net surface area in",
                "PELBEZA",
                "Fitting Area")
            {
                Owner = this
            };
            if (picker.ShowDialog() == true)
            {
                _areaParamName = picker.ResultParameterName;
                AreaParamNameText.Text = _areaParamName;
                UpdateFittingsFooter();
            }
        }

        private void ChooseLengthParamButton_Click(object sender, RoutedEventArgs e)
        {
            var cat = Category.GetCategory(_doc, BuiltInCategory.OST_DuctFitting);
            var picker = new ParameterPickerWindow(_doc, _app, cat, SpecTypeId.Length,
                "Choose the parameter to store characteristic (max connector) length in",
                "PELBEZA",
                "Characteristic Fitting Length")
            {
                Owner = this
            };
            if (picker.ShowDialog() == true)
            {
                _lengthParamName = picker.ResultParameterName;
                LengthParamNameText.Text = _lengthParamName;
                UpdateFittingsFooter();
            }
        }

        private void ChooseFittingWeightParamButton_Click(object sender, RoutedEventArgs e)
        {
            var cat = Category.GetCategory(_doc, BuiltInCategory.OST_DuctFitting);
            var picker = new ParameterPickerWindow(_doc, _app, cat, SpecTypeId.Number,
                "Choose the parameter to store computed fitting weight in",
                "PELBEZA",
                "Fitting Weight")
            {
                Owner = this
            };
            if (picker.ShowDialog() == true)
            {
                _fittingWeightParamName = picker.ResultParameterName;
                FittingWeightParamNameText.Text = _fittingWeightParamName;
                UpdateFittingsFooter();
            }
        }

        private void ChooseDuctTypeParamButton_Click(object sender, RoutedEventArgs e)
        {
            var cat = Category.GetCategory(_doc, BuiltInCategory.OST_DuctFitting);
            // Only text parameters are offered here, matching the String storage check made when
            // stamping.
            var picker = new ParameterPickerWindow(_doc, _app, cat, SpecTypeId.String.Text,
                "Choose the TEXT parameter to stamp the connected duct type into",
                "PELBEZA",
                "Connected Duct Type")
            {
                Owner = this
            };
            if (picker.ShowDialog() == true)
            {
                _ductTypeParamName = picker.ResultParameterName;
                DuctTypeParamNameText.Text = _ductTypeParamName;
                UpdateFittingsFooter();
            }
        }

        private void RefreshFittingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as the duct refresh, but each fitting also gets a family name, connected
            // duct type and largest dimension. Its material comes from neighbouring elements
            // before its own type name.
            _fittingRows = new List<FittingRow>();
            var pcName = PressureClassCombo.SelectedItem as string;
            var gaugeSource = SelectedGaugeSource;
            int? bsOverride = SelectedBsGaugeOverride;

            var fittings = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_DuctFitting)
                .WhereElementIsNotElementType()
                .ToElements();

            foreach (var el in fittings)
            {
                var geom = _geomService.ComputeFreeArea(el);
                var shape = _geomService.GetShapeKind(el);

                string family = "", typeName = "";
                // Only family instances carry a symbol; any other fitting element keeps empty
                // family and type names.
                if (el is FamilyInstance fi)
                {
                    family = fi.Symbol?.Family?.Name ?? "";
                    typeName = fi.Symbol?.Name ?? "";
                }

                var row = new FittingRow
                {
                    RevitElement = el,
                    WeightServiceRef = _weightService,
                    FamilyName = family,
                    TypeName = typeName,
                    ConnectedDuctType = ConnectedDuctTypeName(el),
                    Shape = shape,
                    AreaSqFt = geom.FreeArea,
                    MaxDimFt = geom.MaxSize
                };

                // BS/GV is worked out from the ducts jointed onto the fitting,
                // falling back to the fitting's own Type Name. A disagreement
                // between two jointed ducts is left unclassified rather than guessed.
                bool? isGv = DetectFittingMaterial(el, typeName);
                row.IsGalvanized = isGv;
                // Unlike ducts, fittings also stop here when no workbook data is loaded, so
                // LookupSection is never called without a table.
                if (isGv == null)
                    row.WeightStatusText = "Could not determine material from connected ducts or Type Name — set it manually";
                else if (string.IsNullOrEmpty(pcName) || !_weightService.HasData)
                    row.WeightStatusText = "Load a weight sheet + pressure class (Ducts tab)";
                else
                {
                    // Same feet-to-millimetre step as for ducts: a MaxDimFt of 1.5 gives 457.2 mm.
                    double sizeMm = geom.MaxSize * 304.8;
                    if (!isGv.Value && bsOverride != null)
                        row.Gauge = bsOverride;
                    else
                        row.Gauge = _weightService.LookupSection(sizeMm, pcName, gaugeSource);
                    if (row.Gauge == null)
                        row.WeightStatusText = "No gauge found for this size/pressure class";
                    else
                        row.RecomputeWeight();
                }
                _fittingRows.Add(row);
            }

            UpdateFittingsFooter();
            // The fittings type dropdown lists connected duct type names. A joined value such as
            // "A / B" appears as a single entry.
            PopulateTypeFilter(FittingsTypeFilterCombo, _fittingRows.Select(r => r.ConnectedDuctType), ref _fittingsTypeFilter);
            ApplyFittingsFilterAndBind();
        }

        /// <summary>
        /// Works out BS (false) vs GV (true) for a fitting by reading the ducts
        /// connected to it (DuctMetrics.GetConnectedElements), then the connected
        /// fittings, and only then the fitting's own Type Name, which often says
        /// nothing reliable (e.g. "35UR2(IA32)").
        /// </summary>
        private bool? DetectFittingMaterial(Element fittingEl, string fittingTypeName)
        {
            // Collected once so both passes below read the same set of connected elements.
            var connected = _geomService.GetConnectedElements(fittingEl).ToList();

            // A null from the ducts, whether because no name parsed or because the names disagree,
            // moves on to the connected fittings and then to the fitting's own type name.
            var fromDucts = MaterialFromConnected(connected.Where(IsDuctSegment));
            if (fromDucts != null) return fromDucts;

            var fromFittings = MaterialFromConnected(connected.Where(IsDuctFitting));
            if (fromFittings != null) return fromFittings;

            return SectionTable.ParseTrend(fittingTypeName);
        }

        /// <summary>
        /// Returns a material only when at least one name parses and every parsed name agrees;
        /// names that parse to null are ignored. For example, GV, GV and an unreadable name give
        /// true, while GV and BS give null.
        /// </summary>
        private bool? MaterialFromConnected(IEnumerable<Element> els)
        {
            var found = new List<bool>();
            foreach (var el in els)
            {
                string name = "";
                try
                {
                    // Family instances are named by their symbol and other elements by their type
                    // element. A failing lookup leaves the name empty.
                    name = el is FamilyInstance foundFi ? foundFi.Symbol?.Name ?? "" : _doc.GetElement(el.GetTypeId())?.Name ?? "";
                }
                catch { }

                var b = SectionTable.ParseTrend(name);
                if (b != null) found.Add(b.Value);
            }
            // Every entry is compared with the first, so one dissenting value makes the whole set
            // unclassified.
            if (found.Count == 0 || !found.All(v => v == found[0])) return null;
            return found[0];
        }

        /// <summary>
        /// Distinct connected duct type names joined with " / " (usually just
        /// one), taken from the duct segments connected to the fitting rather
        /// than from the fitting's own Type Name.
        /// </summary>
        private string ConnectedDuctTypeName(Element fittingEl)
        {
            // Names keep their first-seen order rather than being sorted, and duplicates are
            // dropped. For example, three ducts of types A, B and A give "A / B", and no connected
            // duct gives an empty string.
            var names = new System.Collections.Generic.List<string>();
            // Flex ducts count as duct segments here as well.
            foreach (var el in _geomService.GetConnectedElements(fittingEl).Where(IsDuctSegment))
            {
                string name = "";
                try { name = _doc.GetElement(el.GetTypeId())?.Name ?? ""; } catch { }
                if (!string.IsNullOrEmpty(name) && !names.Contains(name)) names.Add(name);
            }
            return string.Join(" / ", names);
        }

        private static bool IsInCategory(Element el, BuiltInCategory bic)
        {
            // Any exception while reading the category is treated as the element not being in that
            // category.
            try { return el?.Category != null && el.Category.BuiltInCategory == bic; }
            catch { return false; }
        }

        private static bool IsDuctSegment(Element el)
            => IsInCategory(el, BuiltInCategory.OST_DuctCurves) || IsInCategory(el, BuiltInCategory.OST_FlexDuctCurves);

        private static bool IsDuctFitting(Element el)
            => IsInCategory(el, BuiltInCategory.OST_DuctFitting);

        private void FittingsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same tick handling as the duct grid, using the fittings' own range anchor.
            if (!GridCheckBoxes.Toggle(FittingsGrid, e, r => r.IsIncluded, (r, v) => r.IsIncluded = v, ref _fittingTickAnchor)) return;
            UpdateFittingsFooter();
            RefreshFittingsTableTotals();
        }

        private void FittingMaterialCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is ComboBox combo) || !(combo.DataContext is FittingRow row) || e.AddedItems.Count == 0) return;
            string newVal = e.AddedItems[0] as string;
            // Same material, then gauge, then weight order as for ducts.
            ForEachInFittingsSelection(row, r =>
            {
                r.MaterialSelection = newVal;
                RecomputeFittingGaugeForMaterialChange(r);
                r.RecomputeWeight();
            });
            UpdateFittingsFooter();
            RefreshFittingsTableTotals();
        }

        private void FittingGaugeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is ComboBox combo) || !(combo.DataContext is FittingRow row) || e.AddedItems.Count == 0) return;
            if (!(e.AddedItems[0] is int newGauge)) return;

            ForEachInFittingsSelection(row, r =>
            {
                r.Gauge = newGauge;
                r.RecomputeWeight();
            });
            UpdateFittingsFooter();
            RefreshFittingsTableTotals();
        }

        /// <summary>
        /// Same selection rule as ForEachInDuctsSelection.
        /// </summary>
        private void ForEachInFittingsSelection(FittingRow editedRow, Action<FittingRow> apply)
        {
            var selected = FittingsGrid.SelectedItems.Cast<object>().OfType<FittingRow>().ToList();
            if (selected.Contains(editedRow) && selected.Count > 1)
            {
                foreach (var r in selected) apply(r);
            }
            else apply(editedRow);
        }

        /// <summary>
        /// See RecomputeDuctGaugeForMaterialChange -- same rule.
        /// </summary>
        private void RecomputeFittingGaugeForMaterialChange(FittingRow row)
        {
            if (row.IsGalvanized == null) { row.Gauge = null; return; }

            var pcName = PressureClassCombo.SelectedItem as string;
            int? bsOverride = SelectedBsGaugeOverride;
            // Fittings keep no millimetre size, so it is rebuilt from MaxDimFt each time.
            double sizeMm = row.MaxDimFt * 304.8;

            row.Gauge = (!row.IsGalvanized.Value && bsOverride != null)
                ? bsOverride
                : _weightService.LookupSection(sizeMm, pcName, SelectedGaugeSource);
        }

        private void UpdateFittingsFooter()
        {
            // Fittings count ticked rows, not ready ones, because a fitting can still receive
            // area, length or duct type without a weight.
            var included = _fittingRows.Count(r => r.IsIncluded);
            var withWeight = _fittingRows.Where(r => r.IsIncluded && r.WeightKg != null).ToList();
            double total = withWeight.Sum(r => r.WeightKg.Value);

            FittingsSummaryText.Text = $"{_fittingRows.Count} fittings found";
            FittingsFooterText.Text = $"{included} ticked";
            FittingsTotalWeightText.Text = $"Total weight: {total:0.0} kg";

            SetBreakdown(FittingsBsChip, "BS", withWeight.Where(r => r.IsGalvanized == false));
            SetBreakdown(FittingsGvChip, "GS", withWeight.Where(r => r.IsGalvanized == true));
            SetBreakdown(FittingsRoundChip, "Round", withWeight.Where(r => r.Shape == DuctShapeKind.Round));
            SetBreakdown(FittingsRectChip, "Rectangular", withWeight.Where(r => r.Shape == DuctShapeKind.Rectangular));
            SetBreakdown(FittingsOvalChip, "Oval", withWeight.Where(r => r.Shape == DuctShapeKind.Oval));
            int unknownIncluded = _fittingRows.Count(r => r.IsIncluded && r.IsGalvanized == null);
            FittingsUnknownChip.Content = unknownIncluded > 0 ? $"Unknown: {unknownIncluded}" : "Unknown: —";

            // Enabled as long as at least one parameter has been chosen
            bool anyParamSelected = !string.IsNullOrEmpty(_areaParamName)
                       || !string.IsNullOrEmpty(_lengthParamName)
                       || !string.IsNullOrEmpty(_fittingWeightParamName)
                       || !string.IsNullOrEmpty(_ductTypeParamName);
            // Apply is enabled when any one of the four target parameters is chosen. Weight
            // availability is checked per row during the write.
            ApplyFittingsButton.IsEnabled = included > 0 && anyParamSelected;
        }

        // ----- Fittings chips -----
        private void FittingsBsChip_Click(object sender, RoutedEventArgs e) => ToggleFittingsFilter("BS");
        private void FittingsGvChip_Click(object sender, RoutedEventArgs e) => ToggleFittingsFilter("GV");
        private void FittingsUnknownChip_Click(object sender, RoutedEventArgs e) => ToggleFittingsFilter("Unknown");
        private void FittingsRoundChip_Click(object sender, RoutedEventArgs e) => ToggleFittingsFilter("Round");
        private void FittingsRectChip_Click(object sender, RoutedEventArgs e) => ToggleFittingsFilter("Rectangular");
        private void FittingsOvalChip_Click(object sender, RoutedEventArgs e) => ToggleFittingsFilter("Oval");

        private void FittingsClearFilterButton_Click(object sender, RoutedEventArgs e)
        {
            // Same correlated-filters rule as Ducts — see DuctsClearFilterButton_Click.
            if (FittingsTypeFilterCombo.SelectedItem as string != AllTypesLabel)
                FittingsTypeFilterCombo.SelectedItem = AllTypesLabel;   // fires SelectionChanged → filter rebinds
            _fittingsTypeFilter = null;

            ToggleFittingsFilter(null);
        }

        private void FittingsTypeFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingTypeFilters) return;
            var sel = FittingsTypeFilterCombo.SelectedItem as string;
            _fittingsTypeFilter = (sel == null || sel == AllTypesLabel) ? null : sel;
            UpdateFittingsClearButton();
            ApplyFittingsFilterAndBind();
        }

        private void UpdateFittingsClearButton()
            => FittingsClearFilterButton.Visibility = (_fittingsFilter != null || _fittingsTypeFilter != null)
                ? Visibility.Visible : Visibility.Collapsed;

        private void ToggleFittingsFilter(string key)
        {
            _fittingsFilter = _fittingsFilter == key ? null : key;
            SetChipActive(FittingsBsChip, _fittingsFilter == "BS");
            SetChipActive(FittingsGvChip, _fittingsFilter == "GV");
            SetChipActive(FittingsUnknownChip, _fittingsFilter == "Unknown");
            SetChipActive(FittingsRoundChip, _fittingsFilter == "Round");
            SetChipActive(FittingsRectChip, _fittingsFilter == "Rectangular");
            SetChipActive(FittingsOvalChip, _fittingsFilter == "Oval");
            UpdateFittingsClearButton();
            ApplyFittingsFilterAndBind();
        }

        /// <summary>
        /// Same filtering as for ducts, except that the type filter matches ConnectedDuctType.
        /// </summary>
        private void ApplyFittingsFilterAndBind()
        {
            IEnumerable<FittingRow> rows = _fittingRows;
            switch (_fittingsFilter)
            {
                case "BS": rows = rows.Where(r => r.IsGalvanized == false); break;
                case "GV": rows = rows.Where(r => r.IsGalvanized == true); break;
                case "Unknown": rows = rows.Where(r => r.IsGalvanized == null); break;
                case "Round": rows = rows.Where(r => r.Shape == DuctShapeKind.Round); break;
                case "Rectangular": rows = rows.Where(r => r.Shape == DuctShapeKind.Rectangular); break;
                case "Oval": rows = rows.Where(r => r.Shape == DuctShapeKind.Oval); break;
            }
            if (!string.IsNullOrEmpty(_fittingsTypeFilter))
                rows = rows.Where(r => r.ConnectedDuctType == _fittingsTypeFilter);
            // Same null-first rebind as the duct grid above.
            FittingsGrid.ItemsSource = null;
            FittingsGrid.ItemsSource = rows.ToList();
            RefreshFittingsTableTotals();
        }

        private void RefreshFittingsTableTotals()
        {
            var shown = (FittingsGrid.ItemsSource as System.Collections.Generic.IEnumerable<FittingRow>)?.ToList()
                        ?? new List<FittingRow>();
            // Same Include-checkbox semantics as the Ducts tab — see RefreshDuctsTableTotals.
            var countable = shown.Where(r => r.IsIncluded).ToList();
            double area = countable.Sum(r => r.AreaSqM);
            double weight = countable.Where(r => r.WeightKg != null).Sum(r => r.WeightKg.Value);
            FittingsTableTotalAreaText.Text = $"Area: {area:0.00} m²";
            FittingsTableTotalWeightText.Text = $"Weight: {weight:0.0} kg";
        }

        // ----- Fittings export / schedule -----

        private void ExportFittingsExcelButton_Click(object sender, RoutedEventArgs e)
        {
            // Like the duct export, this writes the rows currently bound to the grid, ticked or
            // not.
            var rows = ((FittingsGrid.ItemsSource as System.Collections.Generic.IEnumerable<FittingRow>)?.ToList()
                        ?? new List<FittingRow>());
            if (rows.Count == 0)
            {
                MessageBox.Show("Nothing to export — Refresh first.",
                    "Nothing to export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = "Export Duct Fittings",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"PELBEZA_DuctFittings_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                using (var wb = new XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Duct Fittings");
                    var headers = new[] { "Element ID", "Family", "Type", "Shape", "Net Area (m²)", "Max Dim (mm)", "Material", "Gauge", "Weight (kg)", "Weight Status", "Include" };
                    for (int i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
                    ws.Range(1, 1, 1, headers.Length).Style.Font.Bold = true;

                    int r = 2;
                    foreach (var row in rows)
                    {
                        ws.Cell(r, 1).Value = row.Id.IntegerValue;
                        ws.Cell(r, 2).Value = row.FamilyName;
                        ws.Cell(r, 3).Value = row.TypeName;
                        ws.Cell(r, 4).Value = row.ShapeText;
                        ws.Cell(r, 5).Value = row.AreaSqM;
                        // Largest dimension converted from feet to millimetres for the sheet.
                        ws.Cell(r, 6).Value = row.MaxDimFt * 304.8;
                        ws.Cell(r, 7).Value = row.MaterialText;
                        ws.Cell(r, 8).Value = row.Gauge ?? 0;
                        ws.Cell(r, 9).Value = row.WeightKg ?? 0;
                        ws.Cell(r, 10).Value = row.WeightStatusText;
                        ws.Cell(r, 11).Value = row.IsIncluded ? "Yes" : "No";
                        r++;
                    }
                    // The area sum goes under the area column and the weight sum under the weight
                    // column, both over all exported rows.
                    ws.Cell(r, 6).Value = "TOTAL";
                    ws.Cell(r, 5).Value = rows.Sum(x => x.AreaSqM);
                    ws.Cell(r, 9).Value = rows.Where(x => x.WeightKg != null).Sum(x => x.WeightKg.Value);
                    ws.Range(r, 5, r, 9).Style.Font.Bold = true;

                    ws.Columns().AdjustToContents();
                    ws.SheetView.FreezeRows(1);
                    wb.SaveAs(dlg.FileName);
                }
                MessageBox.Show($"Exported {rows.Count:N0} row(s).\n\nFile:\n{dlg.FileName}",
                    "Export complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Could not export:\n" + ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void CreateFittingsScheduleButton_Click(object sender, RoutedEventArgs e)
        {
            // Included fittings from the full scan, ignoring the grid filters.
            var rows = _fittingRows.Where(r => r.IsIncluded).ToList();
            if (rows.Count == 0)
            {
                MessageBox.Show("Refresh first — there are no fittings to schedule.",
                    "Create Schedule", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Each chosen parameter replaces its placeholder field with a field named after that
            // parameter and flagged IsBuiltIn. The value dictionary keys below follow the same
            // choice.
            bool useDucty = !string.IsNullOrEmpty(_ductTypeParamName);
            bool useArea = !string.IsNullOrEmpty(_areaParamName);
            bool useLength = !string.IsNullOrEmpty(_lengthParamName);
            bool useWeight = !string.IsNullOrEmpty(_fittingWeightParamName);

            var fields = new List<ScheduleFieldSpec>
            {
                new ScheduleFieldSpec { Heading = "Family", ParameterName = "Family", DataType = SpecTypeId.String.Text },
                new ScheduleFieldSpec { Heading = "Type", ParameterName = "Type", DataType = SpecTypeId.String.Text },
                new ScheduleFieldSpec { Heading = "Shape", ParameterName = "Shape", DataType = SpecTypeId.String.Text },
                useDucty ? new ScheduleFieldSpec { Heading = "Connected Duct Type", ParameterName = _ductTypeParamName, IsBuiltIn = true }
                         : new ScheduleFieldSpec { Heading = "Connected Duct Type", ParameterName = "Connected Duct Type", DataType = SpecTypeId.String.Text },
                useArea ? new ScheduleFieldSpec { Heading = "Area (m2)", ParameterName = _areaParamName, IsBuiltIn = true }
                        : new ScheduleFieldSpec { Heading = "Area (m2)", ParameterName = "Area", DataType = SpecTypeId.Area },
                useLength ? new ScheduleFieldSpec { Heading = "Char. Length (mm)", ParameterName = _lengthParamName, IsBuiltIn = true }
                          : new ScheduleFieldSpec { Heading = "Char. Length (mm)", ParameterName = "Char Length", DataType = SpecTypeId.Length },
                new ScheduleFieldSpec { Heading = "Material", ParameterName = "Material", DataType = SpecTypeId.String.Text },
                new ScheduleFieldSpec { Heading = "Gauge", ParameterName = "Gauge", DataType = SpecTypeId.String.Text },
                useWeight ? new ScheduleFieldSpec { Heading = "Weight (kg)", ParameterName = _fittingWeightParamName, IsBuiltIn = true }
                          : new ScheduleFieldSpec { Heading = "Weight (kg)", ParameterName = "Weight", DataType = SpecTypeId.Mass }
            };
            var elements = rows.Select(r => r.RevitElement).ToList();
            var valueMap = new Dictionary<ElementId, Dictionary<string, object>>();
            foreach (var row in rows)
            {
                var d = new Dictionary<string, object>
                {
                    ["Family"] = row.FamilyName ?? "",
                    ["Type"] = row.TypeName ?? "",
                    ["Shape"] = row.ShapeText ?? "",
                    ["Material"] = row.MaterialText ?? "",
                    ["Gauge"] = row.GaugeText ?? ""
                };
                if (useDucty) d[_ductTypeParamName] = row.ConnectedDuctType ?? "";
                else d["Connected Duct Type"] = row.ConnectedDuctType ?? "";

                // Area and length go in as square feet and feet, the same values the apply step
                // writes.
                if (useArea) d[_areaParamName] = row.AreaSqFt;
                else d["Area"] = row.AreaSqFt;

                if (useLength) d[_lengthParamName] = row.MaxDimFt;
                else d["Char Length"] = row.MaxDimFt;

                // As with ducts, fittings without a weight get no weight entry.
                if (useWeight)
                {
                    if (row.WeightKg != null) d[_fittingWeightParamName] = row.WeightKg.Value;
                }
                else if (row.WeightKg != null) d["Weight"] = row.WeightKg.Value;
                valueMap[row.Id] = d;
            }

            string scheduleName = Prompt.ForText(this,
                "Create Schedule",
                "Schedule name:",
                "PELBEZA - Duct Fittings");
            if (scheduleName == null) return; // user cancelled

            try
            {
                var svc = new ScheduleBuilder();
                string warning;
                var sched = svc.CreateSchedule(_doc, _app, BuiltInCategory.OST_DuctFitting,
                    scheduleName, fields, elements, valueMap, out warning, false, null);
                MessageBox.Show(
                    (sched != null ? "Created schedule: " + sched.Name : "Schedule created.")
                    + "\n\nOpen it from the Project Browser under Schedules/Quantities."
                    + (string.IsNullOrEmpty(warning) ? "" : "\n\nNote: " + warning),
                    "Schedule created", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not create the schedule:\n" + ex.Message,
                    "Create Schedule failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ApplyFittingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the footer's enabling rule here, since at least one parameter must be chosen
            // before writing.
            if (string.IsNullOrEmpty(_areaParamName)
                && string.IsNullOrEmpty(_lengthParamName)
                && string.IsNullOrEmpty(_fittingWeightParamName)
                && string.IsNullOrEmpty(_ductTypeParamName))
            {
                MessageBox.Show("Choose at least one parameter to write (Area, Characteristic Length, Weight, or Connected Duct Type).",
                    "Nothing to apply", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // All ticked fittings are targets. Per-parameter problems are counted during the write
            // instead of filtering the list first.
            var targets = _fittingRows.Where(r => r.IsIncluded).ToList();

            if (targets.Count == 0)
            {
                MessageBox.Show("Nothing to apply.", "Nothing to apply", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Builds the confirmation text from the chosen parameters, for example "Area + Weight"
            // when only those two are set.
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(_areaParamName)) parts.Add("Area");
            if (!string.IsNullOrEmpty(_lengthParamName)) parts.Add("Characteristic Length");
            if (!string.IsNullOrEmpty(_fittingWeightParamName)) parts.Add("Weight");
            if (!string.IsNullOrEmpty(_ductTypeParamName)) parts.Add("Connected Duct Type");

            if (MessageBox.Show($"This will write {string.Join(" + ", parts)} onto {targets.Count} fitting(s).\n\nContinue?",
                "Confirm Apply", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Numeric and text previous values are kept apart because they are restored through
            // the double and string Set overloads.
            var doubleSnapshot = new List<(ElementId, string, double)>();
            var stringSnapshot = new List<(ElementId, string, string)>();
            // Skip counters are kept per parameter, but refused is shared by all four writes, so
            // one fitting can add to it more than once.
            int elementsWritten = 0, areaSkipped = 0, lenSkipped = 0, noWeight = 0, wSkipped = 0, noDucty = 0, dSkipped = 0, refused = 0;

            using (var tx = new Transaction(_doc, "PELBEZA - Apply Duct Fitting Area/Length/Weight"))
            {
                tx.Start();
                try
                {
                    foreach (var row in targets)
                    {
                        // An element counts as written if any of its chosen parameters was set,
                        // even if others were skipped or refused.
                        bool wroteAnyForThisElement = false;

                        if (!string.IsNullOrEmpty(_areaParamName))
                        {
                            var p = row.RevitElement.LookupParameter(_areaParamName);
                            if (p == null || p.IsReadOnly) areaSkipped++;
                            else
                            {
                                double previous = p.AsDouble();
                                // Written in the units these values were collected in: square feet
                                // for area and feet for length.
                                if (p.Set(row.AreaSqFt))
                                {
                                    doubleSnapshot.Add((row.Id, _areaParamName, previous));
                                    wroteAnyForThisElement = true;
                                }
                                else refused++;
                            }
                        }
                        if (!string.IsNullOrEmpty(_lengthParamName))
                        {
                            var p = row.RevitElement.LookupParameter(_lengthParamName);
                            if (p == null || p.IsReadOnly) lenSkipped++;
                            else
                            {
                                double previous = p.AsDouble();
                                if (p.Set(row.MaxDimFt))
                                {
                                    doubleSnapshot.Add((row.Id, _lengthParamName, previous));
                                    wroteAnyForThisElement = true;
                                }
                                else refused++;
                            }
                        }

                        // Weight: can't be written at all if the gauge/material/
                        // unit-weight lookup failed for this element — counted
                        // separately rather than lumped into "skipped".
                        if (!string.IsNullOrEmpty(_fittingWeightParamName))
                        {
                            // Fittings with no weight are counted separately from elements that
                            // lack the weight parameter.
                            if (row.WeightKg == null) noWeight++;
                            else
                            {
                                var p = row.RevitElement.LookupParameter(_fittingWeightParamName);
                                if (p == null || p.IsReadOnly) wSkipped++;
                                else
                                {
                                    double previous = p.AsDouble();
                                    if (p.Set(row.WeightKg.Value))
                                    {
                                        doubleSnapshot.Add((row.Id, _fittingWeightParamName, previous));
                                        wroteAnyForThisElement = true;
                                    }
                                    else refused++;
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(_ductTypeParamName))
                        {
                            // No connected duct segment means an empty duct type, which is counted
                            // and not stamped.
                            if (string.IsNullOrEmpty(row.ConnectedDuctType)) noDucty++;
                            else
                            {
                                var p = row.RevitElement.LookupParameter(_ductTypeParamName);
                                // Requires String storage as well as a writable parameter, so a
                                // non-text parameter with the same name is skipped.
                                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) dSkipped++;
                                else
                                {
                                    // A null text value is saved as an empty string, and that is
                                    // what Undo writes back.
                                    string previous = p.AsString() ?? "";
                                    if (p.Set(row.ConnectedDuctType))
                                    {
                                        stringSnapshot.Add((row.Id, _ductTypeParamName, previous));
                                        wroteAnyForThisElement = true;
                                    }
                                    else refused++;
                                }
                            }
                        }

                        if (wroteAnyForThisElement) elementsWritten++;
                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    tx.RollBack();
                    MessageBox.Show("Rolled back due to an error:\n" + ex.Message, "Apply failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // Both snapshots are replaced together; Undo stays enabled if either one holds
            // entries.
            _fittingsUndoSnapshot = doubleSnapshot;
            _fittingsDuctTypeUndo = stringSnapshot;
            UndoFittingsButton.IsEnabled = doubleSnapshot.Count > 0 || stringSnapshot.Count > 0;

            var msgs = new List<string>();
            if (areaSkipped > 0) msgs.Add(areaSkipped + " do not carry '" + _areaParamName + "', or it is read-only there");
            if (lenSkipped > 0) msgs.Add(lenSkipped + " do not carry '" + _lengthParamName + "', or it is read-only there");
            if (noWeight > 0) msgs.Add(noWeight + " have no computed weight (no connected duct, or material/gauge not detected)");
            if (wSkipped > 0) msgs.Add(wSkipped + " do not carry '" + _fittingWeightParamName + "', or it is read-only there");
            if (noDucty > 0) msgs.Add(noDucty + " have no connected duct, so there is no duct type to stamp");
            if (dSkipped > 0) msgs.Add(dSkipped + " do not carry '" + _ductTypeParamName + "' as a writable text parameter");
            if (refused > 0) msgs.Add(refused + " were refused a value by Revit");

            // Counts elements with at least one write, not individual parameter values.
            string resultMsg = $"Elements written: {elementsWritten}";

            if (msgs.Count > 0)
                resultMsg += "\n\nSkipped:\n    " + string.Join("\n    ", msgs.ToArray());

            MessageBox.Show(resultMsg, "Duct fitting values applied", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void UndoFittingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The numeric values are restored first, after the confirmation prompt. The text
            // snapshot follows in a separate transaction, so Revit's undo list shows two entries.
            if (_fittingsUndoSnapshot.Count > 0)
            {
                // A committed numeric restore disables the button. If it is still enabled, the
                // user declined or the transaction rolled back, and the text snapshot is kept for
                // a later try.
                RestoreDoubleSnapshot(_fittingsUndoSnapshot, UndoFittingsButton);
                if (UndoFittingsButton.IsEnabled) return;
            }
            else if (MessageBox.Show($"This will restore {_fittingsDuctTypeUndo.Count} parameter value(s).\n\nContinue?",
                "Confirm Undo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Reached after a committed numeric restore without a second prompt, or after
            // confirming when only text values were saved.
            RestoreStringSnapshot(_fittingsDuctTypeUndo);
            // Both snapshots are cleared and Undo is disabled regardless of how the text restore
            // ended.
            _fittingsDuctTypeUndo = new List<(ElementId, string, string)>();
            _fittingsUndoSnapshot = new List<(ElementId, string, double)>();
            UndoFittingsButton.IsEnabled = false;
        }

        private void RestoreStringSnapshot(List<(ElementId Id, string ParamName, string Value)> snap)
        {
            // An empty snapshot does nothing and opens no transaction.
            if (snap == null || snap.Count == 0) return;
            using (var tx = new Transaction(_doc, "PELBEZA - Undo Duct Type stamp"))
            {
                tx.Start();
                try
                {
                    foreach (var (id, paramName, value) in snap)
                    {
                        var el = _doc.GetElement(id);
                        var p = el?.LookupParameter(paramName);
                        // Elements that no longer exist, or whose parameter is no longer a
                        // writable text parameter, are passed over without being counted.
                        if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                            p.Set(value ?? "");
                    }
                    // Any exception rolls back every text restore in this batch and shows no
                    // message.
                    tx.Commit();
                }
                catch { tx.RollBack(); }
            }
        }

        // ---------- Undo (doubles only) ----------

        private void RestoreDoubleSnapshot(List<(ElementId Id, string ParamName, double Value)> snapshot, Button undoButton)
        {
            // The confirmation counts saved values, not elements, so a fitting that had both area
            // and weight written counts twice.
            if (snapshot.Count == 0)
            {
                MessageBox.Show("Nothing to undo.", "Undo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show($"This will restore {snapshot.Count} parameter value(s).\n\nContinue?",
                "Confirm Undo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            int restored = 0, failed = 0;
            using (var tx = new Transaction(_doc, "PELBEZA - Undo MEP Calculation"))
            {
                tx.Start();
                try
                {
                    foreach (var (id, paramName, previousValue) in snapshot)
                    {
                        // The per-item try lets one failing element count as failed while the rest
                        // are still restored in the same transaction.
                        try
                        {
                            var el = _doc.GetElement(id);
                            // An element that no longer exists yields a null parameter and counts
                            // as failed.
                            var p = el?.LookupParameter(paramName);
                            if (p != null && !p.IsReadOnly) { p.Set(previousValue); restored++; }
                            else failed++;
                        }
                        catch { failed++; }
                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    tx.RollBack();
                    MessageBox.Show("Undo rolled back:\n" + ex.Message, "Undo failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            // Only reached after a commit; callers read IsEnabled to learn whether the restore
            // went through.
            undoButton.IsEnabled = false;
            MessageBox.Show($"Undo complete.\n\nRestored: {restored}" + (failed > 0 ? $"\nFailed: {failed}" : ""),
                "Undo done", MessageBoxButton.OK,
                failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        // ---------- Row models ----------

        private class DuctRow : INotifyPropertyChanged
        {
            /// <summary>
            /// Id is derived from RevitElement, so the element must be set before the row is bound,
            /// exported or scheduled.
            /// </summary>
            public ElementId Id => RevitElement.Id;
            public Element RevitElement;
            /// <summary>
            /// Shared SectionTable used by RecomputeWeight and AvailableGauges. A null table leaves
            /// the row with no unit weight and an empty gauge list.
            /// </summary>
            public SectionTable WeightServiceRef;
            public string ElementIdText => Id.IntegerValue.ToString();
            public string TypeName { get; set; }
            public DuctShapeKind Shape { get; set; }
            public string ShapeText => Shape.ToString();
            public double SizeMm { get; set; }
            /// <summary>
            /// Zero or negative sizes are shown as a dash.
            /// </summary>
            public string SizeMmText => SizeMm > 0 ? SizeMm.ToString("0") : "—";
            private bool? _isGalvanized;
            public bool? IsGalvanized
            {
                get => _isGalvanized;
                // Raises notifications for every property derived from the material, so the bound
                // material text, material combo and gauge list update together.
                set { _isGalvanized = value; OnPropertyChanged(nameof(IsGalvanized)); OnPropertyChanged(nameof(MaterialText)); OnPropertyChanged(nameof(MaterialSelection)); OnPropertyChanged(nameof(AvailableGauges)); }
            }
            public string MaterialText => IsGalvanized == true ? "GS" : (IsGalvanized == false ? "BS" : "Unknown");
            public string[] MaterialChoices => new[] { "BS", "GS" };
            public string MaterialSelection
            {
                get => IsGalvanized == true ? "GS" : (IsGalvanized == false ? "BS" : null);
                // "GS" maps to true, "BS" to false, and anything else to unknown.
                set => IsGalvanized = value == "GS" ? (bool?)true : (value == "BS" ? (bool?)false : null);
            }
            private int? _gauge;
            public int? Gauge
            {
                get => _gauge;
                // GaugeSelection mirrors Gauge for the combo binding, so both names are notified
                // on each change.
                set { _gauge = value; OnPropertyChanged(nameof(Gauge)); OnPropertyChanged(nameof(GaugeText)); OnPropertyChanged(nameof(GaugeSelection)); }
            }
            public string GaugeText => Gauge?.ToString() ?? "—";
            /// <summary>
            /// The gauges actually available for this row's own material, from
            /// the loaded weight sheet (SectionTable.SecondaryValues for black
            /// steel / PrimaryValues for galvanized) — never a hardcoded list that
            /// would show gauges this material's table has no weight data for.
            /// </summary>
            public List<int> AvailableGauges
            {
                get
                {
                    // BS rows read the SecondaryValues keys and GV rows the PrimaryValues keys; an
                    // unknown material gets an empty list.
                    var src = IsGalvanized == false ? WeightServiceRef?.SecondaryValues.Keys
                            : IsGalvanized == true ? WeightServiceRef?.PrimaryValues.Keys
                            : null;
                    return src?.OrderBy(g => g).ToList() ?? new List<int>();
                }
            }
            public int? GaugeSelection
            {
                get => Gauge;
                set => Gauge = value;
            }
            private double? _unitWeight;
            public double? UnitWeight
            {
                get => _unitWeight;
                set { _unitWeight = value; OnPropertyChanged(nameof(UnitWeight)); OnPropertyChanged(nameof(UnitWeightText)); }
            }
            public string UnitWeightText => UnitWeight.HasValue ? UnitWeight.Value.ToString("0.00") : "—";
            public double AreaSqFt { get; set; }
            /// <summary>
            /// Square feet to square metres: 10 sq ft gives 0.92903 m².
            /// </summary>
            public double AreaSqM => AreaSqFt * 0.092903;
            public string AreaSqMText => AreaSqM.ToString("0.00");
            private double? _weightKg;
            public double? WeightKg
            {
                get => _weightKg;
                set { _weightKg = value; OnPropertyChanged(nameof(WeightKg)); OnPropertyChanged(nameof(WeightText)); }
            }
            public string WeightText => WeightKg.HasValue ? WeightKg.Value.ToString("0.0") + " kg" : "—";
            /// <summary>
            /// Rows start included, so every fresh scan ticks every row.
            /// </summary>
            private bool _isIncluded = true;
            public bool IsIncluded
            {
                get => _isIncluded;
                set { _isIncluded = value; OnPropertyChanged(nameof(IsIncluded)); }
            }
            private string _statusText = "";
            public string StatusText
            {
                get => _statusText;
                set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
            }
            /// <summary>
            /// All four values must be present, and RecomputeWeight is what fills UnitWeight and
            /// WeightKg.
            /// </summary>
            public bool IsReady => IsGalvanized != null && Gauge != null && UnitWeight != null && WeightKg != null;

            /// <summary>
            /// Checks material, then gauge, then unit weight, clearing the result at the first gap.
            /// For example, a unit weight of 5.0 with 10 sq ft gives 5.0 × 0.92903 = 4.645 kg,
            /// shown as 4.6 kg.
            /// </summary>
            public void RecomputeWeight()
            {
                if (IsGalvanized == null) { UnitWeight = null; WeightKg = null; StatusText = "Material not set"; return; }
                if (Gauge == null) { UnitWeight = null; WeightKg = null; StatusText = "Gauge not set"; return; }

                // The material flag and gauge select the unit weight from the loaded table; a null
                // table also yields null here.
                UnitWeight = WeightServiceRef?.GetLimit(IsGalvanized.Value, Gauge.Value);
                if (UnitWeight == null) { WeightKg = null; StatusText = $"No unit weight found for gauge {Gauge}"; return; }

                WeightKg = UnitWeight.Value * AreaSqM;
                StatusText = "Ready";
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Callers pass explicit names for derived properties; CallerMemberName fills in the
            /// name only when none is given.
            /// </summary>
            private void OnPropertyChanged([CallerMemberName] string name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Same structure as DuctRow, but with a family name, connected duct type and largest
        /// dimension in feet instead of a millimetre size, and WeightStatusText as its status.
        /// </summary>
        private class FittingRow : INotifyPropertyChanged
        {
            public ElementId Id => RevitElement.Id;
            public Element RevitElement;
            public SectionTable WeightServiceRef;
            public string ElementIdText => Id.IntegerValue.ToString();
            public string FamilyName { get; set; }
            public string TypeName { get; set; }
            public DuctShapeKind Shape { get; set; }
            public string ShapeText => Shape.ToString();
            public double AreaSqFt { get; set; }
            public double MaxDimFt { get; set; }
            public double AreaSqM => AreaSqFt * 0.092903;
            public string AreaSqMText => AreaSqM.ToString("0.00");
            /// <summary>
            /// Feet to millimetres for display, rounded to whole millimetres.
            /// </summary>
            public string MaxDimMmText => (MaxDimFt * 304.8).ToString("0");
            private bool _isIncluded = true;
            public bool IsIncluded
            {
                get => _isIncluded;
                set { _isIncluded = value; OnPropertyChanged(nameof(IsIncluded)); }
            }
            private bool? _isGalvanized;
            public bool? IsGalvanized
            {
                get => _isGalvanized;
                set { _isGalvanized = value; OnPropertyChanged(nameof(IsGalvanized)); OnPropertyChanged(nameof(MaterialText)); OnPropertyChanged(nameof(MaterialSelection)); OnPropertyChanged(nameof(AvailableGauges)); }
            }
            public string MaterialText => IsGalvanized == true ? "GS" : (IsGalvanized == false ? "BS" : "Unknown");
            /// <summary>
            /// Defaults to empty, so filters and writes see no duct type rather than null.
            /// </summary>
            public string ConnectedDuctType { get; set; } = "";
            public string[] MaterialChoices => new[] { "BS", "GS" };
            public string MaterialSelection
            {
                get => IsGalvanized == true ? "GS" : (IsGalvanized == false ? "BS" : null);
                set => IsGalvanized = value == "GS" ? (bool?)true : (value == "BS" ? (bool?)false : null);
            }
            private int? _gauge;
            public int? Gauge
            {
                get => _gauge;
                set { _gauge = value; OnPropertyChanged(nameof(Gauge)); OnPropertyChanged(nameof(GaugeText)); OnPropertyChanged(nameof(GaugeSelection)); }
            }
            public string GaugeText => Gauge?.ToString() ?? "—";
            /// <summary>
            /// The gauges actually available for this row's own material, from
            /// the loaded weight sheet (SectionTable.SecondaryValues for black
            /// steel / PrimaryValues for galvanized) — never a hardcoded list that
            /// would show gauges this material's table has no weight data for.
            /// </summary>
            public List<int> AvailableGauges
            {
                get
                {
                    var src = IsGalvanized == false ? WeightServiceRef?.SecondaryValues.Keys
                            : IsGalvanized == true ? WeightServiceRef?.PrimaryValues.Keys
                            : null;
                    return src?.OrderBy(g => g).ToList() ?? new List<int>();
                }
            }
            public int? GaugeSelection
            {
                get => Gauge;
                set => Gauge = value;
            }
            private double? _unitWeight;
            public double? UnitWeight
            {
                get => _unitWeight;
                // Fittings have no unit weight text property, so only UnitWeight itself is
                // notified.
                set { _unitWeight = value; OnPropertyChanged(nameof(UnitWeight)); }
            }
            private double? _weightKg;
            public double? WeightKg
            {
                get => _weightKg;
                set { _weightKg = value; OnPropertyChanged(nameof(WeightKg)); OnPropertyChanged(nameof(WeightText)); }
            }
            public string WeightText => WeightKg.HasValue ? WeightKg.Value.ToString("0.0") + " kg" : "—";
            private string _weightStatusText = "";
            public string WeightStatusText
            {
                get => _weightStatusText;
                set { _weightStatusText = value; OnPropertyChanged(nameof(WeightStatusText)); }
            }

            /// <summary>
            /// Same steps as DuctRow.RecomputeWeight, writing to WeightStatusText, with the
            /// fitting's free area in square metres as the multiplier.
            /// </summary>
            public void RecomputeWeight()
            {
                if (IsGalvanized == null) { UnitWeight = null; WeightKg = null; WeightStatusText = "Material not set"; return; }
                if (Gauge == null) { UnitWeight = null; WeightKg = null; WeightStatusText = "Gauge not set"; return; }

                UnitWeight = WeightServiceRef?.GetLimit(IsGalvanized.Value, Gauge.Value);
                if (UnitWeight == null) { WeightKg = null; WeightStatusText = $"No unit weight found for gauge {Gauge}"; return; }

                WeightKg = UnitWeight.Value * AreaSqM;
                WeightStatusText = "Ready";
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
