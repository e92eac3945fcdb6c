/*
 * A WPF dialog that lists wall sweeps, either on wall types or standalone, for the selected walls
 * or for the whole model. The user ticks rows, picks how the skirting walls should fit, and then
 * converts them. The constructor builds the rows through SkirtingRowBuilder.BuildRows, and Build
 * binds them and subscribes to each row so that ticking one refreshes the header through
 * UpdateReport. Convert_Click repeats the header's filter and asks for confirmation with a warning
 * that depends on the fit. It then runs ApplySweeps with a fresh report and closes with
 * DialogResult true only when walls were created and nothing was rolled back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using WallSplitting;
using ElementPlacement;
using Alignment;
using W = System.Windows;
using WC = System.Windows.Controls;
using WM = System.Windows.Media;

namespace PELBEZA.UI
{
    public partial class SkirtingFromSweepWindow : W.Window
    {
        readonly Document _doc;
        readonly List<Wall> _selected;
        /// <summary>
        /// Stays false until Build has finished, so row and scope events raised while the controls
        /// are being filled do not run UpdateReport early.
        /// </summary>
        bool _isInitialized;
        /// <summary>
        /// Starts empty and is replaced only after ApplySweeps returns without throwing.
        /// </summary>
        public List<ElementId> CreatedIds { get; private set; }

        List<SkirtingRow> _rows = new List<SkirtingRow>();
        /// <summary>
        /// Filled by BuildRows during discovery; the convert step uses its own separate report.
        /// </summary>
        readonly SkirtingReport _discovery = new SkirtingReport();

        public SkirtingFromSweepWindow(Document doc, List<Wall> selected)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            WindowFit.ToScreen(this);
            _doc = doc;
            // A null selection becomes an empty list, and an empty list means every wall type with
            // a sweep is listed.
            _selected = selected ?? new List<Wall>();
            CreatedIds = new List<ElementId>();

            try
            {
                // The finally clears the wait cursor even if BuildRows throws; the exception still
                // leaves the constructor.
                W.Input.Mouse.OverrideCursor = W.Input.Cursors.Wait;
                // With no document there are no rows, so UpdateReport shows the no-document
                // message and disables Convert.
                _rows = _doc != null
                    ? SkirtingRowBuilder.BuildRows(_doc, _selected, _discovery)
                    : new List<SkirtingRow>();
            }
            finally { W.Input.Mouse.OverrideCursor = null; }

            Build();
            _isInitialized = true;
        }

        /// <summary>
        /// Takes ready-made rows without a document; Convert_Click then just closes the window with
        /// false.
        /// </summary>
        public SkirtingFromSweepWindow(List<SkirtingRow> rows)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            WindowFit.ToScreen(this);
            _doc = null;
            _selected = new List<Wall>();
            CreatedIds = new List<ElementId>();
            _rows = rows ?? new List<SkirtingRow>();
            Build();
            _isInitialized = true;
        }


        SkirtingFit Fit
        {
            get
            {
                // A missing combo counts as index 0, and any index other than 1 or 2 falls back to
                // HostMovesBack, so these cases must follow the order of the strings set in Build.
                switch (FitCombo != null ? FitCombo.SelectedIndex : 0)
                {
                    case 1: return SkirtingFit.RecessIntoWall;
                    case 2: return SkirtingFit.AsTheSweepWas;
                    default: return SkirtingFit.HostMovesBack;
                }
            }
        }

        void Build()
        {
            FitCombo.ItemsSource = new List<string>
            {
                "Set the wall back, skirting flush with it",
                "Recess the skirting, wall stays put",
                "Leave it where the sweep was"
            };
            FitCombo.SelectedIndex = 0;

            // The scope choice only makes sense when walls were selected, so the panel is hidden
            // otherwise.
            ScopePanel.Visibility = _selected.Count > 0
                ? W.Visibility.Visible : W.Visibility.Collapsed;

            if (_doc == null)
                SelInfo.Text = "No document open.";
            else if (_selected.Count > 0)
                SelInfo.Text = _selected.Count + " wall(s) selected. Only their wall types are listed.";
            else
                SelInfo.Text = "Nothing was selected, so every wall type with a sweep is listed. Select walls first to narrow it down.";

            foreach (SkirtingRow r in _rows)
                r.PropertyChanged += Row_PropertyChanged;

            // The source is cleared first so the grid rebinds even when it is given the same list
            // instance.
            RowsGrid.ItemsSource = null;
            RowsGrid.ItemsSource = _rows;
            UpdateReport();
        }

        void Row_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!_isInitialized) return;
            // Only a change to Include alters the totals, so other row property changes are
            // ignored.
            if (e.PropertyName == "Include")
                UpdateReport();
        }

        bool SelectedOnly
        {
            // An IsChecked of null counts as unchecked, and without a selection this is always
            // false.
            get
            { return _selected.Count > 0 && ScopeSelected != null && ScopeSelected.IsChecked == true; }
        }

        void Scope_Changed(object sender, W.RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            UpdateReport();
        }

        void UpdateReport()
        {
            if (_rows.Count == 0)
            {
                ReportText.Text = _doc == null
                    ? "No document, nothing to list."
                    : _selected.Count > 0
                        ? "None of the selected walls has a wall sweep on its type."
                        : "No wall type in this model carries a wall sweep.";
                ConvertButton.IsEnabled = false;
                return;
            }

            // Only a ticked, un-blocked row will actually be built. The header
            // must say what the button is about to do, not what is listed.
            List<SkirtingRow> ticked = _rows.Where(r => r.Include && r.Blocked == false).ToList();

            // For example, one ticked type row with two buildable plans of 3 and 1 pieces gives
            // hosts 2, pieces 4, and types 1.
            int hosts = 0, pieces = 0, types = 0, instances = 0;
            double feet = 0;
            // A HashSet means two ticked rows on the same wall type count as one type to strip.
            HashSet<long> typeIds = new HashSet<long>();
            foreach (SkirtingRow r in ticked)
            {
                foreach (SkirtingWallPlan p in r.Plans)
                {
                    if (p.Buildable == false) continue;
                    // In selected-only mode, walls that were not selected are left out of every
                    // total.
                    if (SelectedOnly && p.Host.Selected == false) continue;
                    hosts++;
                    pieces += p.Pieces.Count;
                    feet += p.Pieces.Sum(x => x.LengthFeet);
                }
                // Standalone sweeps are counted by their own ids instead of by a host type.
                if (r.IsInstanceSweep)
                    instances += r.InstanceSweepIds.Count;
                else
                    typeIds.Add(ElementSelection.ToIdValue(r.HostTypeId));
            }
            types = typeIds.Count;

            // This is checked after the loop, which ran zero times when nothing was ticked, so the
            // totals are all zero here.
            if (ticked.Count == 0)
            {
                ReportText.Text = _rows.Count + " sweep(s) listed. "
                    + "Nothing is ticked. Rows that are not at the base, run through doors, or were "
                    + "sized from the profile start unticked: tick them to convert them anyway.";
                ConvertButton.IsEnabled = false;
                return;
            }

            ReportText.Text = "Will create " + pieces + " skirting wall(s) along " + hosts + " wall(s), "
                + SkirtingRowBuilder.FormatLength(_doc, feet) + " in total"
                + (types > 0 ? ", and remove the sweep from " + types + " wall type(s)" : "")
                + (instances > 0 ? ", and delete " + instances + " standalone sweep(s)" : "") + ".";
            // Ticked rows whose plans are all unbuildable give zero pieces and leave Convert
            // disabled.
            ConvertButton.IsEnabled = pieces > 0;
        }

        void Cancel_Click(object sender, W.RoutedEventArgs e) { DialogResult = false; }

        void Convert_Click(object sender, W.RoutedEventArgs e)
        {
            if (_doc == null) { DialogResult = false; return; }

            // This uses the same filter as UpdateReport, so what gets built matches the header
            // text.
            List<SkirtingRow> ticked = _rows.Where(r => r.Include && r.Blocked == false).ToList();
            if (ticked.Count == 0)
            {
                W.MessageBox.Show("Nothing is ticked.", "PELBEZA — Skirting from Sweep");
                return;
            }

            string moved;
            switch (Fit)
            {
                case SkirtingFit.RecessIntoWall:
                    moved = "The host walls stay where they are. Each skirting is cut into the wall so it finishes flush.";
                    break;
                case SkirtingFit.AsTheSweepWas:
                    moved = "Each skirting is built where the sweep was, standing proud of the wall.";
                    break;
                default:
                    moved = "HOST WALLS WILL MOVE. Each one is set back by the thickness of its skirting, so the skirting "
                          + "finishes flush with where its face is now.\n\n"
                          + "What moves with the wall: doors, windows and anything else hosted by it.\n"
                          + "What does not: furniture, equipment and anything merely placed against the face. "
                          + "Those stay, and end up embedded in the wall or standing off it by the skirting thickness.\n"
                          + "Room areas change, because a room is measured to the wall face. Anything scheduled off area changes with them.\n\n"
                          + "A wall is left where it is, and its skirting cut into it instead, when it carries skirting on "
                          + "both sides, carries two converted sweeps, is curved, is pinned, is in a model group, or has a "
                          + "face that cannot be measured. The report names how many of each.";
                    break;
            }

            // The confirmation shows the current header, then the fit explanation, then the scope
            // note; anything other than OK aborts before the model is touched.
            W.MessageBoxResult ok = W.MessageBox.Show(
                ReportText.Text + "\n\n" + moved + "\n\n"
                + (SelectedOnly
                    ? "Walls of these types that were not selected keep their sweep on a copy of the type."
                    : "Every wall of these types is converted.")
                + "\n\nContinue?",
                "PELBEZA — Skirting from Sweep", W.MessageBoxButton.OKCancel, W.MessageBoxImage.Warning);
            if (ok != W.MessageBoxResult.OK) return;

            // A new report for each attempt, so counts from an earlier failed try do not carry
            // over.
            SkirtingReport rep = new SkirtingReport();
            try
            {
                SkirtingRowBuilder.ApplySweeps(_doc, ticked, SelectedOnly, Fit, rep);
            }
            catch (Exception ex)
            {
                // On an exception the error is shown and the dialog stays open with CreatedIds
                // unchanged.
                Notifier.ShowError("Skirting from Sweep", ErrorMessages.SummarizeException(ex), ex, _doc);
                return;
            }

            CreatedIds = new List<ElementId>(rep.CreatedIds);
            string len = rep.WallsCreated > 0
                ? SkirtingRowBuilder.FormatLength(_doc, rep.LengthCreatedFeet) : null;

            W.MessageBox.Show(rep.Summary(len), "PELBEZA — Skirting from Sweep");

            // A rollback or zero created walls leaves the dialog open so the user can adjust and
            // retry; setting DialogResult closes it.
            if (rep.RolledBack || rep.WallsCreated == 0) return;
            DialogResult = true;
        }

    }
}
