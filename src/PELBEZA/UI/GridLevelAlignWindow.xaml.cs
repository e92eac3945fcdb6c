/*
 * A WPF window for aligning a linked Revit model to the host model. The user matches two host
 * grids with two link grids, and can also match one level on each side. Opening the window reads
 * the links and the host grids and levels, and picking a link reads that link's grids and levels
 * in host coordinates. Check validates the picks, calls AlignmentSolver.Solve and tests that both
 * pairs land within 1 mm. Align uses the stored solve through AlignmentApplier.Apply, then clears
 * it. Any change to the picks turns Align off until Check runs again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;
using PELBEZA.Models;
using Alignment;

namespace PELBEZA.UI
{
    public partial class GridLevelAlignWindow : Window
    {
        private readonly UIDocument _uiDoc;
        private readonly Autodesk.Revit.DB.Document _doc;

        /// <summary>
        /// Grid picker item i is list item i, because unusable grids are listed too. Level pickers
        /// are shifted by one for their "(none)" entry. The link pickers follow the filtered list,
        /// not these full lists.
        /// </summary>
        private List<RevitModelQueries.RevitLinkInfo> _links = new List<RevitModelQueries.RevitLinkInfo>();
        private List<GridInfo> _hostGrids = new List<GridInfo>();
        private List<GridInfo> _linkGrids = new List<GridInfo>();
        private List<LevelInfo> _hostLevels = new List<LevelInfo>();
        private List<LevelInfo> _linkLevels = new List<LevelInfo>();

        /// <summary>
        /// Written by PreviewButton_Click, read by ApplyButton_Click, and reset to null after an
        /// apply. Align is enabled only while _lastSolveLanded is true.
        /// </summary>
        private AlignmentSolver.Result _lastSolve;
        private bool _lastSolveLanded;
        private GridInfo _chosenHostA, _chosenHostB;
        private LevelInfo _chosenHostLevel, _chosenLinkLevel;

        /// <summary>
        /// The handlers return early while this is false, so events raised during
        /// InitializeComponent do nothing. It is set before LoadLinks, so that the link selection
        /// made there does fill the link pickers.
        /// </summary>
        private bool _isInitialized;

        public GridLevelAlignWindow(UIDocument uiDoc)
        {
            InitializeComponent();

            Icon = AppIcon.Source;

            _uiDoc = uiDoc;
            // With a null UIDocument, _doc stays null and LoadLinks is skipped, so every picker
            // stays empty.
            _doc = uiDoc?.Document;

            _isInitialized = true;

            if (_doc != null)
            {
                LoadLinks();
            }
        }

        private void LoadLinks()
        {
            // Also used by Reload to rebuild everything. Host grids and levels are read with a
            // null transform, so they stay in host coordinates.
            _links = RevitModelQueries.GetRevitLinks(_doc);

            LinkPicker.Items.Clear();
            foreach (var link in _links)
            {
                // Unloaded links stay in the list so that picker indices match _links one to one.
                LinkPicker.Items.Add(link.Name + (link.IsLinkLoaded ? "" : "  (not loaded)"));
            }

            _hostGrids = RevitModelQueries.GetGridInfos(_doc, null);
            _hostLevels = RevitModelQueries.GetLevelInfos(_doc, null);

            FillGridPicker(HostGridAPicker, _hostGrids);
            FillGridPicker(HostGridBPicker, _hostGrids);
            FillLevelPicker(HostLevelPicker, _hostLevels);

            // With no links, the host pickers are still filled and no link is selected.
            if (_links.Count == 0)
            {
                StatusText.Text = "This model has no linked Revit models. Link the reference model first.";
                return;
            }

            // Selects the first loaded link. For example, with links [unloaded, loaded, loaded]
            // the index is 1. If none is loaded, index 0 is selected and its handler reports that
            // it is not loaded.
            int loadedIndex = _links.FindIndex(l => l.IsLinkLoaded);
            LinkPicker.SelectedIndex = loadedIndex >= 0 ? loadedIndex : 0;
        }

        private void ReloadButton_Click(object sender, RoutedEventArgs e) => LoadLinks();

        private void LinkPicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;

            // Everything that depends on the link is cleared before any check. That way, an early
            // return never leaves the grids or solve of the previous link usable.
            int index = LinkPicker.SelectedIndex;

            LinkGridAPicker.Items.Clear();
            LinkGridBPicker.Items.Clear();
            LinkLevelPicker.Items.Clear();

            _linkGrids = new List<GridInfo>();
            _linkLevels = new List<LevelInfo>();
            ApplyButton.IsEnabled = false;
            SolveResultText.Text = "Pick both grid pairs on the right, then press Check.";

            if (index < 0 || index >= _links.Count) return;

            var link = _links[index];

            if (!link.IsLinkLoaded)
            {
                StatusText.Text = link.Name + " is not loaded, so its grids cannot be read. Load the link first.";
                return;
            }

            var linkDoc = RevitModelQueries.GetLinkDocument(_doc, link.IdText);
            if (linkDoc == null)
            {
                StatusText.Text = "Could not open the linked document.";
                return;
            }

            // The link's grids and levels are read through its transform, which puts them in the
            // same host space as _hostGrids before the solver compares them.
            var transform = RevitModelQueries.GetLinkTransform(_doc, link.IdText);
            _linkGrids = RevitModelQueries.GetGridInfos(linkDoc, transform);
            _linkLevels = RevitModelQueries.GetLevelInfos(linkDoc, transform);

            var shown = FilteredLinkGrids();
            FillGridPicker(LinkGridAPicker, shown);
            FillGridPicker(LinkGridBPicker, shown);
            FillLevelPicker(LinkLevelPicker, FilteredLinkLevels());

            int usableHere = _hostGrids.Count(g => g.IsUsable);
            int usableThere = _linkGrids.Count(g => g.IsUsable);

            StatusText.Text = usableHere + " usable grid(s) in this model, " + usableThere +
                " in " + link.Name + ". Pick a horizontal pair and a vertical pair.";
        }

        private void FillGridPicker(System.Windows.Controls.ComboBox picker, List<GridInfo> grids)
        {
            picker.Items.Clear();
            foreach (var g in grids)
            {
                // Unusable grids are shown with their reason instead of being dropped, which keeps
                // indices aligned. TryGrid rejects them if they are picked.
                picker.Items.Add(g.IsUsable ? g.Name : g.Name + "  (" + g.UnusableReason + ")");
            }
        }

        private List<GridInfo> FilteredLinkGrids()
        {
            // One filter box drives both the link grid pickers and the link level picker.
            string needle = (LinkGridFilterBox.Text ?? "").Trim();

            if (needle.Length == 0)
            {
                return _linkGrids;
            }

            // A case-insensitive substring match. For example, "a" matches "A1" and "Ga-3". With
            // an empty filter, the full list itself is returned.
            return _linkGrids.Where(g => g.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        private List<LevelInfo> FilteredLinkLevels()
        {
            string needle = (LinkGridFilterBox.Text ?? "").Trim();

            if (needle.Length == 0)
            {
                return _linkLevels;
            }

            var matched = _linkLevels.Where(l => l.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            // The filter exists to cut through a large model. If it matches no level at all, show the
            // full set rather than an empty picker — the level a user wants is usually named nothing
            // like the grid they were filtering on.
            return matched.Count > 0 ? matched : _linkLevels;
        }

        private void LinkGridFilterBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!_isInitialized) return;

            var shown = FilteredLinkGrids();
            FillGridPicker(LinkGridAPicker, shown);
            FillGridPicker(LinkGridBPicker, shown);

            var shownLevels = FilteredLinkLevels();
            FillLevelPicker(LinkLevelPicker, shownLevels);

            // A pick made under a different filter may no longer appear. Require a fresh Preview
            // rather than trusting an index that now means a different grid.
            ApplyButton.IsEnabled = false;
            // The filter resets every link picker's items, and the status reports how many of each
            // are shown.
            StatusText.Text = shown.Count + " of " + _linkGrids.Count + " grid(s) and " +
                shownLevels.Count + " of " + _linkLevels.Count + " level(s) shown.";
        }

        private void FillLevelPicker(System.Windows.Controls.ComboBox picker, List<LevelInfo> levels)
        {
            picker.Items.Clear();
            // "(none)" sits at index 0, so a level's list index is SelectedIndex - 1, and
            // selecting "(none)" gives -1.
            picker.Items.Add("(none)");
            foreach (var lvl in levels)
            {
                picker.Items.Add(lvl.Name);
            }
            picker.SelectedIndex = 0;
        }

        private void Picker_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;

            // Any change to the picks invalidates the last solve.
            ApplyButton.IsEnabled = false;
        }

        /// <summary>
        /// The source must be the same list that filled this picker. Otherwise the index resolves
        /// to a different grid.
        /// </summary>
        private bool TryGrid(System.Windows.Controls.ComboBox picker, List<GridInfo> source, out GridInfo grid, out string error)
        {
            grid = null;
            error = "";

            int i = picker.SelectedIndex;

            if (i < 0 || i >= source.Count)
            {
                error = "Pick a grid.";
                return false;
            }

            grid = source[i];

            if (!grid.IsUsable)
            {
                error = grid.Name + " " + grid.UnusableReason + ".";
                return false;
            }

            return true;
        }

        private void PreviewButton_Click(object sender, RoutedEventArgs e)
        {
            GridInfo hA, hB, tA, tB;
            string err;

            if (!TryGrid(HostGridAPicker, _hostGrids, out hA, out err)) { StatusText.Text = "Horizontal pair, this model: " + err; return; }
            // The link pickers were filled from the filtered list, so their indices are resolved
            // against the current filter, not against _linkGrids.
            var shownLinkGrids = FilteredLinkGrids();
            if (!TryGrid(LinkGridAPicker, shownLinkGrids, out tA, out err)) { StatusText.Text = "Horizontal pair, link: " + err; return; }
            if (!TryGrid(HostGridBPicker, _hostGrids, out hB, out err)) { StatusText.Text = "Vertical pair, this model: " + err; return; }
            if (!TryGrid(LinkGridBPicker, shownLinkGrids, out tB, out err)) { StatusText.Text = "Vertical pair, link: " + err; return; }

            // Grids are compared by IdText. Using the same grid twice would give the solver one
            // line where it needs two.
            if (hA.IdText == hB.IdText)
            {
                StatusText.Text = "Pick two different grids in this model.";
                return;
            }

            if (tA.IdText == tB.IdText)
            {
                StatusText.Text = "Pick two different grids in the link.";
                return;
            }

            double? hostElev = null, linkElev = null;
            LevelInfo hostLvl = null, linkLvl = null;

            if (AlignLevelsCheck.IsChecked == true)
            {
                // Subtracting 1 skips "(none)". For example, SelectedIndex 3 becomes list index 2,
                // and "(none)" becomes -1, which leaves that level null.
                int h = HostLevelPicker.SelectedIndex - 1;
                int t = LinkLevelPicker.SelectedIndex - 1;

                if (h >= 0 && h < _hostLevels.Count) hostLvl = _hostLevels[h];

                var shownLinkLevels = FilteredLinkLevels();
                if (t >= 0 && t < shownLinkLevels.Count) linkLvl = shownLinkLevels[t];

                // Elevations are passed only when a level is picked on both sides. Otherwise the
                // solver receives null for both.
                if (hostLvl != null && linkLvl != null)
                {
                    linkElev = linkLvl.ElevationFeet;
                    hostElev = hostLvl.ElevationFeet;
                }
            }

            // These record the picks behind this solve. They are set before the solve, so they are
            // kept even when the solve fails.
            _chosenHostA = hA; _chosenHostB = hB;
            _chosenHostLevel = hostLvl; _chosenLinkLevel = linkLvl;

            // The link lines come first and the host lines second, which matches how LandsOn moves
            // the link grid onto the host grid.
            _lastSolve = AlignmentSolver.Solve(tA.Line, tB.Line, hA.Line, hB.Line, linkElev, hostElev);

            if (!_lastSolve.Ok)
            {
                SolveResultText.Text = _lastSolve.Problem;
                SolveVerdictText.Text = "";
                ApplyButton.IsEnabled = false;
                _lastSolveLanded = false;
                return;
            }

            // Both pairs must land. Landing one pair says nothing about the other direction.
            _lastSolveLanded = LandsOn(hA, tA, _lastSolve) && LandsOn(hB, tB, _lastSolve);

            string result = "The link moves " + Metres(_lastSolve.TranslateX) + " m east and " +
                Metres(_lastSolve.TranslateY) + " m north" + (Math.Abs(_lastSolve.AngleDegrees) >= 0.005
                    ? ", and turns " + _lastSolve.AngleDegrees.ToString("F2") + " degrees"
                    : ", with no rotation") + ".";

            if (linkElev.HasValue)
            {
                // linkElev has a value only when both levels were picked, so linkLvl and hostLvl
                // are not null here.
                result += Environment.NewLine + "It also moves " + Metres(_lastSolve.ElevationDeltaFeet) +
                    " m vertically, so " + linkLvl.Name + " sits on your " + hostLvl.Name + ".";
            }
            else if (AlignLevelsCheck.IsChecked == true)
            {
                result += Environment.NewLine + "Pick a level on both sides to also set the height.";
            }

            SolveResultText.Text = result;

            SolveVerdictText.Text = _lastSolveLanded
                ? (hA.Name + " and " + hB.Name + " will line up exactly. Your own model does not move.")
                : "Those grids do not end up on each other. Check that each pair really is the same gridline in both models.";

            // Align becomes available only when both pairs land.
            ApplyButton.IsEnabled = _lastSolveLanded;
            StatusText.Text = _lastSolveLanded ? "Ready — press Align." : "Check the grid pairs.";
        }

        /// <summary>
        /// Whether this host grid, once the solved move is applied to the link grid, lands within
        /// 1 mm of it. Judged as a distance-to-line under the collinear pairing the solve used.
        /// </summary>
        private static bool LandsOn(GridInfo host, GridInfo link, AlignmentSolver.Result r)
        {
            // Rotates the link grid's start point about the pivot by the solved angle, then adds
            // the translation. It measures only whether that point lies on the infinite host line,
            // not how far along the line it sits.
            double c = Math.Cos(r.AngleRadians), s = Math.Sin(r.AngleRadians);

            double dx = link.Line.Ax - r.PivotX, dy = link.Line.Ay - r.PivotY;
            double nx = r.PivotX + dx * c - dy * s + r.TranslateX;
            double ny = r.PivotY + dx * s + dy * c + r.TranslateY;

            double len = Math.Sqrt(host.Line.Dx * host.Line.Dx + host.Line.Dy * host.Line.Dy);
            // A zero-length host direction has no line to measure against, so it counts as not
            // landing.
            if (len < 1e-12) return false;

            // Perpendicular distance from the moved point to the host grid line, in mm
            // (internal feet are 304.8 mm).
            double d = Math.Abs((nx - host.Line.Ax) * host.Line.Dy - (ny - host.Line.Ay) * host.Line.Dx) / len;

            return d * 304.8 < 1.0;
        }

        /// <summary>
        /// 0.3048 m per foot, to three decimals. For example, 10 ft gives "3.048".
        /// </summary>
        private static string Metres(double feet) => (feet * 0.3048).ToString("F3");

        private static string FeetToMetres(double feet) => (feet * 0.3048).ToString("F3");

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // A solve that is missing or failed stops the apply, even if the button state were
            // stale.
            if (_doc == null || _lastSolve == null || !_lastSolve.Ok)
            {
                StatusText.Text = "Press Check first.";
                return;
            }

            int index = LinkPicker.SelectedIndex;
            if (index < 0 || index >= _links.Count)
            {
                StatusText.Text = "Pick a link first.";
                return;
            }

            var link = _links[index];

            // Height is applied only when the box is ticked and the solved vertical shift is
            // larger than 1e-9 ft. The box is read now, not as it was at Check.
            bool withLevels = AlignLevelsCheck.IsChecked == true &&
                Math.Abs(_lastSolve.ElevationDeltaFeet) > 1e-9;

            // Checked again here, beside the button state, so a solve that does not land is never
            // applied.
            if (!_lastSolveLanded)
            {
                MessageBox.Show(
                    "The grids you picked do not land on each other under the calculated move, so applying it " +
                    "would put the link somewhere wrong." + Environment.NewLine + Environment.NewLine +
                    "Check that each pair really is the same gridline in both models.",
                    "PELBEZA — Align Link", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string summary = "Move " + link.Name + " onto this model's grids?" + Environment.NewLine +
                Environment.NewLine + "Rotate " + _lastSolve.AngleDegrees.ToString("F2") +
                " degrees, move (" + FeetToMetres(_lastSolve.TranslateX) + ", " + FeetToMetres(_lastSolve.TranslateY) +
                ") m" + (withLevels ? ", and " + FeetToMetres(_lastSolve.ElevationDeltaFeet) + " m vertically" : "") + "." +
                Environment.NewLine + Environment.NewLine +
                "Only the link moves. Your own grids, levels and geometry are not touched." + Environment.NewLine +
                Environment.NewLine + "One Ctrl+Z takes it back.";

            // Nothing changes unless the user confirms with OK.
            var confirm = MessageBox.Show(summary, "PELBEZA — Align Link", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;

            ApplyButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;

            AlignmentResult result;
            try
            {
                result = AlignmentApplier.Apply(_doc, link.IdText, _lastSolve, withLevels,
                    status =>
                    {
                        StatusText.Text = status;
                        // Invoking an empty action at Render priority lets WPF repaint, so each
                        // status message shows while the apply is still running inside this
                        // handler.
                        Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    });
            }
            catch (Exception ex)
            {
                // Align is enabled again and the solve is kept, so the user can retry without
                // pressing Check.
                Mouse.OverrideCursor = null;
                ApplyButton.IsEnabled = true;

                Notifier.ShowError("Align Link", "The move was rolled back — the link is still where it was.", ex, _doc);
                return;
            }
            finally
            {
                // The cursor is also reset on success, since the catch returns early only on an
                // error.
                Mouse.OverrideCursor = null;
            }

            string message = result.RolledBack
                ? "Nothing was changed — the run was rolled back."
                : link.Name + " moved into place.";

            StatusText.Text = message;

            // A dialog opens only when there is something to report. It shows at most 10 failures
            // and 5 warnings.
            if (result.RolledBack || result.Failures.Count > 0 || result.Warnings.Count > 0)
            {
                string detail = message;

                if (result.Failures.Count > 0)
                {
                    detail += Environment.NewLine + Environment.NewLine + "Problems:" +
                        Environment.NewLine + string.Join(Environment.NewLine, result.Failures.Take(10));
                }

                if (result.Warnings.Count > 0)
                {
                    detail += Environment.NewLine + Environment.NewLine + "Worth knowing:" +
                        Environment.NewLine + string.Join(Environment.NewLine + Environment.NewLine, result.Warnings.Take(5));
                }

                MessageBox.Show(detail, "PELBEZA — Align Link", MessageBoxButton.OK,
                    result.RolledBack || result.Failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }

            // Solved against the old geometry, so the next solve must start from a Preview again.
            SolveResultText.Text = "Done. Press Check again to confirm where it landed.";
            SolveVerdictText.Text = "";
            // The solve is cleared because it was computed against the link's old placement.
            _lastSolve = null;
            _lastSolveLanded = false;
            ApplyButton.IsEnabled = false;

            // Called with null arguments, which the handler does not read. It re-reads the link's
            // grids through its new transform, and it also disables Align and resets the prompt
            // text.
            LinkPicker_SelectionChanged(null, null);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
