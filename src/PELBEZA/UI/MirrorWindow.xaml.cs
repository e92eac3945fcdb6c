/*
 * Previews a mirror of Revit model elements across a plane the caller has already picked, then
 * applies it through the planner aliased as R or hands over to Revit's own Mirror Project. The
 * constructor fills the scope list and calls RebuildPlan. RebuildPlan gathers ids (a whole-model
 * sweep or the caller's seed ids), asks the planner for a MirrorPlan, and refreshes the grid and
 * the summary. Checkbox handlers either redraw the summary text or, when grids change under
 * whole-model scope, rebuild the plan. The Apply handler confirms with the user, runs the mirror
 * with a progress callback and builds a long report from the result. It then sets RefusedIdTexts
 * and closes unless the result rolled back; the caller reads PickAxisAgainRequested,
 * PostMirrorProjectRequested and RefusedIdTexts after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Alignment;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using R = ElementPlacement.MirrorPlanner;

namespace PELBEZA.UI
{
    /// <summary>
    /// Previews a mirror of model elements over an axis the caller picked, and applies it.
    /// </summary>
    public partial class MirrorWindow : Window
    {
        /// <summary>
        /// When null, RebuildPlan only shows "No document." and the Apply handler returns before
        /// mirroring.
        /// </summary>
        readonly Autodesk.Revit.DB.Document _doc;
        /// <summary>
        /// A private copy of the caller's ids, never null; it is the id list for the "Just my
        /// selection" scope.
        /// </summary>
        readonly List<ElementId> _seedIds;
        /// <summary>
        /// Replaced on every RebuildPlan, and by an empty plan when the selection scope has nothing
        /// selected, so a stale plan is not summarised or applied.
        /// </summary>
        MirrorPlan _plan;
        /// <summary>
        /// A null axis keeps Apply disabled and shows "No axis picked." in the status line.
        /// </summary>
        Plane _axis;
        /// <summary>
        /// Set only by a whole-model sweep and nulled for selection scope, so skipped-category
        /// notes appear in the summary and report only for whole-model runs.
        /// </summary>
        MirrorSweepStats _sweep;
        /// <summary>
        /// Event handlers return early until this is set at the end of the constructor, because
        /// setting SelectedIndex there raises SelectionChanged before the window is ready.
        /// </summary>
        bool _isInitialized;

        /// <summary>
        /// Ids to select on return: copies at an open joint, copies left alone or stacked, and the
        /// ORIGINALS that have nothing at their mirrored position; every new copy when none of those
        /// exist. It is a selection and nothing else.
        /// </summary>
        public List<string> RefusedIdTexts { get; private set; }

        /// <summary>
        /// "Pick a new axis" was pressed and this window closed; the caller reads the flag after
        /// <c>ShowDialog()</c> returns.
        /// </summary>
        public bool PickAxisAgainRequested { get; private set; }

        /// <summary>
        /// <paramref name="axis"/> is the plane to flip everything over, already picked by the caller —
        /// this window previews and explains, it does not do the picking.
        /// </summary>
        public MirrorWindow(Autodesk.Revit.DB.Document doc, IList<ElementId> seedIds, Plane axis)
        {
            // The XAML controls must exist before ScopePicker is filled and the plan is built
            // below.
            InitializeComponent();
            Icon = AppIcon.Source;
            _doc = doc;
            // Copied so later changes to the caller's list cannot change what this window mirrors.
            _seedIds = seedIds != null ? seedIds.ToList() : new List<ElementId>();
            _axis = axis;
            // The order of the three items matters: WholeModel tests index 0 and
            // NativeMirrorProject tests index 2, so index 1 is the selection scope.
            ScopePicker.Items.Add("Everything in the model");
            ScopePicker.Items.Add(_seedIds.Count > 0
                ? "Just my selection (" + _seedIds.Count + ")"
                : "Just my selection (nothing selected)");
            ScopePicker.Items.Add("Whole project — Revit's own Mirror Project");
            // This raises SelectionChanged while _isInitialized is still false, so the handler
            // ignores it and the plan is built explicitly on the next lines.
            ScopePicker.SelectedIndex = 0;
            _isInitialized = true;
            RebuildPlan();
        }

        /// <summary>
        /// Whole-model mirrors everything in the model, not just the pick.
        /// </summary>
        bool WholeModel => ScopePicker.SelectedIndex == 0;

        /// <summary>
        /// The user chose to hand over to Revit's own Mirror Project; the caller runs it.
        /// </summary>
        public bool PostMirrorProjectRequested { get; private set; }

        /// <summary>
        /// Index 2 hands the whole job to Revit, so no plan, preview or axis from this window is
        /// used.
        /// </summary>
        bool NativeMirrorProject => ScopePicker.SelectedIndex == 2;

        /// <summary>
        /// Switches between the three scopes; only the native scope and the empty-selection case
        /// skip RebuildPlan.
        /// </summary>
        void ScopePicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            if (NativeMirrorProject)
            {
                // The native command has nothing to preview, and Apply is enabled whatever the
                // plan or axis, because Revit asks for its own axis.
                ItemsGrid.ItemsSource = null;
                SummaryText.Text = "Revit will flip the whole project around an axis you pick.";
                SubSummaryText.Text =
                    "Model, every view and annotation — not just model content. Revit runs this itself " +
                    "and asks for the axis, so there is nothing here to preview and no PELBEZA undo: use " +
                    "Ctrl+Z in Revit. Pressing Mirror Project closes this window and hands over.";
                ApplyButton.Content = "Mirror Project";
                ApplyButton.IsEnabled = true;
                StatusText.Text = "";
                return;
            }
            // Restores the label after leaving the native scope, which renames the button.
            ApplyButton.Content = "Mirror";
            // Selection scope with no seed ids cannot build a plan, so the window is cleared and
            // Apply is disabled instead.
            if (!WholeModel && _seedIds.Count == 0)
            {
                StatusText.Text = "Nothing is selected in Revit — pick elements first, or mirror the whole model.";
                _plan = new MirrorPlan();
                ItemsGrid.ItemsSource = null;
                SummaryText.Text = "Nothing selected.";
                SubSummaryText.Text = "";
                ApplyButton.IsEnabled = false;
                return;
            }
            RebuildPlan();
        }

        /// <summary>
        /// Gathers the candidate ids for the current scope, builds the plan, then refreshes the
        /// grid, the summary, the Apply button and the status text.
        /// </summary>
        void RebuildPlan()
        {
            if (_doc == null)
            {
                SummaryText.Text = "No document.";
                return;
            }
            // Collecting and planning can take a while on a large model, so the wait cursor covers
            // the whole try block.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                List<ElementId> ids;
                if (WholeModel)
                {
                    // Whole-model scope lets the planner sweep the document, with grids only when
                    // the box is ticked, and keeps the sweep counts for the notes.
                    ids = R.CollectCandidateIds(_doc, IncludeGrids, out MirrorSweepStats sweep);
                    _sweep = sweep;
                }
                else
                {
                    ids = _seedIds;
                    _sweep = null;
                }
                // WholeModel is passed on so the planner knows whether the ids came from a full
                // sweep or from the user's pick.
                _plan = R.BuildMirrorPlan(_doc, ids, WholeModel);
            }
            catch (Exception ex)
            {
                // The cursor is cleared before the error dialog so it is not shown under a wait
                // cursor; on this path the previous plan and grid stay as they were.
                Mouse.OverrideCursor = null;
                Notifier.ShowError("Mirror", "Could not read what to mirror.", ex, _doc);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            // Descending order on a bool puts true first, so excluded rows come first, then rows
            // whose host is outside the set, then rows pulled in by connection.
            ItemsGrid.ItemsSource = _plan.Items
                .OrderByDescending(i => i.IsExcluded)
                .ThenByDescending(i => i.HostOutsideSet)
                .ThenByDescending(i => i.WasPulledIn)
                .ToList();
            BuildSummary();
            // Apply needs at least one element to mirror and an axis.
            ApplyButton.IsEnabled = _plan.ToMirror > 0 && _axis != null;
            StatusText.Text = _axis == null ? "No axis picked." : "";
        }

        /// <summary>
        /// Rewrites only the two summary texts from the current plan and checkboxes, so toggles
        /// that do not change the plan can call it alone. For example, ToMirror 1 with KeepOriginal
        /// ticked in selection scope and PulledIn 0 gives "1 element will be copied and mirrored."
        /// </summary>
        void BuildSummary()
        {
            SummaryText.Text =
                _plan.ToMirror + (_plan.ToMirror == 1 ? " element" : " elements")
                + (KeepOriginal ? " will be copied and mirrored" : " will be flipped in place")
                + (WholeModel ? " — everything in the model"
                   : _plan.PulledIn > 0
                       ? ", " + _plan.PulledIn + " of them pulled in because they are connected to your selection"
                       : "")
                + ".";

            // Each note is added only when its count is non-zero, so an uneventful plan leaves the
            // sub-summary empty.
            var notes = new List<string>();
            if (_plan.ExcludedLocked > 0) notes.Add(_plan.ExcludedLocked + " excluded — locked in Revit");
            if (_plan.ExcludedCannotMirror > 0) notes.Add(_plan.ExcludedCannotMirror + " excluded — Revit cannot mirror them");
            if (_plan.ExcludedViewSpecific > 0) notes.Add(_plan.ExcludedViewSpecific + " excluded — drawn in one view only");
            if (_plan.ExcludedLinkedFile > 0) notes.Add(_plan.ExcludedLinkedFile + " excluded — linked files");
            if (_plan.ExcludedGenerated > 0) notes.Add(_plan.ExcludedGenerated + " excluded — centrelines their parents draw");
            // The wording follows Rehost, which counts only when "keep the originals" is also
            // ticked.
            if (_plan.HostedOnLink > 0)
                notes.Add(_plan.HostedOnLink + (Rehost
                    ? " hosted on a link — those get rebuilt on new reference planes"
                    : " hosted on a link — the copies will have no face to sit on"));
            // HostWarnings is treated as including the link-hosted ones, so the difference counts
            // hosts inside this model; for example, HostWarnings 5 and HostedOnLink 2 give 3.
            if (_plan.HostWarnings - _plan.HostedOnLink > 0)
                notes.Add((_plan.HostWarnings - _plan.HostedOnLink) + " hosted on something in this model that is not being mirrored — check those");
            if (_plan.HitExpansionCap) notes.Add("the connected network is very large and this is a slice of it, not the whole thing");
            // The grid note applies only to whole-model scope, because that is the only scope
            // where the sweep is told to include grids.
            if (WholeModel && IncludeGrids)
                notes.Add(KeepOriginal
                    ? "grids included — this duplicates the grid system"
                    : "grids included — the grid system itself moves");
            // Notes share one line, joined with a middle-dot separator.
            string notesStr = notes.Count == 0 ? "" : string.Join("  ·  ", notes);
            if (_sweep != null)
            {
                // The sweep line is added on its own line only when the sweep reports something
                // skipped.
                string skipped = _sweep.SkippedLine();
                if (skipped.Length > 0)
                    notesStr = (notesStr.Length > 0 ? notesStr + Environment.NewLine : "")
                        + _sweep.Scanned + " model elements found  ·  " + skipped;
            }
            SubSummaryText.Text = notesStr;
        }

        /// <summary>
        /// IsChecked is a nullable bool, so an indeterminate box reads as false.
        /// </summary>
        bool KeepOriginal => KeepOriginalCheck.IsChecked == true;

        /// <summary>
        /// Keeping or flipping the originals changes only the wording, not the plan, so the summary
        /// alone is redrawn.
        /// </summary>
        void KeepOriginalCheck_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            BuildSummary();
        }

        /// <summary>
        /// Read by RebuildPlan and BuildSummary; it affects which ids are gathered only in
        /// whole-model scope.
        /// </summary>
        bool IncludeGrids => IncludeGridsCheck.IsChecked == true;

        /// <summary>
        /// Only applies with "keep the originals".
        /// </summary>
        bool Rehost => RehostCheck.IsChecked == true && KeepOriginal;

        /// <summary>
        /// Rehost affects only the link-hosted wording here; it is passed to ApplyMirror when the
        /// mirror runs.
        /// </summary>
        void RehostCheck_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            BuildSummary();
        }

        /// <summary>
        /// Under whole-model scope the plan is rebuilt; in other scopes the plan is left as it is
        /// and only the summary is redrawn.
        /// </summary>
        void IncludeGridsCheck_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            if (WholeModel)
            {
                // The grid set is part of the whole-model plan, so toggling it re-gathers.
                RebuildPlan();
                return;
            }
            BuildSummary();
        }

        /// <summary>
        /// The flag is set before Close so the caller sees it once ShowDialog returns.
        /// </summary>
        void PickAxisAgainButton_Click(object sender, RoutedEventArgs e)
        {
            PickAxisAgainRequested = true;
            Close();
        }

        /// <summary>
        /// Runs the chosen action: the native branch only confirms and hands over, while the normal
        /// branch confirms, mirrors, selects and reports.
        /// </summary>
        void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // The native command is confirmed with a warning, then flagged for the caller and the
            // window closes; nothing is mirrored from here.
            if (NativeMirrorProject)
            {
                var confirmNative = MessageBox.Show(
                    "Hand over to Revit's Mirror Project?" + Environment.NewLine + Environment.NewLine +
                    "It flips the WHOLE project — model, every view, and annotation — and " +
                    "Revit will ask you for the axis." + Environment.NewLine + Environment.NewLine +
                    "This is Revit's own command, so PELBEZA cannot preview it, check it, or " +
                    "undo it for you. Ctrl+Z in Revit is the way back.",
                    "PELBEZA — Mirror", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (confirmNative != MessageBoxResult.OK) return;
                PostMirrorProjectRequested = true;
                Close();
                return;
            }
            // Guards against clicks that arrive without a document, an axis or anything to mirror.
            if (_doc == null || _axis == null || _plan.ToMirror == 0) return;

            var confirmText =
                "Mirror " + _plan.ToMirror + " element(s)?" + Environment.NewLine + Environment.NewLine
                + (KeepOriginal
                    ? "This creates a new, mirrored copy. " + "Nothing in your current selection is moved or changed."
                    : "This FLIPS THE ELEMENTS THEMSELVES to the other side of the axis. " +
                      "No copy is made — what is there now moves.")
                + Environment.NewLine + "One Ctrl+Z takes the whole thing back.";
            // The link-hosted paragraph wording follows Rehost: rebuilt on reference planes, or
            // copied with nothing to sit on.
            if (_plan.HostedOnLink > 0)
                confirmText = confirmText + Environment.NewLine + Environment.NewLine
                    + (Rehost
                        ? _plan.HostedOnLink + " element(s) are hosted on a linked model. The link does not move, "
                          + "so those are REBUILT on new reference planes instead of mirrored — the planes are named "
                          + "“PELBEZA Mirror n” and one is shared by everything on the same face."
                        : _plan.HostedOnLink + " element(s) are hosted on a linked model. The link does not move, "
                          + "so their copies will land in the right place with nothing under them. "
                          + "Tick “Re-host link-hosted” to stand them on reference planes instead.");
            // The same subtraction as the summary, counting hosts inside this model that are not
            // being mirrored.
            if (_plan.HostWarnings - _plan.HostedOnLink > 0)
                confirmText = confirmText + Environment.NewLine + Environment.NewLine
                    + (_plan.HostWarnings - _plan.HostedOnLink)
                    + " element(s) are hosted on something in this model that is not being mirrored — "
                    + "they will still be mirrored, but check them afterward.";

            // Any host warning, link-hosted or not, raises the icon from Question to Warning.
            var confirm = MessageBox.Show(
                confirmText,
                "PELBEZA — Mirror",
                MessageBoxButton.OKCancel,
                _plan.HostWarnings > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;

            // Disabled during the run so a second click cannot start another mirror.
            ApplyButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            MirrorApplyResult result;
            try
            {
                // The callback writes the message and then runs an empty action at Render
                // priority, a common WPF idiom that lets the status text repaint while the long
                // call holds the UI thread.
                result = R.ApplyMirror(_doc, _plan, _axis, KeepOriginal, Rehost,
                    msg =>
                    {
                        StatusText.Text = msg;
                        Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    });
            }
            catch (Exception ex)
            {
                // On failure Apply is re-enabled so the user can try again, and the error goes
                // through Notifier.
                Mouse.OverrideCursor = null;
                ApplyButton.IsEnabled = true;
                Notifier.ShowError("Mirror", "The mirror did not complete.", ex, _doc);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // One selection: every flagged id together, or every new copy when nothing is flagged.
            var selectIds = new List<string>();
            // Distinct below keeps the first occurrence, so ids flagged in several lists are
            // selected once.
            selectIds.AddRange(result.RefusedIdTexts);
            selectIds.AddRange(result.UnjoinedIdTexts);
            selectIds.AddRange(result.LeftAloneIdTexts);
            selectIds.AddRange(result.StackedIdTexts);
            selectIds.AddRange(result.GapOriginalIdTexts);
            selectIds.AddRange(result.RunEndOriginalIdTexts);
            // Recorded before the new copies are added, because both the selection fallback and
            // the closing sentence depend on whether anything was flagged.
            bool anyFlagged = selectIds.Count > 0;
            if (!anyFlagged) selectIds.AddRange(result.NewIdTexts);
            // Left null when there is nothing to select at all.
            RefusedIdTexts = selectIds.Count > 0
                ? selectIds.Distinct().ToList()
                : null;

            // The report starts with the result's own summary, and each section below is appended
            // only when its counts are non-zero.
            var report = result.Summary();
            // Lost originals list their descriptions and at most 20 ids, with "and more" when
            // there are over 20.
            if (result.OriginalsLost > 0)
            {
                report = report + Environment.NewLine + Environment.NewLine
                    + "*** " + result.OriginalsLost + " of your ORIGINAL element(s) are no longer in the model. "
                    + "Revit destroyed them during the mirror — press Ctrl+Z to get them back:";
                foreach (var one in result.OriginalsLostLines)
                    report = report + Environment.NewLine + "      · " + one;
                report = report + Environment.NewLine + "   ids: "
                    + string.Join(", ", result.OriginalsLostIdTexts.Take(20))
                    + (result.OriginalsLostIdTexts.Count > 20 ? " and more" : "");
            }
            // The joint line compares joints recorded in the original with those the copy kept or
            // that were re-joined.
            if (result.JointsRecorded > 0)
            {
                report = report + Environment.NewLine + Environment.NewLine +
                    "Joints: " + result.JointsRecorded + " in the original  ·  " +
                    result.JointsIntact + " the copy kept by itself  ·  " +
                    result.JointsRemade + " re-joined" +
                    (result.JointsNudged > 0
                        ? " (" + result.JointsNudged + " needed a port pulled up to 5 mm)"
                        : "") +
                    (result.JointsUnmade > 0 ? "  ·  " + result.JointsUnmade + " still open" : "  ·  none left open");
                if (result.JointsRecorded > 0)
                {
                    // For example, 10 recorded, 6 intact and 3 re-made give 90.0% connected; N1
                    // formats to one decimal.
                    double pct = 100.0 * (result.JointsIntact + result.JointsRemade) / result.JointsRecorded;
                    report += "  —  " + pct.ToString("N1") + "% connected";
                }
                if (result.RepairRounds > 1)
                    report = report + Environment.NewLine + "  ("
                        + result.RepairRounds + " restore-and-rejoin rounds; it stops when a round gains nothing)";
                // Open joints are split into refused by Revit and never attempted, and only the
                // non-zero causes of the latter are listed, followed by any per-port reasons and
                // examples.
                if (result.JointsUnmade > 0)
                {
                    report = report + Environment.NewLine + "  of those open: " + result.JointsRefused
                        + " Revit refused the join, " + result.JointsUnresolvable
                        + " were never attempted. Of the ones never attempted:";
                    var causes = new List<string>();
                    if (result.OpenNoCopy > 0) causes.Add(result.OpenNoCopy + " the other half of the joint was never copied");
                    if (result.OpenNoPort > 0) causes.Add(result.OpenNoPort + " no matching port where one was expected");
                    if (result.OpenPortOccupied > 0) causes.Add(result.OpenPortOccupied + " the port is already joined to something else");
                    if (result.OpenNotOpposed > 0) causes.Add(result.OpenNotOpposed + " the two ports do not face each other");
                    if (result.OpenPortTaken > 0) causes.Add(result.OpenPortTaken + " another joint claimed the port first");
                    if (result.OpenAmbiguous > 0) causes.Add(result.OpenAmbiguous + " the port could not be told from its neighbour");
                    if (result.OpenNothingRecorded > 0) causes.Add(result.OpenNothingRecorded + " nothing usable was recorded for the joint");
                    foreach (var one in causes) report = report + Environment.NewLine + "     · " + one;
                    foreach (var row in result.OpenPortReasons) report = report + Environment.NewLine + "     – " + row;
                    foreach (var row in result.OpenPortExamples) report = report + Environment.NewLine + "       e.g. " + row;
                }
                // Reports runs the planner had to split because Revit refused them whole.
                if (result.SalvagedComponents > 0)
                    report = report + Environment.NewLine + "  " + result.SalvagedComponents
                        + " connected run(s) totalling " + result.SalvagedElements
                        + " elements had to be split internally because Revit refused them whole "
                        + "— that split is what severs a joint in the first place.";
            }
            // Shown when any copy needed its position corrected or could not be corrected.
            if (result.GeometryCorrected > 0 || result.GeometryStillWrong > 0)
            {
                report = report + Environment.NewLine + "Coordinates: " + result.GeometryCorrected
                    + " copy/copies were off their exact mirrored position and were put back";
                if (result.GeometryStillWrong > 0) report += ", " + result.GeometryStillWrong + " could not be corrected";
                report += ".";
            }
            // Fixtures over the 300 mm limit were left alone, and their ids are in the selection
            // built above.
            if (result.FixturesLeftAlone > 0)
                report = report + Environment.NewLine + result.FixturesLeftAlone
                    + " fixture(s)/fitting(s) were more than 300 mm from where their mirror belongs and "
                    + "were LEFT ALONE rather than moved (worst " + result.FixturesLeftAloneWorstMm.ToString("N0")
                    + " mm) — that distance means they were paired to a neighbour, not nudged. "
                    + "Selected on OK.";
            // Rebuilt link-hosted items that landed wrong were removed and mirrored the ordinary
            // way.
            if (result.RehostMisplaced > 0)
                report = report + Environment.NewLine + result.RehostMisplaced
                    + " link-hosted item(s) were rebuilt on a reference plane, did NOT land where they belong "
                    + "(worst " + result.RehostWorstMm.ToString("N0") + " mm), and were removed again and "
                    + "mirrored the ordinary way instead.";
            // Stacked copies mention how many were already stacked in the original model.
            if (result.StackedOnAnotherCopy > 0)
                report = report + Environment.NewLine + result.StackedOnAnotherCopy
                    + " copy/copies are standing on TOP of another copy of the same type — this is what Revit's "
                    + "“identical instances in the same place” warning is counting"
                    + (result.StackedAlreadyInOriginal > 0
                        ? ", and " + result.StackedAlreadyInOriginal + " of those were ALREADY stacked in your "
                          + "model before the mirror — the copy is faithful"
                        : "")
                    + ". Selected on OK.";
            // Copies landing on an original are reported as expected for elements on the axis.
            if (result.StackedOnOriginal > 0)
                report = report + Environment.NewLine + result.StackedOnOriginal
                    + " copy/copies landed on an original, which is expected where something sits on the "
                    + "mirror axis and maps onto itself.";
            // Pairing counts appear when any pair was matched or unmatched, and the ambiguous
            // count only when it is non-zero.
            if (result.PairsExact + result.PairsLoose + result.PairsUnmatched > 0)
                report = report + Environment.NewLine + "Pairing: " + result.PairsExact + " exact  ·  "
                    + result.PairsLoose + " by proximity  ·  " + result.PairsUnmatched + " unmatched"
                    + (result.PairsAmbiguous > 0 ? "  ·  " + result.PairsAmbiguous + " ambiguous" : "");

            // The census heading changes depending on whether any original has no copy.
            if (result.CensusLines.Count > 0)
            {
                report = report + Environment.NewLine + Environment.NewLine
                    + (result.CensusMissing > 0
                        ? "What is standing, by category (" + result.CensusMissing + " original(s) have no copy in the model):"
                        : "What is standing, by category — every original has a copy:");
                foreach (var line in result.CensusLines)
                    report = report + Environment.NewLine + "   " + line;
            }
            // Position gaps are reported separately from counts because a category count can match
            // while copies stand in the wrong places.
            if (result.GapsNothingThere > 0 || result.GapsDisplaced > 0)
            {
                report = report + Environment.NewLine + Environment.NewLine
                    + "Checked every original's mirrored POSITION (a count can match while the wrong ones are present):";
                if (result.GapsNothingThere > 0)
                    report = report + Environment.NewLine + "   " + result.GapsNothingThere
                        + " have NOTHING standing where their mirror belongs.";
                if (result.GapsDisplaced > 0)
                    report = report + Environment.NewLine + "   " + result.GapsDisplaced
                        + " have a copy, but nowhere near the right place (worst " + result.GapsWorstMm.ToString("N0")
                        + " mm out) — looks identical to missing in the model.";
                foreach (var line in result.GapLines)
                    report = report + Environment.NewLine + "     · " + line;
                report = report + Environment.NewLine + "   The ORIGINALS of these are selected on OK, so you can see which ones did not make it.";
            }
            else if (result.JointsRecorded > 0 && result.RunEndsMissing == 0)
                report = report + Environment.NewLine + Environment.NewLine
                    + "Every original has something standing at its mirrored position.";
            // Run ends are reported on their own, since a shortened run leaves a hole while its
            // middle stays in place.
            if (result.RunEndsMissing > 0)
            {
                report = report + Environment.NewLine + Environment.NewLine + result.RunEndsMissing
                    + " run END(s) have nothing at their mirrored position (worst "
                    + result.RunEndsWorstMm.ToString("N0") + " mm out). A run that came back SHORT leaves a visible "
                    + "hole while its middle is still where it belongs — this is that:";
                foreach (var line in result.RunEndLines)
                    report = report + Environment.NewLine + "   · " + line;
                report = report + Environment.NewLine + "   Their ORIGINALS are selected on OK.";
            }
            // Gives the detail of the coordinate pass: joints cut to free runs, and runs too short
            // to rebuild once corrected.
            if (result.GeometryFreed > 0 || result.GeometryTooShort > 0)
                report = report + Environment.NewLine + "Coordinate pass detail: " + result.GeometryFreed
                    + " run(s) needed " + result.GeometryJointsCut + " joint(s) cut before they would stay where they were put"
                    + (result.GeometryTooShort > 0
                        ? ", " + result.GeometryTooShort + " too short to exist once corrected (Revit will not build them)"
                        : "") + ".";
            // Only whole-model runs carry sweep counts, so the "never entered" list appears only
            // for them.
            if (_sweep != null)
            {
                var skippedNow = _sweep.SkippedLines();
                if (skippedNow.Count > 0)
                {
                    report = report + Environment.NewLine + Environment.NewLine + "Never entered the mirror:";
                    foreach (var s in skippedNow) report = report + Environment.NewLine + "   " + s;
                    report = report + Environment.NewLine + "   If something you expected is in THIS list, say which category and it can be included.";
                }
            }
            // Lists copies moved back onto their original's workset.
            if (result.WorksetsRestored > 0)
            {
                report = report + Environment.NewLine + Environment.NewLine
                    + result.WorksetsRestored + " copy/copies were moved onto their original's workset. Revit "
                    + "puts every mirrored copy on the ACTIVE workset, which is why they can be in the model and "
                    + "invisible in a view scoped to another one:";
                foreach (var line in result.WorksetLines)
                    report = report + Environment.NewLine + "   " + line;
            }
            if (result.SystemsNamed > 0)
                report = report + Environment.NewLine + result.SystemsNamed
                    + " copied system(s) named to match the originals.";
            // The closing sentence depends on UnjoinedIdTexts and on whether any id was flagged.
            if (result.UnjoinedIdTexts.Count > 0)
                report = report + Environment.NewLine + Environment.NewLine
                    + "Press OK and the copies standing at an open joint are SELECTED in the model.";
            else if (anyFlagged)
                report = report + Environment.NewLine + Environment.NewLine
                    + "Press OK and the elements flagged above are SELECTED in the model.";
            else
                report = report + Environment.NewLine + Environment.NewLine
                    + "Nothing measured as wrong. Press OK and ALL " + result.NewIdTexts.Count
                    + " copies are selected — then Modify ▸ View ▸ Isolate Element to see the mirrored result on its own. "
                    + "If a run looks broken there, that is the copies; if it looks whole, the gap is on the original side "
                    + "or something in the view is hiding it.";
            // Failures and Revit warnings are each capped at the first 10 lines.
            if (result.Failures.Count > 0)
                report = report + Environment.NewLine + Environment.NewLine + "Problems:"
                    + Environment.NewLine + string.Join(Environment.NewLine, result.Failures.Take(10));
            if (result.Warnings.Count > 0)
                report = report + Environment.NewLine + Environment.NewLine + "Revit warnings:"
                    + Environment.NewLine + string.Join(Environment.NewLine, result.Warnings.Take(10));

            // A rollback or any failure raises the icon to Warning.
            MessageBox.Show(report, "PELBEZA — Mirror", MessageBoxButton.OK,
                result.RolledBack || result.Failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

            // The status line keeps the short summary after the report dialog is closed.
            StatusText.Text = result.Summary();
            ApplyButton.IsEnabled = false;
            // A successful run closes the window; a rolled-back run stays open with Apply
            // re-enabled by the same rule RebuildPlan uses.
            if (!result.RolledBack) Close();
            else ApplyButton.IsEnabled = _plan.ToMirror > 0 && _axis != null;
        }

        /// <summary>
        /// Closes without setting any of the request flags or RefusedIdTexts.
        /// </summary>
        void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
