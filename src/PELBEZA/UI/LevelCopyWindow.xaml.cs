/*
 * Builds a three-part window over a Revit document: a copy tool that duplicates the elements
 * hosted on one level onto the levels the user ticks, a position tracker that saves element
 * positions to a workbook and later compares the model with it, and a re-levelling tool for
 * elements on a chosen level. All three parts share one element index built by LevelElementTools,
 * and every step that changes the model rebuilds that index and clears _rlGeometryResolved, so
 * later lists read the current model. UI events are ignored until the constructor sets
 * _isInitialized. Copy to Level and Undo share _lastCopied, while Restore and the dashboard read
 * _diffs from the loaded snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using PELBEZA.Models;
using Alignment;
using ElementPlacement;
using Phase = Alignment.Phase;
using TextBox = System.Windows.Controls.TextBox;

namespace PELBEZA.UI
{
    /// <summary>
    /// "Copy to Level" takes elements hosted by one level and copies them onto the
    /// levels you tick, optionally growing the selection along its connections first.
    ///
    /// "Positions" records where everything was, compares it with the model later,
    /// and can put moved elements back. "Change Level" re-hosts elements onto another
    /// level without moving them.
    /// </summary>
    public partial class LevelCopyWindow : Window
    {
        // ---------------- state -------------------------------------------------

        /// <summary>Categories the MEP buttons tick.</summary>
        private static readonly BuiltInCategory[] MepCategories = Alignment.LinkedElementCopier.FlaggedCategories;

        // --- Change Level ---------------------------------------------------

        /// <summary>Every row found on the Change Level source level.</summary>
        private readonly List<LevelReassignRow> _rlAll = new List<LevelReassignRow>();
        /// <summary>
        /// Set once LevelElementTools.AssignLevels has run over the current _index for Change
        /// Level. It is cleared whenever _index is rebuilt, so the next row build runs AssignLevels
        /// again on the fresh index.
        /// </summary>
        private bool _rlGeometryResolved;

        /// <summary>
        /// One reassigner for the window's whole life; RunChangeLevel passes it the document, the
        /// ids, a per-id target lookup and the level list on each run.
        /// </summary>
        private readonly LevelReassigner _reassign = new LevelReassigner();

        /// <summary>
        /// Null when the window is opened without a document; _doc is then null too and the
        /// constructor skips loading levels, categories and Change Level.
        /// </summary>
        private readonly UIDocument _uidoc;
        private readonly Document _doc;

        /// <summary>
        /// Shared helper for the level list, the element index, category counts, connector walks,
        /// copying and deleting.
        /// </summary>
        private readonly LevelElementTools _levels = new LevelElementTools();
        /// <summary>
        /// Reads, exports, imports, compares and restores position snapshots for the Positions
        /// part.
        /// </summary>
        private readonly PositionService _positions = new PositionService();

        /// <summary>
        /// Index of the document's elements, built in LoadLevels and rebuilt after each copy, undo
        /// or successful re-level. Category counts, seed selection, duplicate checks and Change
        /// Level rows all read it.
        /// </summary>
        private LevelElementTools.ElementIndex _index;
        /// <summary>
        /// Stays false while InitializeComponent and the constructor's loading run, so selection
        /// and text events raised by building the controls do not reach handlers that need the
        /// index.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// The snapshot loaded from file; Restore_Click compares the model against it again after
        /// putting elements back.
        /// </summary>
        private PositionSnapshot _snapshot;

        /// <summary>
        /// Categories hosted on the Copy to Level source level with their element counts; the
        /// CategoryList binds to it and the footer sums the ticked counts.
        /// </summary>
        private readonly ObservableCollection<CheckFilterItem> _copyCategories = new ObservableCollection<CheckFilterItem>();
        /// <summary>
        /// Categories offered for a position capture, filled once in LoadSnapshotCategories.
        /// </summary>
        private readonly ObservableCollection<CheckFilterItem> _snapCategories = new ObservableCollection<CheckFilterItem>();
        /// <summary>
        /// Every level except the copy source, as fresh LevelItem objects, so ticking a target does
        /// not touch the shared _allLevels entries.
        /// </summary>
        private readonly ObservableCollection<LevelItem> _targetLevels = new ObservableCollection<LevelItem>();

        /// <summary>
        /// Levels from GetLevelItems, shared by the copy source combo, both Change Level combos and
        /// the re-level and copy calls.
        /// </summary>
        private List<LevelItem> _allLevels = new List<LevelItem>();

        /// <summary>What the LAST copy created - Undo removes exactly those.</summary>
        private List<ElementId> _lastCopied = new List<ElementId>();

        /// <summary>Everything the loaded snapshot contained, matched against now.</summary>
        private List<PositionDiffRow> _diffs = new List<PositionDiffRow>();
        /// <summary>
        /// The rows of _diffs that pass the current filters, in grid order; Restore and Show fall
        /// back to these when no grid rows are selected.
        /// </summary>
        private List<PositionDiffRow> _shownDiffs = new List<PositionDiffRow>();

        /// <summary>A single connector walk is capped so a mis-clicked "every category"
        /// cannot freeze Revit.</summary>
        private const int NetworkCap = 60000;

        /// <summary>Anything this size gets an explicit warning that it is about to
        /// take a while.</summary>
        private const int LoudThreshold = 5000;

        /// <summary>Above this many elements × target levels the check for copies that
        /// already exist is skipped, and the confirmation says so.</summary>
        private const long DuplicateCheckBudget = 200000;

        /// <summary>
        /// Title for every Change Level dialog.
        /// </summary>
        private static string RlTitle => "PELBEZA — Change Level  (2.37.0)";

        /// <summary>
        /// The numbered order matters: SourceLevelCombo gets its first selection inside LoadLevels,
        /// which fires SourceLevel_Changed before _isInitialized is set, so the index must already
        /// exist by then.
        /// </summary>
        public LevelCopyWindow(UIDocument uidoc)
        {
            // Controls exist only after this; handlers that fire during it test _isInitialized or
            // a null control.
            InitializeComponent();
            Icon = AppIcon.Source;
            _uidoc = uidoc;
            _doc = uidoc?.Document;

            // Bind the lists to the collections before anything fills them, so later Add and Clear
            // calls show up.
            CategoryList.ItemsSource = _copyCategories;
            SnapCatList.ItemsSource = _snapCategories;
            TargetLevelList.ItemsSource = _targetLevels;

            // With no document only the empty footer and snapshot scope are shown.
            if (_doc != null)
            {
                // Builds the level list and element index and selects the first level, which fills
                // targets and categories through SourceLevel_Changed.
                LoadLevels();
                LoadSnapshotCategories();
                InitChangeLevel();
            }

            // Both run with or without a document; with no snapshot categories the Capture button
            // stays disabled.
            UpdateSnapScope();
            UpdateFooter();
            // From here on the event handlers guarded by this flag do real work.
            _isInitialized = true;
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // =================================================================
        //   CHANGE LEVEL
        // =================================================================

        private void InitChangeLevel()
        {
            // Both combos share the same list instance as the copy tool; the source combo starts
            // with nothing selected, so the grid stays empty until a level is picked.
            RlSourceCombo.ItemsSource = _allLevels;
            RlTargetCombo.ItemsSource = _allLevels;
            // The target defaults to the first level so Apply can run without a choice being made.
            if (_allLevels.Count > 0) RlTargetCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Null when nothing is picked or the combo holds something other than a LevelItem.
        /// </summary>
        private LevelItem RlSource => RlSourceCombo.SelectedItem as LevelItem;
        private LevelItem RlTarget => RlTargetCombo.SelectedItem as LevelItem;

        private void Rl_Source_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Changing the source level rebuilds all rows; the search, category and mismatch
            // handlers below only refilter rows already built.
            if (!_isInitialized) return;
            BuildChangeLevelRows();
        }

        private void Rl_Search_Changed(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            ApplyChangeLevelFilter();
        }

        private void Rl_Cat_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            ApplyChangeLevelFilter();
        }

        private void Rl_MismatchOnly_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            ApplyChangeLevelFilter();
        }

        /// <summary>
        /// Lists every element whose indexed level is the chosen source, skipping centreline
        /// categories, and attaches the level the index suggests for it. It resolves levels from
        /// geometry once per index, then fills the category combo and applies the filters.
        /// </summary>
        private void BuildChangeLevelRows()
        {
            // Cleared first, so an early return still leaves an empty grid and a "—" count.
            _rlAll.Clear();
            var source = RlSource;
            // Any of these missing means there is nothing to list; the filter call still runs to
            // reset the grid and count.
            if (_doc == null || _index == null || source == null)
            {
                ApplyChangeLevelFilter();
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // AssignLevels fills the index's suggested target levels, which the suggestion
                // column below reads; it runs once until the index is rebuilt.
                if (!_rlGeometryResolved)
                {
                    _levels.AssignLevels(_doc, _index, _allLevels);
                    _rlGeometryResolved = true;
                }

                // Maps the numeric id value to its LevelItem, so a record's TargetLevelId can be
                // turned into a level name without comparing ElementId objects.
                var levelsById = new Dictionary<long, LevelItem>();
                foreach (var l in _allLevels)
                    if (l != null && l.Id != null)
                        levelsById[ElementSelection.ToIdValue(l.Id)] = l;

                // Compared as numeric values, both to filter records and to decide Mismatch.
                var sourceKey = ElementSelection.ToIdValue(source.Id);
                // Elements in these categories are never listed, so they can never be ticked or
                // re-levelled here.
                var skipped = LevelReassigner.GetCentrelineCategoryIds();

                foreach (var rec in _index.Records)
                {
                    // Records with no current level, on another level, or in a skipped category
                    // are left out.
                    if (rec == null || rec.CurrentLevelId == null) continue;
                    if (ElementSelection.ToIdValue(rec.CurrentLevelId) != sourceKey) continue;
                    if (skipped.Contains(rec.CategoryId)) continue;

                    Element el;
                    // An element that cannot be fetched or no longer exists is dropped from the
                    // list rather than stopping the build.
                    try { el = _doc.GetElement(rec.Id); }
                    catch { continue; }
                    if (el == null) continue;

                    if (!_index.CategoryNames.TryGetValue(rec.CategoryId, out var categoryName))
                        categoryName = "(none)";

                    // Uses the element type's name, or the element's own name when there is no
                    // type; any failure leaves the name empty.
                    var typeName = "";
                    try
                    {
                        var type = _doc.GetElement(el.GetTypeId()) as ElementType;
                        typeName = type != null ? type.Name : el.Name;
                    }
                    catch { }

                    // Stays null when the index has no target or the target is not in _allLevels;
                    // the row then shows "—" and is not counted as a mismatch.
                    LevelItem suggested = null;
                    if (rec.TargetLevelId != null && rec.TargetLevelId != ElementId.InvalidElementId)
                        levelsById.TryGetValue(ElementSelection.ToIdValue(rec.TargetLevelId), out suggested);

                    // The helper returns feet; the row shows metres, e.g. 10 ft becomes 3.048 m,
                    // and a missing elevation shows "—".
                    var elevation = LevelReassigner.GetElevationFeet(el);

                    // Mismatch is true only when a suggestion exists and it differs from the
                    // source level, which is what the "sit on another level" count and the
                    // mismatch filter use.
                    _rlAll.Add(new LevelReassignRow
                    {
                        Id = rec.Id,
                        CurrentLevelId = rec.CurrentLevelId,
                        SuggestedLevelId = suggested != null ? suggested.Id : ElementId.InvalidElementId,
                        ElementText = ElementSelection.ToIdText(rec.Id),
                        CategoryName = categoryName,
                        TypeName = typeName,
                        LevelName = source.Name,
                        ElevationText = elevation.HasValue ? (elevation.Value * 0.3048).ToString("0.###") + " m" : "—",
                        SuggestedText = suggested != null ? suggested.Name : "—",
                        Mismatch = suggested != null && ElementSelection.ToIdValue(suggested.Id) != sourceKey
                    });
                }
            }
            finally { Mouse.OverrideCursor = null; }

            // Sorted distinct category names with "All categories" put first as the no-filter
            // entry.
            var categories = _rlAll.Select(r => r.CategoryName).Distinct().OrderBy(s => s).ToList();
            categories.Insert(0, "All categories");
            // Read before ItemsSource is replaced, so the user's category choice survives a
            // rebuild when that category still has rows; otherwise it falls back to "All
            // categories".
            var previous = RlCategoryCombo.SelectedItem as string;
            RlCategoryCombo.ItemsSource = categories;
            RlCategoryCombo.SelectedItem = previous != null && categories.Contains(previous) ? previous : categories[0];

            // Setting SelectedItem may already have refiltered through Rl_Cat_Changed; this call
            // makes sure the grid matches even when the selection did not change.
            ApplyChangeLevelFilter();
        }

        /// <summary>
        /// Narrows _rlAll by category, search text and the mismatch tick, shows the result, and
        /// writes the count line. Controls are reached with null checks because this can be called
        /// before every control is built.
        /// </summary>
        private void ApplyChangeLevelFilter()
        {
            IEnumerable<LevelReassignRow> rows = _rlAll;

            // "All categories" or no selection means no category filter.
            var cat = RlCategoryCombo?.SelectedItem as string;
            if (!string.IsNullOrEmpty(cat) && cat != "All categories")
                rows = rows.Where(r => r.CategoryName == cat);

            // Case-insensitive substring match on type, category or element id text; an empty or
            // blank box skips the filter.
            var q = RlSearchBox != null ? (RlSearchBox.Text ?? "").Trim() : "";
            if (q.Length > 0)
                rows = rows.Where(r =>
                    (r.TypeName ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (r.CategoryName ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (r.ElementText ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);

            // Only an explicit tick narrows the list; an unchecked or indeterminate box shows all
            // rows.
            if (RlMismatchOnlyCheck?.IsChecked == true)
                rows = rows.Where(r => r.Mismatch);

            // Materialised once, so the grid and the count use the same rows.
            var shown = rows.ToList();
            // Cleared first so the grid rebinds even when the new list holds the same rows.
            RlGrid.ItemsSource = null;
            RlGrid.ItemsSource = shown;

            // Counted over all rows, not just the shown ones, e.g. "12 of 40 shown · 5 sit on
            // another level".
            var mismatched = _rlAll.Count(r => r.Mismatch);
            RlCountText.Text = _rlAll.Count == 0
                ? "—"
                : shown.Count + " of " + _rlAll.Count + " shown"
                  + (mismatched > 0 ? "  ·  " + mismatched + " sit on another level" : "");
        }

        /// <summary>
        /// Ticked rows across all of _rlAll, including rows hidden by the current filters, that
        /// have a usable id.
        /// </summary>
        private List<LevelReassignRow> RlTicked()
        {
            // Re-levelling, Show in model and the apply buttons all act on this set.
            return _rlAll.Where(r => r.Include && r.Id != null && r.Id != ElementId.InvalidElementId).ToList();
        }

        private void Rl_TickShown_Click(object sender, RoutedEventArgs e)
        {
            // Ticks only the rows the grid currently shows; rows hidden by filters keep their
            // state.
            if (!(RlGrid.ItemsSource is IEnumerable<LevelReassignRow> shown)) return;
            foreach (var row in shown.ToList()) row.Include = true;
        }

        private void Rl_Untick_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in _rlAll) row.Include = false;
        }

        private void Rl_Depends_Click(object sender, RoutedEventArgs e)
        {
            // Lists everything that refers to the source level, selects it in the model and
            // reports it in a dialog.
            var src = RlSource;
            if (_doc == null || src == null) { FooterText.Text = "Pick a level first."; return; }

            Mouse.OverrideCursor = Cursors.Wait;
            ElementGrouper.ElementGroupResult r;
            // The cursor is reset even if Collect throws; the exception itself is not caught here.
            try { r = new ElementGrouper().Collect(_doc, src.Id, src.Name); }
            finally { Mouse.OverrideCursor = null; }

            // Selection is skipped when nothing was found, leaving the model selection as it was.
            var ids = r.GetAllIds();
            if (ids.Count > 0) ElementSelection.SelectElements(_uidoc, ids);

            TaskDialog.Show(RlTitle, r.ToReport());

            // The footer result follows TotalCount, which may differ from the number of ids
            // selected.
            FooterText.Text = r.TotalCount == 0
                ? "Nothing references " + src.Name + " - it can be deleted safely."
                : r.TotalCount + " thing(s) reference " + src.Name + ", and are selected in the model.";
        }

        /// <summary>
        /// Selects the ticked elements in the model and shows the selection summary in the footer.
        /// </summary>
        private void Rl_Show_Click(object sender, RoutedEventArgs e)
        {
            var ids = RlTicked().Select(r => r.Id).ToList();
            if (ids.Count == 0) { FooterText.Text = "Tick something first."; return; }
            FooterText.Text = ElementSelection.SelectElements(_uidoc, ids).Summary();
        }

        private void Rl_Apply_Click(object sender, RoutedEventArgs e)
        {
            // Every ticked element goes to the same chosen level.
            var target = RlTarget;
            if (target == null) { FooterText.Text = "Choose the level to move them to."; return; }
            // The function returns the chosen level for every row; the phrase completes the
            // confirmation question.
            RunChangeLevel(row => target.Id, "to " + target.Name);
        }

        private void Rl_ApplySuggested_Click(object sender, RoutedEventArgs e)
        {
            // Each row goes to its own suggested level; rows without one carry InvalidElementId
            // and are counted as unresolved.
            RunChangeLevel(row => row.SuggestedLevelId, "each to the level it sits on");
        }

        /// <summary>
        /// Resolves a target for each ticked row, asks for confirmation, runs the reassigner,
        /// reports, refreshes the rows if anything changed, and leaves only the refused elements
        /// ticked.
        /// </summary>
        private void RunChangeLevel(Func<LevelReassignRow, ElementId> targetOf, string what)
        {
            var ticked = RlTicked();
            if (ticked.Count == 0) { FooterText.Text = "Tick the elements you want to re-level."; return; }

            // Rows whose target function gives null or InvalidElementId are dropped here and
            // counted as unresolved.
            var withTarget = ticked.Select(r => new { Row = r, Target = targetOf(r) })
                                   .Where(x => x.Target != null && x.Target != ElementId.InvalidElementId)
                                   .ToList();
            // E.g. 10 ticked with 7 resolved leaves 3 named as skipped in the confirmation.
            var unresolved = ticked.Count - withTarget.Count;

            // Nothing runs when no ticked row has a target.
            if (withTarget.Count == 0)
            {
                FooterText.Text = "None of those have a level to move to.";
                return;
            }

            // The text describes the run for the user; the batch note is added only above 250
            // elements.
            var mb = new TaskDialog(RlTitle)
            {
                MainInstruction = "Re-level " + withTarget.Count + " element(s) " + what + "?",
                MainContent = "Nothing moves. Each element keeps the elevation it has now and its offset is "
                    + "adjusted to match the new level. Any element that will not stay exactly where it "
                    + "is will be left untouched and named."
                    + (unresolved > 0
                        ? "\n\n" + unresolved + " ticked element(s) have no level to move to and are skipped."
                        : "")
                    + (withTarget.Count > 250
                        ? "\n\nThis runs in batches of " + 250 + ". If Revit refuses one batch the rest still "
                          + "lands, and on a workshared model it keeps each checkout small enough for Revit to allow it."
                        : "")
                    + "\n\nOne Ctrl+Z takes the whole run back.",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };
            // No is the default button, so anything but an explicit Yes cancels.
            if (mb.Show() != TaskDialogResult.Yes) return;

            // Keyed by numeric id value so the reassigner's lookup below finds each element's own
            // target; ids not in the map get InvalidElementId.
            var targets = withTarget.ToDictionary(x => ElementSelection.ToIdValue(x.Row.Id), x => x.Target);
            var ids = withTarget.Select(x => x.Row.Id).ToList();

            Mouse.OverrideCursor = Cursors.Wait;
            LevelReassignResult res;
            try
            {
                // The callback is how per-row targets reach the reassigner: for Apply every value
                // is the same level, for Apply suggested each is the row's own suggestion.
                res = _reassign.ReassignLevels(_doc, ids,
                    id => targets.TryGetValue(ElementSelection.ToIdValue(id), out var t) ? t : ElementId.InvalidElementId,
                    _allLevels);
            }
            finally { Mouse.OverrideCursor = null; }

            TaskDialog.Show(RlTitle, res.Summary());

            // Only a change in the model makes the index stale; a run with no change keeps the
            // current rows.
            if (res.Changed > 0)
            {
                // Rebuilt so elements now sit under their new level, and the geometry flag is
                // cleared so BuildChangeLevelRows re-resolves suggestions.
                _index = _levels.BuildElementIndex(_doc);
                // Without this, the rebuild below would skip AssignLevels and the new index would
                // have no suggestions.
                _rlGeometryResolved = false;
                BuildChangeLevelRows();
            }

            // What did not go through stays ticked, everything else is unticked.
            var refused = new HashSet<long>(res.RefusedIds.Select(id => ElementSelection.ToIdValue(id)));
            var leftTicked = 0;
            // Runs after the rebuild, so it sets ticks on the new rows; refused elements still on
            // the source level show up ticked again.
            foreach (var row in _rlAll)
            {
                // Every other row is unticked, including rows that were never part of this run.
                var keep = row.Id != null && refused.Contains(ElementSelection.ToIdValue(row.Id));
                row.Include = keep;
                if (keep) leftTicked++;
            }

            // Attempted and Changed come from the reassigner's result.
            FooterText.Text = "Re-levelled " + res.Changed + " of " + res.Attempted + " element(s)."
                + (leftTicked > 0 ? "  The " + leftTicked + " that did not go through are left ticked - press Show in model to find them." : "");
        }

        // =================================================================
        //   COPY TO LEVEL
        // =================================================================

        private void LoadLevels()
        {
            // Levels are read before the index is built; both are needed before a source level is
            // selected below.
            _allLevels = _levels.GetLevelItems(_doc);

            Mouse.OverrideCursor = Cursors.Wait;
            // Building the index can take a while on a large model, hence the wait cursor; it is
            // reset even on failure.
            try { _index = _levels.BuildElementIndex(_doc); }
            finally { Mouse.OverrideCursor = null; }

            // Cleared first so the combo rebinds to the new list.
            SourceLevelCombo.ItemsSource = null;
            SourceLevelCombo.ItemsSource = _allLevels;

            // With no levels the hint says so and no source is selected, so the category and
            // target lists stay empty.
            if (_allLevels.Count == 0)
            {
                CategoryHint.Text = "This model has no levels.";
                return;
            }

            // This fires SourceLevel_Changed, which fills the targets and categories using the
            // index built above.
            SourceLevelCombo.SelectedItem = _allLevels[0];
        }

        private LevelItem SourceLevel => SourceLevelCombo.SelectedItem as LevelItem;

        /// <summary>
        /// Rebuilds the target list as every level except the source, then the category counts;
        /// target ticks are lost on each change of source.
        /// </summary>
        private void SourceLevel_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Targets are cleared even when the new source is null.
            _targetLevels.Clear();
            var source = SourceLevel;
            // Compares the ElementId objects of source and candidate; copies carry the id, name
            // and elevation, which the copy and duplicate check use.
            if (source != null)
                foreach (var l in _allLevels.Where(l => l.Id != source.Id))
                    _targetLevels.Add(new LevelItem { Id = l.Id, Name = l.Name, ElevationFeet = l.ElevationFeet });

            // Category counts depend on the source level, so they are recounted every time.
            RefreshCategories();
        }

        /// <summary>
        /// Recounts the categories hosted on the source level under the current scope, which also
        /// drops any category ticks.
        /// </summary>
        private void RefreshCategories()
        {
            _copyCategories.Clear();
            var lvl = SourceLevel;
            // With no source level only the footer is updated, so the buttons disable.
            if (lvl == null) { UpdateFooter(); return; }

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Levels are assigned from geometry first when the scope is not Phase.Start.
                EnsureScopeReady();
                foreach (var c in _levels.GetCategoryCounts(_index, lvl.Id, Scope()))
                    _copyCategories.Add(c);
            }
            finally { Mouse.OverrideCursor = null; }

            // Total elements across all categories, e.g. "3 categor(ies) · 1,240 element(s)".
            var n = _copyCategories.Sum(c => c.Count);
            SourceCountText.Text = $"{_copyCategories.Count} categor(ies) · {n:N0} element(s)";
            // The hint appears only when the source level has no categories in this scope.
            CategoryHint.Visibility = _copyCategories.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_copyCategories.Count == 0)
                CategoryHint.Text = "Nothing is hosted on that level.";

            UpdateFooter();
        }

        private void CategoryCheck_Click(object sender, RoutedEventArgs e) { UpdateFooter(); }
        private void TargetCheck_Click(object sender, RoutedEventArgs e) { UpdateFooter(); }

        private void Options_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitialized) UpdateFooter();
        }

        private void Hops_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitialized) UpdateFooter();
        }

        /// <summary>
        /// Maps the scope combo's index: 1 and 2 give Middle and End; 0, any other index, or a
        /// missing combo give Start.
        /// </summary>
        private Phase Scope()
        {
            // ScopeCombo may be null during InitializeComponent, giving a null index and so Start.
            switch (ScopeCombo?.SelectedIndex)
            {
                case 1: return Phase.Middle;
                case 2: return Phase.End;
                default: return Phase.Start;
            }
        }

        /// <summary>
        /// Runs AssignLevels for any scope except Start before counts or seeds are read under that
        /// scope.
        /// </summary>
        private void EnsureScopeReady()
        {
            // Start scope returns without calling AssignLevels.
            if (Scope() == Phase.Start) return;
            // Runs again on every call with a non-Start scope, even if the index has not changed.
            _levels.AssignLevels(_doc, _index, _allLevels);
        }

        private void Scope_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Fires while InitializeComponent sets the initial selection, before the
            // level list or the index exist.
            if (!_isInitialized) return;
            // A document with no levels has no source to recount.
            if (_index == null || SourceLevel == null) return;
            RefreshCategories();
        }

        // --- XY offset ---------------------------------------------------

        private static double ReadMm(TextBox box, double limit)
        {
            // Unparsable text counts as 0; parsing uses the current culture's number format.
            if (!double.TryParse((box.Text ?? "").Trim(), out var mm)) mm = 0;
            // Clamps to ±limit, e.g. 2,000,000 with a limit of 1,000,000 becomes 1,000,000.
            mm = Math.Max(-limit, Math.Min(limit, mm));
            // Writes the value back to the box to at most two decimals, e.g. "12.345" shows as
            // "12.35", while the unrounded 12.345 is returned.
            box.Text = mm.ToString("0.##");
            return mm;
        }

        /// <summary>The Z component stays 0 on purpose - the offset only MOVES a
        /// copy SIDEWAYS within its level. The height difference is worked out per target.</summary>
        private XYZ PlanOffset()
        {
            // Feet per millimetre, since Revit's internal lengths are in feet; 100 mm becomes
            // about 0.328 ft.
            const double mm = 3.2808398950131233E-03;
            // Each axis is limited to ±1,000,000 mm; reading the boxes also rewrites their text.
            return new XYZ(ReadMm(OffsetXBox, 1.0e6) * mm, ReadMm(OffsetYBox, 1.0e6) * mm, 0.0);
        }

        // --- bulk tick buttons -------------------------------------------

        private void SetCopyCats(Func<CheckFilterItem, bool> selector)
        {
            // Applies the rule to every listed category, then recounts the footer and buttons.
            foreach (var c in _copyCategories) c.IsSelected = selector(c);
            UpdateFooter();
        }

        private void CatsAll_Click(object sender, RoutedEventArgs e) { SetCopyCats(_ => true); }
        private void CatsNone_Click(object sender, RoutedEventArgs e) { SetCopyCats(_ => false); }
        private void CatsMep_Click(object sender, RoutedEventArgs e) { SetCopyCats(c => IsMepCategory(c.Name)); }

        /// <summary>
        /// Matches a listed category name against the document's names for the flagged MEP
        /// categories, ignoring case; categories that fail to resolve are skipped.
        /// </summary>
        private bool IsMepCategory(string name)
        {
            foreach (var bic in MepCategories)
            {
                try
                {
                    // A category that throws or is null is passed over and the next one tried.
                    var cat = Category.GetCategory(_doc, bic);
                    if (cat != null && string.Equals(cat.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive, so names differing only in case count as one ticked category.
        /// </summary>
        private HashSet<string> TickedCopyCategories()
        {
            return new HashSet<string>(_copyCategories.Where(c => c.IsSelected).Select(c => c.Name),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only targets the user ticked; the list is a copy, so later ticking does not change a
        /// running copy.
        /// </summary>
        private List<LevelItem> TickedTargets()
        {
            return _targetLevels.Where(l => l.IsSelected).ToList();
        }

        /// <summary>
        /// Reads the number of hops from the start of the selected item's text, e.g. "6 elements"
        /// gives 6; no item, non-text content or an unparsable start gives 4.
        /// </summary>
        private int Hops()
        {
            var item = HopsCombo.SelectedItem as ComboBoxItem;
            // When no item is selected the default text gives 4 hops.
            var text = item?.Content as string ?? "4 elements";
            return int.TryParse(text.Split(' ')[0], out var n) ? n : 4;
        }

        private void UpdateFooter()
        {
            // This can be reached from a CheckBox Click while InitializeComponent is
            // still running, before the footer buttons exist.
            if (CopyButton == null) return;

            // Sum of element counts in ticked categories, before any connection growth.
            var cats = _copyCategories.Where(c => c.IsSelected).Sum(c => c.Count);
            var targets = TickedTargets();

            // Copy needs a source, ticked elements and at least one target; Preview does not need
            // targets.
            CopyButton.IsEnabled = SourceLevel != null && cats > 0 && targets.Count > 0;
            if (PreviewButton != null) PreviewButton.IsEnabled = SourceLevel != null && cats > 0;

            // Messages are checked in order, so only the first missing input is named.
            if (SourceLevel == null) { FooterText.Text = "Choose a source level to begin."; return; }
            if (cats == 0) { FooterText.Text = "Nothing ticked on the source level."; return; }
            if (targets.Count == 0)
            {
                FooterText.Text = $"{cats:N0} element(s) selected — now tick the levels to copy them to.";
                return;
            }

            // The closing phrase depends on whether connections will be followed.
            FooterText.Text =
                $"{cats:N0} element(s) → {targets.Count} level(s)" +
                (FollowConnectionsCheck.IsChecked == true
                    ? ", growing the selection along its connections first."
                    : ". Connections to anything not ticked will NOT survive.");
        }

        /// <summary>The selection, after connector expansion. Shared by Preview and Copy
        /// so the dialog that says "would be copied" is exactly the set that gets copied.
        /// <paramref name="crossLevel"/> counts connected elements on other levels.</summary>
        private List<ElementId> ResolveSelection(LevelItem source, out int added, out int crossLevel)
        {
            added = 0;
            crossLevel = 0;

            // Seeds come from the index for the ticked categories on the source level under the
            // current scope.
            var cats = TickedCopyCategories();
            var seeds = _levels.GetMatchingIds(_index, source.Id, cats, Scope());
            // With no seeds or connections not followed, the seeds are returned as is and both out
            // counts stay 0.
            if (seeds.Count == 0 || FollowConnectionsCheck.IsChecked != true) return seeds;

            // The walk goes at most Hops() steps and NetworkCap elements from the seeds;
            // StayOnLevel limits it to the source level, and the two outs report how many were
            // added and how many sit on other levels.
            return _levels.CollectConnectedElements(_doc, seeds, Hops(), NetworkCap,
                source.Id, StayOnLevelCheck.IsChecked == true,
                out added, out crossLevel).ToList();
        }

        /// <summary>Counts per category for a selection.</summary>
        private Dictionary<string, int> BreakdownOf(List<ElementId> ids)
        {
            // Case-insensitive keys, so category names differing only in case share one count.
            var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in ids)
            {
                string name;
                // Elements that cannot be read are not counted; a missing element or category
                // counts under "(none)".
                try { name = _doc.GetElement(id)?.Category?.Name ?? "(none)"; }
                catch { continue; }

                // Adds one to the existing count or starts it at 1.
                d[name] = d.TryGetValue(name, out var n) ? n + 1 : 1;
            }
            return d;
        }

        private void Preview_Click(object sender, RoutedEventArgs e)
        {
            var source = SourceLevel;
            // Quietly does nothing without a source level or a ticked category.
            if (source == null || TickedCopyCategories().Count == 0) return;

            Mouse.OverrideCursor = Cursors.Wait;
            List<ElementId> ids;
            int added, crossLevel;
            try { ids = ResolveSelection(source, out added, out crossLevel); }
            finally { Mouse.OverrideCursor = null; }

            // Seeds can be empty when the index has nothing matching under the scope, even though
            // counts showed elements.
            if (ids.Count == 0)
            {
                MessageBox.Show("Nothing matched those categories on that level.",
                    "Preview", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var breakdown = BreakdownOf(ids);

            // Lists at most the 20 largest categories, largest first.
            var lines = $"{ids.Count:N0} element(s) would be copied from {source.Name}:\n\n  " +
                        string.Join("\n  ", breakdown.OrderByDescending(kv => kv.Value).Take(20)
                            .Select(kv => $"{kv.Key} — {kv.Value:N0}"));

            // E.g. 25 categories adds "… and 5 more categor(ies)".
            if (breakdown.Count > 20) lines += $"\n  … and {breakdown.Count - 20} more categor(ies)";
            // Added counts elements reached only through the connector walk.
            if (added > 0) lines += $"\n\n{added:N0} of those were pulled in by following connections — without them the " +
                                    "fixtures and grilles would arrive loose.";
            lines += CrossLevelNote(crossLevel);
            lines += "\n\nThey are now highlighted in the model. Nothing has been copied.";

            FooterText.Text = ElementSelection.SelectElements(_uidoc, ids).Summary();
            MessageBox.Show(lines, "Preview — what would be copied", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private string CrossLevelNote(int crossLevel)
        {
            // Empty when the walk reached nothing on other levels.
            if (crossLevel <= 0) return "";

            // Two cases: the walk was allowed off-level, so those elements are in the copy set, or
            // it was kept on the level and they were left out.
            if (StayOnLevelCheck.IsChecked != true)
                return $"\n\n⚠ {crossLevel:N0} of these live on OTHER levels — the connector walk crossed a riser " +
                       "to reach them, and they will be copied as well. Tick \"Stay on the source level\" to keep the copy to this floor.";

            // Stay on level ticked: the count names connected elements that were not included.
            return $"\n\n{crossLevel:N0} connected element(s) on other levels were left out — the walk was " +
                   "kept on the source level. Untick \"Stay on the source level\" to bring them, but they will then be copied too.";
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            var source = SourceLevel;
            var targets = TickedTargets();
            // Quietly does nothing without a source, a ticked target or a ticked category.
            if (source == null || targets.Count == 0 || TickedCopyCategories().Count == 0) return;

            // Read once, so the same offset is used for the duplicate check, the confirmation and
            // every target.
            var offset = PlanOffset();

            Mouse.OverrideCursor = Cursors.Wait;
            List<ElementId> ids;
            int added, crossLevel;
            bool checkedDuplicates;
            var duplicates = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                ids = ResolveSelection(source, out added, out crossLevel);
                // Duplicate checks are skipped above the budget, e.g. 2,000 elements × 100 levels
                // = 200,000 is checked, 2,001 × 100 is not.
                checkedDuplicates = (long)ids.Count * targets.Count <= DuplicateCheckBudget;
                if (checkedDuplicates)
                {
                    // Checks each target for elements already present where the copies would land.
                    foreach (var target in targets)
                    {
                        // Height difference in feet between the levels, e.g. a target 3.5 ft above
                        // the source gives dz 3.5; combined with the sideways offset it gives
                        // where each copy would go.
                        var dz = target.ElevationFeet - source.ElevationFeet;
                        var already = _levels.CountMatchingElements(_doc, _index, ids, source, target,
                            new XYZ(offset.X, offset.Y, dz));
                        // Only targets with existing matches are listed, by level name.
                        if (already > 0) duplicates[target.Name] = already;
                    }
                }
            }
            finally { Mouse.OverrideCursor = null; }

            if (ids.Count == 0)
            {
                MessageBox.Show("Nothing matched those categories on that level.",
                    "Copy to Level", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Total new elements, held in a long so large counts cannot overflow int.
            var total = (long)ids.Count * targets.Count;

            // The confirmation lists at most 8 targets and 8 duplicate levels, and adds notes only
            // for the options that apply.
            var confirm = $"Copy {ids.Count:N0} element(s) from {source.Name} to {targets.Count} level(s)?\n\n" +
                string.Join("\n", targets.Take(8).Select(t => "    • " + t.DisplayText)) +
                (targets.Count > 8 ? $"\n    … and {targets.Count - 8} more" : "") +
                (added > 0
                    ? $"\n\n{added:N0} connected element(s) were pulled in so the networks travel whole — " +
                      "without them the fixtures and grilles would arrive disconnected."
                    : "") +
                CrossLevelNote(crossLevel) +
                (Math.Abs(offset.X) > 1e-9 || Math.Abs(offset.Y) > 1e-9
                    ? $"\n\nEverything is also shifted {OffsetXBox.Text} mm in X and {OffsetYBox.Text} mm in Y."
                    : "") +
                (duplicates.Count > 0
                    ? "\n\n⚠ Some of this is already there — these would land exactly on top of something that already exists, which usually means this has been run before:\n  " +
                      string.Join("\n  ", duplicates.OrderByDescending(kv => kv.Value).Take(8)
                          .Select(kv => $"{kv.Key} — {kv.Value:N0} of {ids.Count:N0}"))
                    : "") +
                (checkedDuplicates
                    ? ""
                    : "\n\nToo large to check for duplicates first — if this has already been run on these levels, you will get a second copy of everything.") +
                (RehostCheck.IsChecked == true
                    ? "\n\nCopies will be re-hosted onto each target level. The geometry does not move, and a wall's top constraint moves up by the same number of levels."
                    : "\n\nCopies will keep the SOURCE level as their Reference Level.") +
                (KeepWorksetsCheck.IsChecked == true ? "\nEach copy keeps the workset of the element it came from." : "") +
                (total >= LoudThreshold ? $"\n\nThat is {total:N0} new elements in total. It will take a while." : "") +
                "\n\n\"Undo copy\" removes them again afterwards.";

            // Anything but OK cancels before the model is touched.
            if (MessageBox.Show(confirm, "Confirm — Copy to Level", MessageBoxButton.OKCancel, MessageBoxImage.Question)
                != MessageBoxResult.OK) return;

            // Collects the ids created on every target, so Undo can remove the whole run.
            var created = new List<ElementId>();
            int copied = 0, rehosted = 0, offsetFixed = 0, keptSource = 0, topsMoved = 0, worksetsKept = 0, activeWorkset = 0;
            var notRehosted = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var notes = new List<string>();

            Mouse.OverrideCursor = Cursors.Wait;
            // Disabled so the copy cannot be started again while it runs; the finally re-enables
            // it.
            CopyButton.IsEnabled = false;
            try
            {
                // Copies target by target and adds each target's counts and notes to the run
                // totals.
                foreach (var target in targets)
                {
                    FooterText.Text = "Copying to " + target.Name + "…";
                    // Lets the footer repaint before the next target's copy starts.
                    PumpUi();

                    // The same ids, offset and options are used for every target; the helper
                    // receives both the source and the target level.
                    var result = _levels.CopyElementsToLevel(_doc, source, target, ids,
                        RehostCheck.IsChecked == true, offset, KeepWorksetsCheck.IsChecked == true, _allLevels);

                    // Ids from targets already finished stay here even if a later target throws,
                    // so they still reach _lastCopied.
                    created.AddRange(result.ElementIds);
                    copied += result.Copied;
                    rehosted += result.Rehosted;
                    offsetFixed += result.OffsetFixed;
                    keptSource += result.KeptSource;
                    topsMoved += result.TopsMoved;
                    worksetsKept += result.WorksetsKept;
                    activeWorkset += result.OnActiveWorkset;

                    // Sums the per-category counts of copies that kept the source level across
                    // targets.
                    foreach (var kv in result.KeptSourceByCategory)
                        notRehosted[kv.Key] = notRehosted.TryGetValue(kv.Key, out var n) ? n + kv.Value : kv.Value;

                    foreach (var note in result.Notes)
                        notes.Add(target.Name + ": " + note);
                }
            }
            catch (Exception ex)
            {
                // A failure on one target ends the loop; the remaining targets are not copied, and
                // the report below shows the totals reached.
                MessageBox.Show("The copy failed:\n\n" + ex.Message, "Copy to Level", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                CopyButton.IsEnabled = true;
            }

            // Replaces, not appends: Undo only ever removes what the latest copy created, and a
            // run that created nothing leaves nothing to undo.
            _lastCopied = created;
            // Both buttons depend on having something from this run.
            UndoButton.IsEnabled = created.Count > 0;
            ShowButton.IsEnabled = created.Count > 0;
            // New elements make the index stale; it is rebuilt and Change Level will re-resolve
            // levels on its next build.
            if (created.Count > 0)
            {
                // Rebuilt before UpdateDashboard and any later category count, so they see the new
                // elements.
                _index = _levels.BuildElementIndex(_doc);
                _rlGeometryResolved = false;
            }

            // The footer names how many kept the source level.
            FooterText.Text = $"Copied {copied:N0} element(s) onto {targets.Count} level(s)." +
                              (keptSource > 0 ? $" {keptSource:N0} kept the source level." : "");
            UpdateDashboard();

            // Each line is added only when its count is above zero.
            var report = $"Copied: {copied:N0}\nOnto: {targets.Count} level(s)" +
                         (rehosted > 0 ? $"\nRe-hosted: {rehosted:N0}" : "") +
                         (offsetFixed > 0 ? $"\nOffset corrected after re-host: {offsetFixed:N0}" : "") +
                         (topsMoved > 0 ? $"\nTop constraints moved up with them: {topsMoved:N0}" : "") +
                         (worksetsKept > 0 ? $"\nWorksets kept: {worksetsKept:N0}" : "");

            // Lists at most the 10 largest categories that kept the source level.
            if (keptSource > 0)
                report += "\n\n⚠ Could NOT be re-hosted — these still say they belong to " + source.Name + ":\n  " +
                          string.Join("\n  ", notRehosted.OrderByDescending(kv => kv.Value).Take(10)
                              .Select(kv => $"{kv.Key} — {kv.Value:N0}"));

            // OnActiveWorkset counts copies left on the active workset; the sentence gives the
            // reasons to the user.
            if (activeWorkset > 0)
                report += $"\n\n{activeWorkset:N0} copie(s) stayed on the active workset — their original " +
                          "could not be traced back by geometry, or their workset is read-only.";

            if (notes.Count > 0)
                report += "\n\nNotes:\n" + string.Join("\n", notes.Take(10));

            MessageBox.Show(report, "Copy to Level", MessageBoxButton.OK,
                copied == 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to delete before a copy, or after an Undo has cleared the list.
            if (_lastCopied.Count == 0)
            {
                MessageBox.Show("Nothing to undo.", "Undo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Cancel leaves the list intact so Undo can be tried again.
            if (MessageBox.Show($"Delete the {_lastCopied.Count:N0} element(s) created by the last copy?\n\n" +
                                "Anything hosted by them goes too.",
                    "Confirm Undo", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The helper returns a count and an error text; any error leaves _lastCopied as it
                // was.
                var (deleted, error) = _levels.DeleteElements(_doc, _lastCopied);
                // On error the list is kept and the index is not rebuilt.
                if (error != null)
                {
                    MessageBox.Show("Could not delete them:\n\n" + error, "Undo failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // A fresh list, so a second Undo reports nothing to undo.
                _lastCopied = new List<ElementId>();
                UndoButton.IsEnabled = false;
                ShowButton.IsEnabled = false;
                FooterText.Text = $"Deleted {deleted:N0} element(s).";
                // Rebuilt because the deleted elements are still in the old index; the geometry
                // flag is cleared to match.
                _index = _levels.BuildElementIndex(_doc);
                _rlGeometryResolved = false;
                UpdateDashboard();
            }
            finally { Mouse.OverrideCursor = null; }
        }

        // =================================================================
        //   POSITION TRACKER
        // =================================================================

        private void LoadSnapshotCategories()
        {
            // Category counts for the whole document, collected once when the window opens.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Appended to the existing collection, which is bound to SnapCatList.
                foreach (var c in _positions.ListCategoryFilters(_doc))
                    _snapCategories.Add(c);
            }
            finally { Mouse.OverrideCursor = null; }
        }

        private void SetSnapCats(Func<CheckFilterItem, bool> selector)
        {
            foreach (var c in _snapCategories) c.IsSelected = selector(c);
            UpdateSnapScope();
        }

        private void SnapCatsAll_Click(object sender, RoutedEventArgs e) { SetSnapCats(_ => true); }
        private void SnapCatsNone_Click(object sender, RoutedEventArgs e) { SetSnapCats(_ => false); }
        private void SnapCatsMep_Click(object sender, RoutedEventArgs e) { SetSnapCats(c => IsMepCategory(c.Name)); }
        private void SnapCatCheck_Click(object sender, RoutedEventArgs e) { UpdateSnapScope(); }

        private void UpdateSnapScope()
        {
            // Ticked count and the sum of their element counts drive the toggle label and the
            // footer.
            var ticked = _snapCategories.Count(c => c.IsSelected);
            var elements = _snapCategories.Where(c => c.IsSelected).Sum(c => c.Count);

            // E.g. all 30 ticked shows "All categories (30)", one shows its name, 4 shows "4 of 30
            // categories".
            SnapCatToggle.Content =
                ticked == 0 ? "No categories"
                : ticked == _snapCategories.Count ? $"All categories ({ticked})"
                : ticked == 1 ? _snapCategories.First(c => c.IsSelected).Name
                : $"{ticked} of {_snapCategories.Count} categories";

            // Capture is possible only with at least one category ticked.
            CaptureButton.IsEnabled = ticked > 0;
            // The footer is left unchanged when nothing is ticked.
            if (ticked > 0) FooterText.Text = $"{elements:N0} element(s) would be recorded.";
        }

        private void Capture_Click(object sender, RoutedEventArgs e)
        {
            var cats = new HashSet<string>(_snapCategories.Where(c => c.IsSelected).Select(c => c.Name),
                StringComparer.OrdinalIgnoreCase);
            // Nothing runs with no category ticked.
            if (cats.Count == 0) return;

            // Each character not allowed in a file name becomes '_', e.g. "A/B" becomes "A_B"; a
            // null title falls back to "Model".
            var invalid = Path.GetInvalidFileNameChars();
            var safeTitle = new string((_doc.Title ?? "Model").Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());

            // The proposed name carries the model title and the local time to the minute; the
            // folder is the last export folder saved in user settings.
            var dlg = new SaveFileDialog
            {
                Title = "Save position snapshot",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"PELBEZA_Positions_{safeTitle}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                InitialDirectory = UserSettings.GetExistingDirectory("exportDir")
            };
            // Cancelling the dialog ends the capture without reading the model.
            if (dlg.ShowDialog() != true) return;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Collects ids in the ticked categories, reads their positions and writes the
                // workbook, in that order.
                var ids = _positions.CollectIdsByCategory(_doc, cats);
                var rows = _positions.ReadPositionRows(_doc, ids);
                _positions.ExportToExcel(dlg.FileName, _doc, rows, $"{cats.Count} categories");
                // Remembers the folder for the next capture only after the export succeeded.
                UserSettings.SetValue("exportDir", System.IO.Path.GetDirectoryName(dlg.FileName));

                FooterText.Text = $"Recorded {rows.Count:N0} element position(s).";
                MessageBox.Show($"Recorded {rows.Count:N0} element position(s).\n\n{dlg.FileName}\n\n" +
                                "Keep this file. After an upgrade or a crash, load it back here to see what moved — and put it back.",
                    "Snapshot saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not write the snapshot:\n\n" + ex.Message, "Capture failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { Mouse.OverrideCursor = null; }
        }

        private void LoadSnapshot_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Load a position snapshot",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx|All files (*.*)|*.*"
            };
            if (dlg.ShowDialog() != true) return;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // A file that is not a snapshot, or has no rows, is reported and ignores the
                // current comparison.
                var snap = _positions.ImportFromExcel(dlg.FileName);
                // The previous snapshot and diffs remain when this check fails.
                if (snap == null || snap.Rows.Count == 0)
                {
                    MessageBox.Show("That workbook is not a PELBEZA position snapshot, or it has no rows.\n\n" +
                                    "Use a file written by \"Capture & export snapshot\".",
                        "Nothing to compare", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Kept so Restore can compare against the same snapshot again after moving
                // elements.
                _snapshot = snap;
                // Matches every snapshot row against the model as it is now.
                _diffs = _positions.ComparePositions(_doc, snap);

                SnapPill.Visibility = Visibility.Visible;
                SnapFileText.Text = $"{snap.FileName} · {snap.TakenAt:yyyy-MM-dd HH:mm} · {snap.Rows.Count:N0} rows";

                // A title mismatch only shows a warning; the comparison still uses the loaded
                // rows. Null titles count as empty.
                var sameModel = string.Equals(snap.DocumentTitle ?? "", _doc.Title ?? "", StringComparison.OrdinalIgnoreCase);
                SnapModelWarning.Visibility = sameModel ? Visibility.Collapsed : Visibility.Visible;
                if (!sameModel)
                    SnapModelWarning.Text = $"That snapshot was taken on '{snap.DocumentTitle}', not '{_doc.Title}'. " +
                                            "Matching is by Unique Id, so it will simply find nothing rather than move the wrong things — but check you loaded the right file.";

                // The category list is rebuilt first, since ApplyDiffFilter reads its selection.
                BuildCategoryFilter();
                ApplyDiffFilter();
                UpdateDashboard();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not read that file:\n\n" + ex.Message, "Load failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { Mouse.OverrideCursor = null; }
        }

        private void BuildCategoryFilter()
        {
            // "All" first, then each distinct non-empty category from the diffs, sorted and
            // deduplicated ignoring case.
            var items = new List<string> { "All" };
            // Rows without a category never appear here, so they are only reachable through "All".
            items.AddRange(_diffs.Select(d => d.Category)
                .Where(c => !string.IsNullOrEmpty(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
            // Reset to "All" on every load, so a stale category from an earlier snapshot is not
            // kept.
            CategoryFilterCombo.ItemsSource = items;
            CategoryFilterCombo.SelectedIndex = 0;
        }

        private void DiffFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitialized) ApplyDiffFilter();
        }

        private void DiffSearch_Changed(object sender, TextChangedEventArgs e)
        {
            if (_isInitialized) ApplyDiffFilter();
        }

        private void ResetDiffFilters_Click(object sender, RoutedEventArgs e)
        {
            StatusFilterCombo.SelectedIndex = 0;
            if (CategoryFilterCombo.Items.Count > 0) CategoryFilterCombo.SelectedIndex = 0;
            MinDistanceBox.Text = "0";
            DiffSearchBox.Text = "";
            ApplyDiffFilter();
        }

        private void ApplyDiffFilter()
        {
            // Can be reached during InitializeComponent before the grid exists.
            if (DiffGrid == null) return;

            // The status filter compares the combo item's text with each row's StatusText; no
            // selection means "All".
            var status = (StatusFilterCombo?.SelectedItem as ComboBoxItem)?.Content as string ?? "All";
            var category = CategoryFilterCombo?.SelectedItem as string ?? "All";
            var query = DiffSearchBox?.Text?.Trim() ?? "";
            // An empty or unparsable minimum leaves 0, and 0 or less applies no distance filter.
            double.TryParse(MinDistanceBox?.Text?.Trim(), out var minDistance);

            IEnumerable<PositionDiffRow> rows = _diffs;
            // Filters are applied one after another, so a row must pass all of them.
            if (status != "All")
                rows = rows.Where(d => d.StatusText == status);
            if (!string.IsNullOrEmpty(category) && category != "All")
                rows = rows.Where(d => string.Equals(d.Category, category, StringComparison.OrdinalIgnoreCase));
            // Inclusive, e.g. a minimum of 0.5 keeps a row that moved exactly 0.5 m.
            if (minDistance > 0)
                rows = rows.Where(d => d.DistanceM >= minDistance);
            if (query.Length > 0)
                rows = rows.Where(d =>
                    (d.Family ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (d.TypeName ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (d.IdText ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);

            // Saved so Restore and Show can use exactly the rows on screen.
            _shownDiffs = rows.ToList();
            // Cleared first so the grid rebinds to the new list.
            DiffGrid.ItemsSource = null;
            DiffGrid.ItemsSource = _shownDiffs;
            DiffHint.Visibility = _diffs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Restore works only on rows marked CanRestore, counted among the rows shown.
            var restorable = _shownDiffs.Count(d => d.CanRestore);
            RestoreButton.IsEnabled = restorable > 0;
            // Show in model stays enabled when either the diff view or the last copy has something
            // to select.
            ShowButton.IsEnabled = _shownDiffs.Count > 0 || _lastCopied.Count > 0;

            // E.g. "120 of 4,000 row(s) shown · 95 can be put back".
            FooterText.Text = _diffs.Count == 0
                ? "Load a snapshot to compare."
                : $"{_shownDiffs.Count:N0} of {_diffs.Count:N0} row(s) shown · {restorable:N0} can be put back.";
        }

        private void Diff_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking a row selects the grid's selection in the model, or all shown rows
            // when none are selected.
            Show_Click(sender, null);
        }

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            // The selected grid rows are used if any; otherwise every row currently shown.
            var picked = DiffGrid.SelectedItems.Cast<object>().OfType<PositionDiffRow>().ToList();
            // Rows that cannot be restored are dropped from either set.
            var rows = (picked.Count > 0 ? picked : _shownDiffs).Where(d => d.CanRestore).ToList();

            if (rows.Count == 0)
            {
                MessageBox.Show("Nothing in view can be put back.\n\nOnly elements marked \"Moved\" are restorable. " +
                                "Missing elements no longer exist, and anything whose two ends moved by different amounts " +
                                "was re-routed rather than moved — putting its start back would leave it the wrong length.",
                    "Restore positions", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Largest distance among the rows to be restored, in metres, shown in the
            // confirmation.
            var furthest = rows.Max(d => d.DistanceM);
            if (MessageBox.Show($"Move {rows.Count:N0} element(s) back to their recorded coordinates?\n\n" +
                                $"The furthest has drifted {furthest:0.###} m.\n\n" +
                                "Revit's own Undo reverses this.",
                    "Confirm restore", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Returns counts of restored and skipped elements and notes.
                var (restored, skipped, notes) = _positions.RestorePositions(_doc, rows);

                // Recompares against the stored snapshot so the grid and dashboard show the new
                // positions.
                _diffs = _positions.ComparePositions(_doc, _snapshot);
                ApplyDiffFilter();
                UpdateDashboard();

                var msg = $"Put back: {restored:N0}" + (skipped > 0 ? $"\nSkipped: {skipped:N0}" : "");
                if (notes.Count > 0) msg += "\n\nNotes:\n" + string.Join("\n", notes.Take(12));

                MessageBox.Show(msg, "Restore positions", MessageBoxButton.OK,
                    skipped > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            finally { Mouse.OverrideCursor = null; }
        }

        // --- dashboard -----------------------------------------------------

        private void UpdateDashboard()
        {
            // Every count is taken from _diffs, so with no snapshot all are 0.
            var tracked = _diffs.Count;
            var unchanged = _diffs.Count(d => d.Status == PositionStatus.Unchanged);
            var moved = _diffs.Count(d => d.Status == PositionStatus.Moved);
            var levelChanged = _diffs.Count(d => d.Status == PositionStatus.LevelChanged);
            var missing = _diffs.Count(d => d.Status == PositionStatus.Missing);

            KpiTracked.Text = $"{tracked:N0} tracked";
            KpiUnchanged.Text = $"{unchanged:N0} unchanged";
            // Level changes are counted together with moves in this figure and in the donut.
            KpiMoved.Text = $"{moved + levelChanged:N0} moved";
            KpiMissing.Text = $"{missing:N0} missing";
            KpiCopied.Text = $"{_lastCopied.Count:N0} copied this session";

            // 0 when there are no diffs, since Max would throw on an empty list.
            var furthest = _diffs.Count == 0 ? 0.0 : _diffs.Max(d => d.DistanceM);
            // Anything under half a millimetre reads "furthest 0 m".
            KpiFurthest.Text = furthest < 0.0005 ? "furthest 0 m" : $"furthest {furthest:0.###} m";

            // Three slices: unchanged, moved plus level changed, and missing.
            DonutChart.Draw(DonutCanvas, new List<(int, HealthSeverity)>
            {
                (unchanged, HealthSeverity.Pass),
                (moved + levelChanged, HealthSeverity.Warning),
                (missing, HealthSeverity.Critical)
            });
            // The centre figure is everything not unchanged, or "—" before a snapshot is loaded.
            DonutBigText.Text = tracked == 0 ? "—" : (moved + levelChanged + missing).ToString("N0");
            DonutSubText.Text = tracked == 0 ? "no snapshot" : "need attention";

            // The legend entries carry their severity, which Legend_Click turns back into a status
            // filter.
            DonutLegend.ItemsSource = new List<HealthChartBar>
            {
                new HealthChartBar { Severity = HealthSeverity.Pass, Label = $"{unchanged:N0} unchanged" },
                new HealthChartBar { Severity = HealthSeverity.Warning, Label = $"{moved:N0} moved" },
                new HealthChartBar { Severity = HealthSeverity.Critical, Label = $"{missing:N0} missing" }
            };

            // One bar per category with anything moved, level-changed or missing; rows without a
            // category group under "(no category)". Bars are sorted by count and only the 20
            // largest are kept.
            var bars = _diffs
                .Where(d => d.Status == PositionStatus.Moved || d.Status == PositionStatus.LevelChanged || d.Status == PositionStatus.Missing)
                .GroupBy(d => string.IsNullOrEmpty(d.Category) ? "(no category)" : d.Category)
                .Select(g => new HealthChartBar
                {
                    SectionTitle = g.Key,
                    Label = g.Key,
                    Detail = $"furthest {g.Max(d => d.DistanceM):0.###} m",
                    Value = g.Count(),
                    Severity = g.Any(d => d.Status == PositionStatus.Missing) ? HealthSeverity.Critical : HealthSeverity.Warning
                })
                .OrderByDescending(b => b.Value)
                .Take(20)
                .ToList();

            // Bar lengths are relative to the largest bar, e.g. counts 12 and 6 give fractions 1.0
            // and 0.5.
            var max = bars.Count == 0 ? 0 : bars.Max(b => b.Value);
            // Guarded against a zero maximum, which gives every bar length 0.
            foreach (var b in bars)
                b.BarFraction = max <= 0 ? 0.0 : (double)b.Value / max;

            // When there are no bars the empty message says whether a snapshot is missing or
            // nothing moved.
            CategoryBars.ItemsSource = bars;
            CategoryBarsEmpty.Visibility = bars.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The text is set even when hidden.
            CategoryBarsEmpty.Text = _diffs.Count == 0
                ? "Load a snapshot on the Positions tab to see this."
                : "Nothing has moved — every tracked element is where it was.";
        }

        private void Legend_Click(object sender, MouseButtonEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is HealthChartBar bar)) return;

            // Pass maps to "Unchanged", Critical to "Missing" and every other severity to "Moved".
            var status = bar.Severity == HealthSeverity.Pass ? "Unchanged"
                : bar.Severity == HealthSeverity.Critical ? "Missing"
                : "Moved";
            SelectStatus(status);
            // The category filter is reset to "All" so only the status narrows the list.
            if (CategoryFilterCombo.Items.Count > 0) CategoryFilterCombo.SelectedIndex = 0;
            ApplyDiffFilter();
            MainTabs.SelectedIndex = 1;
        }

        private void CategoryBar_Click(object sender, MouseButtonEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is HealthChartBar bar)) return;

            SelectStatus("All");
            // Shows every status for the clicked category; if the name is not in the filter list,
            // the current category selection stays.
            if (CategoryFilterCombo.ItemsSource is List<string> items)
            {
                // Matched ignoring case, the same way the filter list was deduplicated.
                var i = items.FindIndex(s => string.Equals(s, bar.SectionTitle, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) CategoryFilterCombo.SelectedIndex = i;
            }
            ApplyDiffFilter();
            MainTabs.SelectedIndex = 1;
        }

        private void SelectStatus(string status)
        {
            // Selects the first combo item whose text equals the status; nothing changes when none
            // does.
            foreach (ComboBoxItem item in StatusFilterCombo.Items)
            {
                if (item.Content as string == status)
                {
                    StatusFilterCombo.SelectedItem = item;
                    return;
                }
            }
        }

        private void Show_Click(object sender, RoutedEventArgs e)
        {
            List<ElementId> ids;
            // The first tab shows the last copy's elements, any other tab the diff rows.
            if (MainTabs.SelectedIndex == 0)
            {
                ids = _lastCopied;
            }
            else
            {
                // Grid selection wins; with none, every shown row is used, minus rows without a
                // valid id.
                var picked = DiffGrid.SelectedItems.Cast<object>().OfType<PositionDiffRow>().ToList();
                ids = (picked.Count > 0 ? picked : _shownDiffs)
                    .Where(d => d.Id != null && d.Id != ElementId.InvalidElementId)
                    .Select(d => d.Id)
                    .ToList();
            }

            // Nothing is selected in the model when the list is empty.
            if (ids.Count == 0)
            {
                MessageBox.Show("Nothing to show.", "Show in Model", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The footer shows the selection helper's summary.
            FooterText.Text = ElementSelection.SelectElements(_uidoc, ids).Summary();
        }

        /// <summary>Lets the footer text repaint between targets of a long copy.</summary>
        private void PumpUi()
        {
            // Invoking an empty action at Render priority makes the dispatcher process queued
            // rendering first, so the footer text set just before shows; any failure is ignored.
            try { Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.Render); }
            catch { }
        }
    }
}
