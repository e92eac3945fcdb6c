/*
 * Runs a two-step find-and-replace over Revit parameter values. A search fills _rows with hits
 * from ParameterSearch.SearchParameters, and a separate replace writes only the ticked rows whose
 * new value differs, through ParameterSearch.ApplyReplacements. Changing the find text, the match
 * options or the parameter-name list throws the hits away. Changing the replacement text only
 * recomputes each row's NewValue. RefreshPlan then rebuilds the summary and decides whether
 * Replace is enabled. After a replace the hit list is discarded, so another search is needed
 * before the next replace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PELBEZA.Models;
using ElementPlacement;
using Alignment;

namespace PELBEZA.UI
{
    /// <summary>
    /// Find &amp; Replace for parameter values.
    ///
    /// Flow is deliberately two steps: Search first, look at the hits, tick /
    /// untick rows, type the replacement, then Replace once. The table shows
    /// every hit's before and after at the same time, and where a value is a
    /// TYPE parameter it says how many OTHER instances would also change.
    /// </summary>
    public partial class ParamFindReplaceWindow : Window
    {
        private readonly UIDocument _uiDoc;
        /// <summary>
        /// Null when the window is built without a UIDocument; the search, replace and scope
        /// handlers check it before touching the model.
        /// </summary>
        private readonly Autodesk.Revit.DB.Document _doc;

        /// <summary>
        /// Bound to HitsGrid. It is swapped for a new list rather than edited, so each swap resets
        /// ItemsSource to null and back to make the grid rebind.
        /// </summary>
        private List<ParamHitRow> _rows = new List<ParamHitRow>();
        /// <summary>
        /// Kept for the counts and skipped-match reasons shown after a search.
        /// </summary>
        private ParamSearchResult _lastSearch;
        /// <summary>
        /// Polled by the cancel callback handed to the search, and reset to false at the start of
        /// each search.
        /// </summary>
        private bool _cancelRequested;
        /// <summary>
        /// Stays false while the constructor sets up controls, so change handlers fired during
        /// setup do nothing.
        /// </summary>
        private bool _isInitialized;

        public ParamFindReplaceWindow(UIDocument uiDoc)
        {
            InitializeComponent();
            Icon = AppIcon.Source;

            _uiDoc = uiDoc;
            // Null-conditional, so a null uiDoc leaves _doc null instead of throwing.
            _doc = uiDoc?.Document;

            // The order of these three items must match the index mapping in Scope().
            ScopePicker.Items.Add("Current selection");
            ScopePicker.Items.Add("Active view");
            ScopePicker.Items.Add("Whole model");

            // The scope defaults to the selection when anything is selected, otherwise to the
            // whole model. If reading the selection throws, the count stays 0 and the whole model
            // is chosen.
            int selected = 0;
            try { if (_uiDoc != null) selected = _uiDoc.Selection.GetElementIds().Count; }
            catch { }
            ScopePicker.SelectedIndex = selected > 0 ? 0 : 2;

            HitsGrid.ItemsSource = _rows;
            // Setting SelectedIndex above already raised SelectionChanged while the flag was
            // false, so the scope info is filled in explicitly here instead.
            _isInitialized = true;
            UpdateScopeInfo();

            // If Revit died mid-search last time, say so instead of starting blind.
            ReportUnclosedCrash();
        }

        /// <summary>
        /// Reads the log that ParameterSearch keeps and clears it. Any exception, or an empty log,
        /// leaves the status untouched. Otherwise each logged line is joined with a dot separator
        /// into PlanText.
        /// </summary>
        private void ReportUnclosedCrash()
        {
            string where;
            try { where = ParameterSearch.ReadAndClearLog(); }
            catch { return; }
            if (string.IsNullOrEmpty(where)) return;

            StatusText.Text = "Revit did not come back from the last search here. "
                            + "It was reading this element when it stopped:";
            PlanText.Text = where.Replace(Environment.NewLine, "   ·   ");
        }

        /// <summary>
        /// Any index other than 0 or 1, including -1 when nothing is picked, maps to the whole
        /// model.
        /// </summary>
        private ReplaceScope Scope()
        {
            switch (ScopePicker.SelectedIndex)
            {
                case 0: return ReplaceScope.Selection;
                case 1: return ReplaceScope.ActiveView;
                default: return ReplaceScope.WholeModel;
            }
        }

        private void ScopePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            UpdateScopeInfo();
        }

        private void UpdateScopeInfo()
        {
            if (_doc == null) { StatusText.Text = "No document."; return; }
            try
            {
                // Collects the scope's elements only to count them. For the selection scope, a
                // count of 0 replaces the count text with a hint.
                int n = ParameterSearch.CollectScopeElements(_uiDoc, Scope()).Count;
                StatusText.Text = n + " element" + (n == 1 ? "" : "s") + " in scope.";
                if (Scope() == ReplaceScope.Selection && n == 0)
                    StatusText.Text = "Nothing is selected in Revit. Pick another scope, or select elements first.";
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        }

        /// <summary>
        /// Splits on commas, trims, and drops blank entries, so " Mark, ,Comments " gives ["Mark",
        /// "Comments"]. Returns null rather than an empty list when no name is left.
        /// </summary>
        private List<string> ParameterNameFilter()
        {
            string raw = ParamNamesBox.Text ?? "";
            var names = raw.Split(new[] { ',' })
                           .Select(s => s.Trim())
                           .Where(s => s.Length > 0)
                           .ToList();
            return names.Count > 0 ? names : null;
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) return;

            string find = (FindBox.Text) ?? "";
            if (find.Length == 0)
            {
                StatusText.Text = "Type the text to find first.";
                return;
            }

            // The scope is collected once and passed to the search, so an empty scope or a read
            // error stops here before anything is disabled.
            List<Element> whole;
            try { whole = ParameterSearch.CollectScopeElements(_uiDoc, Scope()); }
            catch (Exception ex)
            {
                StatusText.Text = "Could not read the scope: " + ex.Message;
                return;
            }
            if (whole.Count == 0)
            {
                StatusText.Text = "Nothing in scope to search.";
                return;
            }

            _cancelRequested = false;
            // Both buttons stay disabled for the whole search. Replace is re-enabled only by
            // RefreshPlan, and only when something would change.
            SearchButton.IsEnabled = false;
            ReplaceButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                _lastSearch = ParameterSearch.SearchParameters(
                    _doc, whole, find,
                    MatchCaseCheck.IsChecked == true,
                    WholeValueCheck.IsChecked == true,
                    IncludeTypesCheck.IsChecked == true,
                    ParameterNameFilter(),
                    () => _cancelRequested,
                    (done, total) =>
                    {
                        // The search runs on the UI thread. The empty Dispatcher.Invoke at Render
                        // priority lets pending rendering run, so the progress text repaints
                        // between steps.
                        StatusText.Text = "Searching " + done + " of " + total + "...";
                        Dispatcher.Invoke(new Action(() => { }), System.Windows.Threading.DispatcherPriority.Render);
                    });
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                SearchButton.IsEnabled = true;
                // Search reads the model, it never writes, so a crash here has nothing
                // to roll back.
                Notifier.ShowError("Find & Replace", "The search stopped partway. Nothing was changed — searching never writes.", ex, _doc);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
                SearchButton.IsEnabled = true;
            }

            // New values are computed from the current Replace text before the rows are bound, so
            // the grid shows before and after at once.
            _rows = _lastSearch.Hits;
            RecomputeNewValues();

            HitsGrid.ItemsSource = null;
            HitsGrid.ItemsSource = _rows;

            HitInfoText.Text = _rows.Count + " hit" + (_rows.Count == 1 ? "" : "s")
                               + " in " + _lastSearch.ElementsScanned + " element"
                               + (_lastSearch.ElementsScanned == 1 ? "" : "s")
                               + (_lastSearch.TypesScanned > 0 ? " and " + _lastSearch.TypesScanned + " type(s)" : "");
            // Lists at most four skipped reasons. For example, 6 skipped gives "6 match(es) found
            // but not writable: a; b; c; d and more."
            _skippedSummary = _lastSearch.Skipped.Count == 0 ? ""
                              : _lastSearch.Skipped.Count + " match(es) found but not writable: "
                              + string.Join("; ", _lastSearch.Skipped.Take(4).ToArray())
                              + (_lastSearch.Skipped.Count > 4 ? " and more." : "");

            StatusText.Text = _lastSearch.Cancelled
                ? "Search cancelled."
                : "Searched " + _lastSearch.ElementsScanned + " element(s), read "
                  + _lastSearch.ParametersRead + " parameter(s).";
            RefreshPlan();
        }

        private string _skippedSummary = "";

        /// <summary>
        /// A new find text makes the existing hits meaningless, so they are dropped rather than
        /// recomputed.
        /// </summary>
        private void FindBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            InvalidateHits("Search again for the new text.");
        }

        /// <summary>
        /// Does nothing when there are no hits, so PlanText keeps its earlier message in that case.
        /// </summary>
        private void InvalidateHits(string reason)
        {
            if (_rows.Count > 0)
            {
                _rows = new List<ParamHitRow>();
                HitsGrid.ItemsSource = null;
                HitsGrid.ItemsSource = _rows;
                HitInfoText.Text = "";
                _skippedSummary = "";
                ReplaceButton.IsEnabled = false;
                PlanText.Text = reason;
            }
        }

        private void MatchOption_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            InvalidateHits("Search again with the new options.");
        }

        private void ParamNamesBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            InvalidateHits("Search again with the new parameter list.");
        }

        /// <summary>
        /// The replacement text is the only input that keeps the hits. Each row's NewValue is
        /// recomputed, and the grid and plan are refreshed.
        /// </summary>
        private void ReplaceBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            RecomputeNewValues();
            HitsGrid.Items.Refresh();
            RefreshPlan();
        }

        /// <summary>
        /// Uses the current find text and option checkboxes. Any change to them clears the hits
        /// first, so these always match the settings the hits were found with.
        /// </summary>
        private void RecomputeNewValues()
        {
            string find = FindBox.Text ?? "";
            string repl = ReplaceBox.Text ?? "";
            bool matchCase = MatchCaseCheck.IsChecked == true;
            bool whole = WholeValueCheck.IsChecked == true;

            foreach (var row in _rows)
                row.NewValue = ParameterSearch.ReplaceText(row.CurrentValue, find, repl, matchCase, whole);
        }

        /// <summary>
        /// The empty-list check runs after the counts, which are then simply 0.
        /// </summary>
        private void RefreshPlan()
        {
            var included = _rows.Where(r => r.Include).ToList();
            int changing = included.Count(r => r.NewValue != r.CurrentValue);

            if (_rows.Count == 0)
            {
                PlanText.Text = "Type what to find, then press Search.";
                ReplaceButton.IsEnabled = false;
                return;
            }
            if (changing == 0)
            {
                PlanText.Text = "Nothing would change. Type the replacement text, or tick some rows."
                              + (string.IsNullOrEmpty(_skippedSummary) ? "" : Environment.NewLine + _skippedSummary);
                ReplaceButton.IsEnabled = false;
                return;
            }

            // Count instances that would change indirectly via type edits.
            var typeEdits = included.Where(r => r.Owner == ParamOwner.Type && r.NewValue != r.CurrentValue).ToList();
            // Each type edit counts its affected instances minus the hit's own. For example,
            // AffectedInstances 5 adds 4, while 1 or 0 adds nothing.
            int indirectInstances = typeEdits.Sum(r => Math.Max(0, r.AffectedInstances - 1));

            string msg = changing + " value" + (changing == 1 ? "" : "s") + " will change.";
            if (typeEdits.Count > 0)
                msg += "  " + typeEdits.Count + " of those " + (typeEdits.Count == 1 ? "is a TYPE parameter" : "are TYPE parameters")
                     + " — also changes what " + indirectInstances + " other instance(s) show.";

            if (!string.IsNullOrEmpty(_skippedSummary))
                msg += Environment.NewLine + _skippedSummary;

            PlanText.Text = msg;
            ReplaceButton.IsEnabled = true;
        }

        private void SelectAllCheck_Click(object sender, RoutedEventArgs e)
        {
            SetAll(SelectAllCheck.IsChecked == true);
        }

        private void SetAll(bool on)
        {
            // Ticks or unticks every row, including rows whose value would not change.
            // Items.Refresh is needed because the grid is rebuilt from the rows rather than
            // notified of changes.
            foreach (var row in _rows) row.Include = on;
            HitsGrid.Items.Refresh();
            RefreshPlan();
        }

        private void UncheckTypesButton_Click(object sender, RoutedEventArgs e)
        {
            // Unticks only type-owned rows; instance rows keep their current ticks.
            foreach (var row in _rows.Where(x => x.Owner == ParamOwner.Type))
                row.Include = false;
            HitsGrid.Items.Refresh();
            RefreshPlan();
            StatusText.Text = "Type parameters unticked — only per-element values will change.";
        }

        /// <summary>
        /// Kept between clicks and passed by ref, so GridCheckBoxes.Toggle can read and update it
        /// on each click. The plan is refreshed only when Toggle reports that it handled the click.
        /// </summary>
        private ParamHitRow _tickAnchor;
        private void HitsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (GridCheckBoxes.Toggle<ParamHitRow>(HitsGrid, e,
                    r => r.Include,
                    (r, v) => r.Include = v,
                    ref _tickAnchor))
            {
                RefreshPlan();
            }
        }

        private void ShowButton_Click(object sender, RoutedEventArgs e)
        {
            var row = HitsGrid.SelectedItem as ParamHitRow;
            if (row == null) { StatusText.Text = "Select a row first."; return; }

            try
            {
                // ShowIdText is parsed as a long. A parse or selection error ends up in the status
                // text.
                var id = ElementSelection.ToElementId(long.Parse(row.ShowIdText));
                StatusText.Text = ElementSelection.SelectElements(_uiDoc,
                    new System.Collections.Generic.List<ElementId> { id }).Message;
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        }

        private void ReplaceButton_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) return;

            // Uses the same filter as RefreshPlan, ticked and changing, so the confirmation count
            // matches the plan text.
            var chosen = _rows.Where(r => r.Include && r.NewValue != r.CurrentValue).ToList();
            if (chosen.Count == 0)
            {
                StatusText.Text = "Nothing ticked that would change.";
                return;
            }

            int typeEdits = chosen.Where(r => r.Owner == ParamOwner.Type).Count();
            // Same indirect-instance formula as RefreshPlan: AffectedInstances minus one per type
            // row, never below zero.
            int indirect = typeEdits == 0 ? 0
                : chosen.Where(r => r.Owner == ParamOwner.Type).Sum(r => Math.Max(0, r.AffectedInstances - 1));

            string warn = "Change " + chosen.Count + " parameter value(s)?"
                        + Environment.NewLine + Environment.NewLine
                        + "Schedules, tags and filters read these values, so anything keyed to them will change too."
                        + Environment.NewLine + Environment.NewLine
                        + "The whole run is one undo step — press Ctrl+Z in Revit to take it back.";
            if (typeEdits > 0)
                warn += Environment.NewLine + Environment.NewLine
                      + typeEdits + " of these are TYPE parameters. Changing them also changes what "
                      + indirect + " other instance(s) elsewhere in the model show.";

            // Any result other than OK, including closing the box, cancels before anything is
            // written.
            if (MessageBox.Show(warn, "PELBEZA — Find & Replace",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;

            ReplaceButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;

            ParamReplaceResult result;
            try
            {
                // Writes only the chosen rows. The progress callback repaints the status text the
                // same way the search does.
                result = ParameterSearch.ApplyReplacements(
                    _doc,
                    chosen,
                    (done, total) =>
                    {
                        StatusText.Text = "Writing " + done + " of " + total + "...";
                        Dispatcher.Invoke(new Action(() => { }), System.Windows.Threading.DispatcherPriority.Render);
                    });
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                ReplaceButton.IsEnabled = true;
                Notifier.ShowError("Find & Replace", "The replace was rolled back. Nothing in the model was changed.", ex, _doc);
                return;
            }
            finally
            {
                // Replace stays disabled after a successful run, because the hit list is discarded
                // below.
                Mouse.OverrideCursor = null;
            }

            // Refresh the table so it shows what actually happened.
            HitsGrid.Items.Refresh();
            StatusText.Text = result.Summary();
            string report = result.Summary();
            // At most ten failures and ten Revit warnings are listed in the report; the summary
            // line comes first.
            if (result.Failures.Count > 0)
                report += Environment.NewLine + Environment.NewLine + "Problems:"
                        + Environment.NewLine + string.Join(Environment.NewLine, result.Failures.Take(10).ToArray());
            if (result.Warnings.Count > 0)
                report += Environment.NewLine + Environment.NewLine + "Revit warnings:"
                        + Environment.NewLine + string.Join(Environment.NewLine, result.Warnings.Take(10).ToArray());
            MessageBox.Show(report, "PELBEZA — Find & Replace", MessageBoxButton.OK,
                result.Failed > 0 || result.RolledBack ? MessageBoxImage.Warning : MessageBoxImage.Information);

            // Throw away the stale hit list — the parameters have moved on.
            _rows = new List<ParamHitRow>();
            HitsGrid.ItemsSource = null;
            HitsGrid.ItemsSource = _rows;
            HitInfoText.Text = "";
            _skippedSummary = "";
            PlanText.Text = "Done. Search again to see the current values.";
            ReplaceButton.IsEnabled = false;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
