/*
 * Plans and applies cuts on walls where they pass through the chosen structure, showing one grid
 * row per scanned wall. With a document, every change to source, scope, checkboxes or clearance
 * calls Replan. Replan gathers the walls in scope, gets rows from WallSplitter3.BuildSplitRows,
 * and Show binds them to the grid and subscribes to each row so that ticking Include refreshes the
 * summary. Split_Click passes the rows that are ticked, not blocked and have pieces to
 * ApplySplits. It closes with true only when at least one wall was split and nothing was rolled
 * back; otherwise it rescans and stays open. The row-only constructor shows rows it is given and
 * never enables Split.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using Alignment;
using WallSplitting;

namespace PELBEZA.UI
{
    /// <summary>
    /// Split walls where they run through the chosen structure.
    ///
    /// Against the model it plans a cut on every wall in scope and applies what is
    /// ticked. Without a document it only shows the rows it was given.
    /// </summary>
    public partial class WallSplitAtStructureWindow : Window
    {
        readonly Document _doc;
        readonly List<Wall> _selected;

        public List<ElementId> CreatedIds { get; private set; }
        public List<ElementId> RefusedIds { get; private set; }

        List<ModelSourceChoice> _sources = new List<ModelSourceChoice>();
        List<StructureSplitRow> _rows = new List<StructureSplitRow>();
        /// <summary>
        /// Starts as millimetres and is replaced by the project's length display unit, which is
        /// then used to read the clearance box.
        /// </summary>
        ForgeTypeId _lengthUnit = UnitTypeId.Millimeters;
        /// <summary>
        /// Clearance in Revit internal units (feet); it is zero while the box is empty or
        /// unparsable.
        /// </summary>
        double _clearanceFeet;
        /// <summary>
        /// False during the constructor so that events raised while setting up the controls do not
        /// trigger scans; the constructor then calls Replan once itself.
        /// </summary>
        bool _isInitialized;

        public WallSplitAtStructureWindow(Document doc, List<Wall> selected)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            WindowFit.ToScreen(this);
            _doc = doc;
            _selected = selected ?? new List<Wall>();
            CreatedIds = new List<ElementId>();
            RefusedIds = new List<ElementId>();

            _sources = WallSplitter.GetModelSources(_doc);
            SourceCombo.ItemsSource = _sources;

            // Land on the first loaded link if there is one; otherwise the first entry.
            int loaded = _sources.FindIndex(s => !s.IsHost && s.IsLoaded);
            SourceCombo.SelectedIndex = loaded >= 0 ? loaded : 0;

            // With no selection the Selected scope cannot apply, so All is forced and the Selected
            // option is disabled.
            if (_selected.Count == 0)
            {
                ScopeAll.IsChecked = true;
                ScopeSelected.IsEnabled = false;
            }
            ScopeSelected.Content = "Selected (" + _selected.Count + ")";

            if (_doc != null)
            {
                try
                {
                    // If reading the project units fails, the default millimetres is kept and the
                    // label keeps its design-time text.
                    _lengthUnit = _doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
                    ClearanceLabel.Text = "CLEARANCE (" + LabelUtils.GetLabelForUnit(_lengthUnit).ToUpperInvariant() + ")";
                }
                catch { _lengthUnit = UnitTypeId.Millimeters; }
            }

            _isInitialized = true;
            Replan();
        }

        /// <summary>
        /// Shows rows prepared elsewhere, without a document.
        /// </summary>
        public WallSplitAtStructureWindow(List<StructureSplitRow> rows)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            WindowFit.ToScreen(this);
            _doc = null;
            _selected = new List<Wall>();
            CreatedIds = new List<ElementId>();
            RefusedIds = new List<ElementId>();
            _sources = WallSplitter.GetModelSources(null);
            SourceCombo.ItemsSource = _sources;
            SourceCombo.SelectedIndex = 0;
            // A null list is shown as an empty grid.
            _rows = rows ?? new List<StructureSplitRow>();
            _isInitialized = true;
            // With _doc null, UpdateReport reports that there is no document and disables Split
            // whatever rows are shown.
            Show(_rows);
        }

        ModelSourceChoice Source => SourceCombo.SelectedItem as ModelSourceChoice;

        void Option_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        { if (!_isInitialized) return; Replan(); }

        void Option_Toggled(object sender, RoutedEventArgs e)
        { if (!_isInitialized) return; Replan(); }

        void Clearance_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            // Empty or non-numeric text leaves this at zero, so clearing the box means zero
            // clearance.
            double ft = 0.0;
            string t = (ClearanceBox.Text ?? string.Empty).Trim();
            double v;
            if (t.Length > 0 && double.TryParse(t, out v))
            {
                // For example, 50 in millimetres converts to 50 / 304.8 ≈ 0.164 ft. If the
                // conversion throws, the typed number is used as feet.
                try { ft = UnitUtils.ConvertToInternalUnits(v, _lengthUnit); }
                catch { ft = v; }
            }
            // Skips a rescan when the value is unchanged, such as after typing "50" then "50.0".
            if (Math.Abs(ft - _clearanceFeet) < 1e-9) return;
            _clearanceFeet = ft;
            Replan();
        }

        // ------------------------------------------------------------------
        // Scan and grid
        // ------------------------------------------------------------------

        List<Wall> WallsInScope()
        {
            if (_doc == null) return new List<Wall>();
            // The All scope is used when its option is checked or when nothing was selected.
            bool all = ScopeAll.IsChecked == true || _selected.Count == 0;
            if (all)
            {
                try
                {
                    // Stacked walls are left out of the all-walls scan; the selected list below is
                    // returned without that filter.
                    return new FilteredElementCollector(_doc).OfClass(typeof(Wall))
                        .Cast<Wall>().Where(w => w != null && !w.IsStackedWall).ToList();
                }
                catch { return new List<Wall>(); }
            }
            return _selected;
        }

        void Replan()
        {
            if (_doc == null) { Show(new List<StructureSplitRow>()); return; }

            ModelSourceChoice src = Source;
            if (src != null && !src.IsHost && !src.IsLoaded)
            {
                // Clearing the rows stops Split_Click from acting on a plan made for an earlier
                // source.
                _rows = new List<StructureSplitRow>();
                Show(_rows);
                // This is set after Show because Show calls UpdateReport, which would otherwise
                // overwrite the message with "No walls to scan.".
                ReportText.Text = "That link is not loaded, so nothing in it can be found. Load it, or pick another.";
                SplitButton.IsEnabled = false;
                return;
            }

            SplitOptions opt = new SplitOptions
            {
                Source = src,
                IncludeStructuralElements = ColumnsCheck.IsChecked == true,
                IncludeWalls = WallsCheck.IsChecked == true,
                Tolerance = _clearanceFeet
            };

            WallSplitReport report = new WallSplitReport();
            try
            {
                // The wait cursor is reset in the finally block, so a failed scan does not leave
                // it stuck.
                Mouse.OverrideCursor = Cursors.Wait;
                _rows = WallSplitter3.BuildSplitRows(_doc, WallsInScope(), opt, report);
            }
            catch (Exception ex)
            {
                // After a failed scan the grid is empty, so Split stays disabled.
                _rows = new List<StructureSplitRow>();
                Notifier.ShowError("Split at Structure", ErrorMessages.SummarizeException(ex), ex, _doc);
            }
            finally { Mouse.OverrideCursor = null; }

            Show(_rows);
        }

        void Show(List<StructureSplitRow> rows)
        {
            // Unsubscribing first keeps each row at exactly one handler when the same rows are
            // shown again.
            foreach (StructureSplitRow r in rows)
                r.PropertyChanged -= Row_PropertyChanged;
            foreach (StructureSplitRow r in rows)
                r.PropertyChanged += Row_PropertyChanged;

            // Setting ItemsSource to null first forces the grid to rebind even when the same list
            // instance is passed.
            RowsGrid.ItemsSource = null;
            RowsGrid.ItemsSource = rows;
            UpdateReport();
        }

        void Row_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!_isInitialized) return;
            // Only Include affects the summary, so other row changes are ignored.
            if (e.PropertyName == "Include") UpdateReport();
        }

        void UpdateReport()
        {
            if (_doc == null) { ReportText.Text = "No document, nothing to scan."; SplitButton.IsEnabled = false; return; }

            int scanned = _rows.Count;
            // Hit counts every row with any intersection. Doable applies the same filter that
            // Split_Click uses, so the summary matches what will run.
            List<StructureSplitRow> hit = _rows.Where(r => r.Hits > 0).ToList();
            List<StructureSplitRow> doable = _rows.Where(r => r.Include && !r.Blocked && r.Pieces.Count > 0).ToList();
            int pieces = doable.Sum(r => r.Pieces.Count);

            // An empty scan is checked first so it gets its own message rather than the "none
            // intersects" one.
            if (scanned == 0) { ReportText.Text = "No walls to scan."; SplitButton.IsEnabled = false; return; }
            if (hit.Count == 0)
            {
                ReportText.Text = scanned + " wall(s) scanned. None intersects the chosen structure.";
                SplitButton.IsEnabled = false;
                return;
            }

            // Example: 10 scanned, 4 hit, 1 of them blocked, and 3 ticked with 7 pieces in total
            // gives "10 wall(s) scanned, 4 intersect structure. Will split 3 wall(s) into 7
            // piece(s); 1 cannot be split (see notes).".
            ReportText.Text = scanned + " wall(s) scanned, " + hit.Count + " intersect structure. Will split " +
                              doable.Count + " wall(s) into " + pieces + " piece(s)" +
                              (hit.Count(r => r.Blocked) > 0 ? "; " + hit.Count(r => r.Blocked) + " cannot be split (see notes)" : "") + ".";
            // Unticking every doable row disables the button even though intersections exist.
            SplitButton.IsEnabled = doable.Count > 0;
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        void Split_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) { DialogResult = false; return; }

            List<StructureSplitRow> todo = _rows.Where(r => r.Include && !r.Blocked && r.Pieces.Count > 0).ToList();
            // The button is normally disabled in this case; this check guards against a stale
            // click.
            if (todo.Count == 0) return;

            MessageBoxResult confirm = MessageBox.Show(
                ReportText.Text + "\n\nEach wall is deleted and rebuilt as its pieces. Continue?",
                "PELBEZA — Split at Structure", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;

            WallSplitReport report;
            try { report = WallSplitter3.ApplySplits(_doc, todo); }
            catch (Exception ex) { Notifier.ShowError("Split at Structure", ErrorMessages.SummarizeException(ex), ex, _doc); return; }

            CreatedIds = new List<ElementId>(report.CreatedIds);
            RefusedIds = new List<ElementId>(report.RefusedIds);
            // Example: "Split 2 of 3 wall(s)." when one of three ticked walls was not split.
            MessageBox.Show(report.Summary("Split " + report.WallsSplit + " of " + todo.Count + " wall(s)."),
                "PELBEZA — Split at Structure");

            // Rolled back or nothing split: rescan and keep the window open.
            if (report.RolledBack || report.WallsSplit == 0) { Replan(); return; }

            // Reached only when at least one wall was split and the run was kept.
            DialogResult = true;
        }
    }
}
