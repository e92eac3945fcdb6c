/*
 * Runs a WPF window that renames Revit views and sets their browser organization group parameters
 * for one discipline. Construction builds a level-name map from the project, seeds abbreviations
 * from the naming schema, loads the eligible views into a grid of ViewItem rows and resolves their
 * proposed names through ViewNameResolver.ApplyViewMetadata. Grid edits, find-and-replace and
 * Excel import change only the in-memory rows. The apply, prefix/suffix and group buttons write to
 * the model inside one Revit transaction each, keep a snapshot for a single-step undo, then reload
 * every row from the model. Two Excel exports write either a compliance report or an editable
 * sheet that the import reads back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClosedXML.Excel;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using CadWallImport;
using ElementPlacement;
using Microsoft.Win32;

namespace PELBEZA.UI
{
    public partial class BrowserNamingWindow : Window
    {
        /// <summary>
        /// Helper services built once per window; the window calls the Revit queries, the name
        /// resolution and the workbook writing through these three fields.
        /// </summary>
        private readonly CategoryMapper   _familyService = new CategoryMapper();
        private readonly ViewNameResolver _browserService = new ViewNameResolver();
        private readonly SheetWorkbook    _complianceService = new SheetWorkbook();
        private readonly Document _doc;
        /// <summary>
        /// Fixed for the window's lifetime; the back button opens a fresh window rather than
        /// changing this value.
        /// </summary>
        private readonly OptionKind _discipline;

        /// <summary>
        /// Guards the text-changed and selection handlers, which can fire while InitializeComponent
        /// is still building controls; it is set before the header boxes are filled in the
        /// constructor.
        /// </summary>
        private bool _isInitialized;
        private ObservableCollection<ViewItem>  _allViews = new();
        private Dictionary<string, string>      _abbreviations = new();
        private Dictionary<string, string>      _levelNameMap = new();
        /// <summary>
        /// Passed on every resolve together with the level map; this window only hands it over.
        /// </summary>
        private Dictionary<ElementId, string>   _manualLevelOverrides = new();
        /// <summary>
        /// Old values of Major, Minor and Sub-Minor Group per view from the last group apply. A
        /// null entry means that parameter was not touched and must not be restored; an empty
        /// string means it was set but had been blank.
        /// </summary>
        private Dictionary<ElementId, (string Old, string Mid, string Sub)> _groupsUndoSnapshot = new();
        /// <summary>
        /// Replaced wholesale by each rename or prefix/suffix apply, so only the latest batch can
        /// be undone.
        /// </summary>
        private Dictionary<ElementId, string>   _undoSnapshot = new();        // ElementId -> original view name
        /// <summary>
        /// Matched as whole tokens, not as leading text, by ViewNameContainsStageCode.
        /// </summary>
        private static readonly string[] SkipNamePrefixes = { "IFC", "WIP", "SDW" };
        /// <summary>
        /// Counted during loading so the footer can report views left out because of a stage code.
        /// </summary>
        private int _skippedAlreadyStaged;
        /// <summary>
        /// Last row whose checkbox was toggled, passed by ref to GridCheckBoxes.Toggle; cleared on
        /// reload because the rows it could point at are replaced.
        /// </summary>
        private ViewItem? _tickAnchor;

        public BrowserNamingWindow(Document doc, OptionKind discipline)
        {
            InitializeComponent();

            this.Icon = AppIcon.Source;

            _doc        = doc;
            _discipline = discipline;
            _isInitialized = true;

            HeaderEyebrowText.Text = $"PELBEZA · PROJECT BROWSER · {CategoryMapper.GetDisciplineTag(discipline).ToUpperInvariant()}";
            DisciplineAbbrBox.Text = CategoryMapper.GetDisciplineLabel(discipline);

            // A null document leaves the level map empty and skips view loading, so the window
            // opens with an empty grid.
            if (doc != null)
                _levelNameMap = BuildLevelMapFromProject(doc);

            // Seeding comes after the level map and before loading, because LoadViewsFromModel
            // resolves names only when abbreviations already exist.
            SeedAbbreviationsFromSchema();

            if (_doc != null) LoadViewsFromModel();
            // LoadViewsFromModel has already resolved once when abbreviations exist, so this
            // second resolve repeats the same work with the same inputs.
            if (_abbreviations.Count > 0) ResolveAll();
            UpdateStatus();
        }

        private void SeedAbbreviationsFromSchema()
        {
            // Any failure while reading the schema is swallowed, leaving the abbreviations empty
            // so the user can still load a sheet through the browse button.
            try
            {
                NamingSchemaStore.SyncDictionaries();
                var plan = NamingSchemaStore.GetBrowserPlan(CategoryMapper.GetDisciplineLabel(_discipline));
                if (plan == null) return;

                // The warnings output is discarded here; only the browse path shows mapping
                // warnings.
                var dict = _browserService.BuildPlanMappings(plan, out _);
                if (dict.Count == 0) return;

                _abbreviations = dict;
                // Read through a local so a missing label control is tolerated instead of
                // throwing.
                var label = ExcelFileNameText;
                if (label != null) label.Text = plan.SourceSheet + "  (from naming schema)";
            }
            catch { }
        }

        /// <summary>
        /// Maps each project level name to the resolver's normalized form, with keys compared
        /// case-insensitively. Levels are visited in rising elevation, so when two names differ
        /// only in case the lowest level's spelling wins. Blank names are skipped, and a failed
        /// collector query returns whatever was built so far.
        /// </summary>
        private Dictionary<string, string> BuildLevelMapFromProject(Document doc)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation);
                foreach (var l in levels)
                {
                    var name = l.Name?.Trim();
                    if (string.IsNullOrEmpty(name)) continue;
                    if (!map.ContainsKey(name)) map[name] = _browserService.NormalizeViewName(name);
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// True when any token of the name, after upper-casing and splitting on hyphens, spaces and
        /// underscores, equals a stage code. For example "L01-wip_Plan" gives L01, WIP, PLAN and
        /// matches, while "Wiper Plan" gives WIPER, PLAN and does not.
        /// </summary>
        private static bool ViewNameContainsStageCode(string? viewName)
        {
            if (string.IsNullOrWhiteSpace(viewName)) return false;
            var tokens = viewName.ToUpperInvariant().Split(new[] { '-', ' ', '_' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var code in SkipNamePrefixes)
                if (Array.IndexOf(tokens, code) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Rebuilds every row from the model, so all in-memory edits such as manual names and level
        /// segments are lost. Sheets, legends, browsers and schedules are filtered out of the
        /// renamable views, and names carrying a stage code are counted and left out rather than
        /// listed.
        /// </summary>
        private void LoadViewsFromModel()
        {
            _tickAnchor = null;
            _allViews.Clear();
            _skippedAlreadyStaged = 0;
            var views = _familyService.GetRenamableViews(_doc)
                .Where(v => v.ViewType != ViewType.DrawingSheet &&
                            v.ViewType != ViewType.Legend &&
                            v.ViewType != ViewType.ProjectBrowser &&
                            v.ViewType != ViewType.SystemBrowser &&
                            v.ViewType != ViewType.Schedule)
                .ToList();

            foreach (var v in views)
            {
                if (ViewNameContainsStageCode(v.Name)) { _skippedAlreadyStaged++; continue; }
                var item = new ViewItem(v);
                // Any property change on a row, such as ticking its checkbox or editing a name,
                // refreshes the counters and the Apply button state.
                item.PropertyChanged += (s, e) => UpdateStatus();
                _allViews.Add(item);
            }

            // Assigned after the collection is filled; later code sets the source to null first to
            // force a full rebind.
            ViewsGrid.ItemsSource = _allViews;
            UpdateGroupCombos();
            if (_abbreviations.Count > 0) ResolveAll();
        }

        /// <summary>
        /// Fills each group combo with the distinct non-blank values found on the loaded views,
        /// sorted. Distinct uses the default comparer, so "Plans" and "plans" both appear.
        /// </summary>
        private void UpdateGroupCombos()
        {
            MajorGroupCombo.ItemsSource    = _allViews.Select(v => v.MajorGroupRaw).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().OrderBy(s => s).ToList();
            MinorGroupCombo.ItemsSource    = _allViews.Select(v => v.MinorGroupRaw).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().OrderBy(s => s).ToList();
            SubMinorGroupCombo.ItemsSource = _allViews.Select(v => v.SubMinorGroupRaw).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().OrderBy(s => s).ToList();
        }

        /// <summary>
        /// Acts on highlighted grid rows whatever their checkbox state, while the "all" variant
        /// acts only on ticked rows.
        /// </summary>
        private void SetGroupsSelected_Click(object sender, RoutedEventArgs e)
        {
            var targets = ViewsGrid.SelectedItems.Cast<object>().OfType<ViewItem>().ToList();
            if (targets.Count == 0) { MessageBox.Show("Select rows in the grid first.", "No selection", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            ApplyGroupsToViews(targets);
        }

        private void SetGroupsAll_Click(object sender, RoutedEventArgs e)
        {
            ApplyGroupsToViews(_allViews.Where(v => v.IsIncluded).ToList());
        }

        /// <summary>
        /// Writes each filled combo value to the matching text parameter on every target view; a
        /// blank combo leaves that parameter alone. Parameters that are missing or read-only are
        /// skipped, and a view where none could be set counts as skipped. An exception while
        /// setting any parameter rolls back the whole batch.
        /// </summary>
        private void ApplyGroupsToViews(List<ViewItem> targets)
        {
            string? major = MajorGroupCombo.Text?.Trim();
            string? minor = MinorGroupCombo.Text?.Trim();
            string? sub   = SubMinorGroupCombo.Text?.Trim();

            if (string.IsNullOrEmpty(major) && string.IsNullOrEmpty(minor) && string.IsNullOrEmpty(sub))
            { MessageBox.Show("Enter a value in at least one of Major/Minor/Sub-Minor Group.", "Nothing to apply", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            var confirm = MessageBox.Show($"This will set the Browser Organization group parameter(s) you filled in on {targets.Count} view(s).\n\nContinue?",
                "Confirm Apply", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;

            // Built locally and stored only after commit, so a rolled-back apply keeps the earlier
            // group snapshot available for undo.
            var snapshot = new Dictionary<ElementId, (string Old, string Mid, string Sub)>();
            int changed = 0, skippedNoParam = 0;

            using (Transaction tx = new Transaction(_doc, "PELBEZA - Set Browser Organization Groups"))
            {
                tx.Start();
                try
                {
                    foreach (var item in targets)
                    {
                        var v = item.RevitView;
                        // Stay null unless that parameter is actually written, which tells undo
                        // which fields to restore.
                        string oldMajor = null, oldMinor = null, oldSub = null;
                        bool any = false;

                        if (!string.IsNullOrEmpty(major))
                        {
                            var p = v.LookupParameter("Major Group");
                            if (p != null && !p.IsReadOnly) { oldMajor = p.AsString() ?? ""; p.Set(major); any = true; }
                        }
                        if (!string.IsNullOrEmpty(minor))
                        {
                            var p = v.LookupParameter("Minor Group");
                            if (p != null && !p.IsReadOnly) { oldMinor = p.AsString() ?? ""; p.Set(minor); any = true; }
                        }
                        if (!string.IsNullOrEmpty(sub))
                        {
                            var p = v.LookupParameter("Sub-Minor Group");
                            if (p != null && !p.IsReadOnly) { oldSub = p.AsString() ?? ""; p.Set(sub); any = true; }
                        }

                        // A later target with the same ViewId would overwrite the earlier snapshot
                        // entry, but the old values come from the model before this transaction's
                        // writes to the new parameter set.
                        if (any) { snapshot[item.ViewId] = (oldMajor, oldMinor, oldSub); changed++; }
                        else skippedNoParam++;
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

            _groupsUndoSnapshot = snapshot;
            UndoGroupsButton.IsEnabled = snapshot.Count > 0;
            MessageBox.Show($"Done.\n\nUpdated: {changed}" + (skippedNoParam > 0 ? $"\nSkipped (no matching parameter): {skippedNoParam}" : ""),
                "Browser organization updated", MessageBoxButton.OK, MessageBoxImage.Information);
            // Reload discards the in-memory rows and rereads the group values just written.
            Reload();
        }

        /// <summary>
        /// Writes the saved old values back in one transaction, skipping fields stored as null. A
        /// missing view or a throwing parameter counts as failed without stopping the loop. A
        /// parameter that no longer exists is passed over by the null-conditional call and the view
        /// still counts as restored.
        /// </summary>
        private void UndoGroupsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_groupsUndoSnapshot.Count == 0)
            { MessageBox.Show("Nothing to undo.", "Undo", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (MessageBox.Show($"This will restore Browser Organization group values for {_groupsUndoSnapshot.Count} view(s).\n\nContinue?", "Confirm Undo",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

            int restored = 0, failed = 0;
            using (Transaction tx = new Transaction(_doc, "PELBEZA - Undo Browser Organization Groups"))
            {
                tx.Start();
                try
                {
                    foreach (var kvp in _groupsUndoSnapshot)
                    {
                        try
                        {
                            var v = _doc.GetElement(kvp.Key) as View;
                            if (v == null) { failed++; continue; }
                            if (kvp.Value.Old != null) v.LookupParameter("Major Group")?.Set(kvp.Value.Old);
                            if (kvp.Value.Mid != null) v.LookupParameter("Minor Group")?.Set(kvp.Value.Mid);
                            if (kvp.Value.Sub != null) v.LookupParameter("Sub-Minor Group")?.Set(kvp.Value.Sub);
                            restored++;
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
            // Cleared only after commit, so a rolled-back undo can be retried.
            _groupsUndoSnapshot = new Dictionary<ElementId, (string?, string?, string?)>();
            UndoGroupsButton.IsEnabled = false;
            MessageBox.Show($"Undo complete.\n\nRestored: {restored}" + (failed > 0 ? $"\nFailed: {failed}" : ""),
                "Undo done", MessageBoxButton.OK, failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            Reload();
        }

        private void DisciplineAbbrBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-resolves on every keystroke once abbreviations exist, since the discipline text
            // is one input to the proposed names.
            if (!_isInitialized || _abbreviations.Count == 0) return;
            ResolveAll();
        }

        private void BrowseExcelButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title="Select Browser Organization Sheet", Filter="Excel Files (*.xlsx)|*.xlsx" };
            if (!(dlg.ShowDialog() ?? false)) return;

            // The label shows the chosen file name even if parsing fails below.
            ExcelFileNameText.Text = System.IO.Path.GetFileName(dlg.FileName);
            try
            {
                // The worksheet read from the file is the one DescribeCategory returns for this
                // discipline.
                var sourceSheetName = _browserService.DescribeCategory(_discipline);
                // Replaces all current abbreviations, including any seeded from the schema, with
                // the sheet's mappings.
                _abbreviations = _browserService.LoadSheetMappings(dlg.FileName, sourceSheetName, out var warnings);
                if (warnings.Count > 0)
                    MessageBox.Show(string.Join(Environment.NewLine, warnings), "Import warnings", MessageBoxButton.OK, MessageBoxImage.Warning);
                ResolveAll();
                UpdateStatus();
            }
            catch (Exception ex) { MessageBox.Show("Could not read the Excel file:\n" + ex.Message, "Import failed", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Recomputes the metadata on every row from the current abbreviations, level map, level
        /// overrides and trimmed discipline text. The source is reset to null and back so the grid
        /// redraws rows whose values changed.
        /// </summary>
        private void ResolveAll()
        {
            _browserService.ApplyViewMetadata(_allViews.ToList(), _abbreviations, _levelNameMap, _manualLevelOverrides, DisciplineAbbrBox.Text.Trim());
            ViewsGrid.ItemsSource = null;
            ViewsGrid.ItemsSource = _allViews;
            UpdateStatus();
        }

        /// <summary>
        /// Closes this window before showing the picker modally, then opens a new naming window for
        /// the chosen discipline on the same document; cancelling the picker leaves no window open.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            var picker  = new DisciplinePickerWindow();
            if (picker.ShowDialog() == true && picker.SelectedDiscipline.HasValue)
            {
                var naming = new BrowserNamingWindow(_doc, picker.SelectedDiscipline.Value);
                naming.Show();
            }
        }

        /// <summary>
        /// The map is replaced and names re-resolved only when the editor returns true; a cancelled
        /// editor leaves the current map untouched.
        /// </summary>
        private void EditLevelMappingsButton_Click(object sender, RoutedEventArgs e)
        {
            var editor = new LevelMappingEditorWindow(_levelNameMap);
            if (editor.ShowDialog() == true)
            {
                _levelNameMap = editor.UpdatedMappings;
                ResolveAll();
            }
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)      { foreach (var v in _allViews) v.IsIncluded = true; }
        private void DeselectAll_Click(object sender, RoutedEventArgs e)    { foreach (var v in _allViews) v.IsIncluded = false; }
        /// <summary>
        /// Sets the tick on every row, so mapped rows that were ticked become unticked and only
        /// rows without a full mapping stay ticked.
        /// </summary>
        private void SelectIncomplete_Click(object sender, RoutedEventArgs e) { foreach (var v in _allViews) v.IsIncluded = !v.IsMapped; }

        private void ViewsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            UpdatePrefixSuffixPreview();
        }

        /// <summary>
        /// Handles checkbox clicks before the grid's own selection logic. The status is refreshed
        /// only when Toggle reports it handled the click.
        /// </summary>
        private void ViewsGrid_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            if (GridCheckBoxes.Toggle(ViewsGrid, e,
                read: v => v.IsIncluded,
                write: (v, val) => v.IsIncluded = val,
                ref _tickAnchor))
            {
                UpdateStatus();
            }
        }

        /// <summary>
        /// Matches the column by its header text, so the header string here must stay equal to the
        /// one in the grid's markup.
        /// </summary>
        private void ViewsGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            if (e.Column.Header?.ToString() != "New Name (editable)") return;
            if (e.Row.Item is not ViewItem item) return;
            // Seeds the manual name with the computed one so the editor opens on the proposed name
            // instead of a blank cell; an existing manual name is kept.
            if (string.IsNullOrWhiteSpace(item.ManualNewName))
                item.ManualNewName = item.NewName ?? "";
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // A non-blank level segment counts as a pending edit because reloading rebuilds rows
            // from the model and drops it.
            var pending = _allViews.Count(v =>
                !string.IsNullOrWhiteSpace(v.ManualNewName) ||
                !string.IsNullOrWhiteSpace(v.LevelSegment));
            if (pending > 0)
            {
                var confirm = MessageBox.Show($"This will discard {pending} unsaved edit(s) (manual names / level segments) and reload every view from the model.\n\nContinue?",
                    "Discard pending edits?", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.OK) return;
            }
            Reload();
        }

        /// <summary>
        /// Rebuilds rows from the model and refreshes the counters; used after every write to the
        /// model and after undo.
        /// </summary>
        private void Reload()
        {
            LoadViewsFromModel();
            UpdateStatus();
        }

        private void FindReplaceSelected_Click(object sender, RoutedEventArgs e)
        {
            var targets = ViewsGrid.SelectedItems.Cast<object>().OfType<ViewItem>().ToList();
            if (targets.Count == 0) { MessageBox.Show("Select views in the grid first.", "No selection", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            ApplyFindReplace(targets);
        }
        private void FindReplaceAll_Click(object sender, RoutedEventArgs e)
        {
            ApplyFindReplace(_allViews.Where(v => v.IsIncluded).ToList());
        }

        /// <summary>
        /// Edits only the in-memory proposed names; nothing reaches the model until Apply. Matching
        /// is ordinal and case-sensitive, and every occurrence is replaced. For example NewName
        /// "L01-FP-Plan" with find "FP" and replace "GA" becomes the manual name "L01-GA-Plan"; an
        /// empty replacement deletes the found text.
        /// </summary>
        private void ApplyFindReplace(List<ViewItem> targets)
        {
            string find = FindBox.Text;
            string repl = ReplaceBox.Text ?? "";
            if (string.IsNullOrEmpty(find))
            { MessageBox.Show("Enter text to find first.", "Find is empty", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            int applied = 0;
            foreach (var item in targets)
            {
                var cur = item.NewName;
                // Rows with no proposed name are skipped, so views not yet mapped are never given
                // a manual name this way.
                if (string.IsNullOrEmpty(cur) || !cur.Contains(find)) continue;
                item.ManualNewName = cur.Replace(find, repl);
                applied++;
            }
            ViewsGrid.ItemsSource = null;
            ViewsGrid.ItemsSource = _allViews;
            UpdateStatus();
            MessageBox.Show($"Replaced in {applied} view name(s).", "Done", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Clears manual names on all rows, ticked or not, and leaves level segments in place.
        /// </summary>
        private void ResetOverrides_Click(object sender, RoutedEventArgs e)
        {
            var count = _allViews.Count(v => !string.IsNullOrWhiteSpace(v.ManualNewName));
            if (count == 0)
            {
                MessageBox.Show("No overrides to clear.", "Reset Overrides", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var confirm = MessageBox.Show($"This will clear {count} manual override(s) (typed names and Find & Replace results).\n\nContinue?",
                "Confirm Reset", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;

            foreach (var v in _allViews)
                v.ManualNewName = null;

            ViewsGrid.ItemsSource = null;
            ViewsGrid.ItemsSource = _allViews;
            UpdateStatus();
            // Runs after UpdateStatus has rebuilt the footer, so the cleared count is put in front
            // of the fresh summary rather than overwritten.
            FooterSummaryText.Text = $"Cleared {count} override(s). " + FooterSummaryText.Text;
        }

        private void PrefixSuffixBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            UpdatePrefixSuffixPreview();
        }

        /// <summary>
        /// Shows prefix plus OriginalName plus suffix for the selected row, or the first row when
        /// nothing is selected. The null-conditional reads tolerate controls that are not built
        /// yet, and the preview text is not passed through SanitizeViewName.
        /// </summary>
        private void UpdatePrefixSuffixPreview()
        {
            string prefix = PrefixBox?.Text ?? "";
            string suffix = SuffixBox?.Text ?? "";

            var sample = (ViewsGrid?.SelectedItem as ViewItem) ?? _allViews.FirstOrDefault();
            if (sample != null)
            {
                var previewName = prefix + sample.OriginalName + suffix;
                PrefixSuffixPreviewText.Text = previewName;
            }
            else
            {
                PrefixSuffixPreviewText.Text = "—";
            }
        }

        private void ApplyPrefixSuffixSelected_Click(object sender, RoutedEventArgs e)
        {
            var targets = ViewsGrid.SelectedItems.Cast<object>().OfType<ViewItem>().ToList();
            if (targets.Count == 0)
            {
                MessageBox.Show("Select views in the grid first.", "No selection", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            ApplyPrefixSuffix(targets);
        }

        private void ApplyPrefixSuffixAll_Click(object sender, RoutedEventArgs e)
        {
            var targets = _allViews.Where(v => v.IsIncluded).ToList();
            if (targets.Count == 0)
            {
                MessageBox.Show("No included views found. Check the boxes first.", "No selection", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            ApplyPrefixSuffix(targets);
        }

        /// <summary>
        /// Renames views in the model straight away, adding the prefix and suffix to each view's
        /// current Name in the model and passing the result through SanitizeViewName. A name that
        /// Revit refuses is recorded as a failure and the loop goes on; any other exception rolls
        /// back the batch.
        /// </summary>
        private void ApplyPrefixSuffix(List<ViewItem> targets)
        {
            string prefix = PrefixBox.Text;
            string suffix = SuffixBox.Text;

            if (string.IsNullOrEmpty(prefix) && string.IsNullOrEmpty(suffix))
            {
                MessageBox.Show("Enter a Prefix, Suffix, or both first.", "Nothing to apply", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirm = MessageBox.Show($"This will rename {targets.Count} views by adding prefix/suffix to their CURRENT names.\n\nContinue?",
                "Confirm", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;

            // The snapshot holds the names before this transaction, which undo writes back.
            TakeUndoSnapshot(targets.Cast<ViewItem>());

            int renamed = 0;
            var failures = new List<string>();

            using (Transaction tx = new Transaction(_doc, "PELBEZA - Apply Prefix/Suffix to Views"))
            {
                tx.Start();
                try
                {
                    foreach (var item in targets)
                    {
                        try
                        {
                            // For example prefix "[A] " on "Level 1" gives "[A] Level 1", and
                            // sanitizing removes the brackets to give "A Level 1".
                            string newName = SanitizeViewName(prefix + item.RevitView.Name + suffix);
                            item.RevitView.Name = newName;
                            renamed++;
                        }
                        catch (Exception ex)
                        {
                            failures.Add("'" + item.OriginalName + "': " + FirstLine(ex.Message));
                        }
                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    tx.RollBack();
                    // The snapshot was already replaced above, so after a rollback both the new
                    // and the previous undo data are gone and undo is disabled.
                    _undoSnapshot.Clear();
                    UndoButton.IsEnabled = false;
                    MessageBox.Show("Rolled back due to error:\n" + ex.Message, "Apply failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            string msg = $"Done.\n\nRenamed: {renamed}";
            // At most twelve failure lines are listed so the message box stays readable.
            if (failures.Count > 0) msg += $"\nFailed: {failures.Count}\n\n" + string.Join(Environment.NewLine, failures.Take(12));
            MessageBox.Show(msg, "Done", MessageBoxButton.OK, failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            Reload();
        }

        /// <summary>
        /// Counts only ticked rows, except the total, which counts all loaded rows. Ready is mapped
        /// minus already compliant: 10 ticked mapped rows of which 3 are compliant gives 7 ready.
        /// The Apply button is enabled only when ready is above zero.
        /// </summary>
        private void UpdateStatus()
        {
            int mapped   = _allViews.Count(v => v.IsIncluded && v.IsMapped);
            int okAlready = _allViews.Count(v => v.IsIncluded && v.IsAlreadyCompliant);
            int ready    = mapped - okAlready;
            int incomplete  = _allViews.Count(v => v.IsIncluded && !v.IsMapped);
            int total    = _allViews.Count;

            AbbrLoadedText.Text  = $"{_abbreviations.Count} abbreviations loaded";
            ViewsFoundText.Text  = $"{total} views found";
            ReadyText.Text       = $"{ready} ready";
            IncompleteText.Text  = $"{incomplete} incomplete";

            var parts = new List<string> { $"{ready} views ready to rename" };
            if (okAlready > 0) parts.Add($"{okAlready} already correct (skipped)");
            if (incomplete > 0) parts.Add($"{incomplete} still need Level/Scope or abbreviation");
            if (_skippedAlreadyStaged > 0) parts.Add($"{_skippedAlreadyStaged} already carry a stage code (IFC/WIP/SDW) and were left out");
            FooterSummaryText.Text = string.Join(" · ", parts);

            ApplyButton.IsEnabled = ready > 0;
        }

        /// <summary>
        /// Stores each view's current model name, not the row's OriginalName. ToDictionary throws
        /// when two rows share a ViewId.
        /// </summary>
        private void TakeUndoSnapshot(IEnumerable<ViewItem> views)
        {
            _undoSnapshot = views.ToDictionary(v => v.ViewId, v => v.RevitView.Name);
            UndoButton.IsEnabled = _undoSnapshot.Count > 0;
        }

        /// <summary>
        /// Keeps only the text before the first line break, so "Name in use.\r\nDetails" gives
        /// "Name in use.", and null or empty gives an empty string.
        /// </summary>
        private static string FirstLine(string? message)
        {
            if (string.IsNullOrEmpty(message)) return "";
            int cut = message.IndexOfAny(new[] { '\r', '\n' });
            return (cut < 0 ? message : message.Substring(0, cut)).Trim();
        }

        /// <summary>
        /// Removes the listed bracket and punctuation characters, collapses runs of spaces to one
        /// and trims. "A  {B}  " becomes "A B". Null and empty input come back unchanged.
        /// </summary>
        private static string? SanitizeViewName(string? name)
        {
            if (string.IsNullOrEmpty(name)) return name;

            foreach (var ch in new[] { "{", "}", "[", "]", "|", ";", "?", "`", "~", "<", ">" })
                name = name.Replace(ch, "");

            while (name.Contains("  ")) name = name.Replace("  ", " ");
            return name.Trim();
        }

        /// <summary>
        /// Renames ticked rows that are mapped and not already compliant to their proposed names.
        /// The selection matches the ready count shown by UpdateStatus, and per-view failures are
        /// collected without stopping the batch.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            var readyToApply = _allViews
                .Where(v => v.IsIncluded && v.IsMapped && !v.IsAlreadyCompliant)
                .ToList();
            if (readyToApply.Count == 0)
            {
                MessageBox.Show("No views are ready. Either resolve incomplete items, or everything mapped is already named correctly.", "Nothing to apply", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirm = MessageBox.Show($"This will rename {readyToApply.Count} views in the active document.\n\nContinue?",
                "Confirm Apply", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;

            TakeUndoSnapshot(readyToApply);

            int renamed = 0;
            var failures = new List<string>();

            using (Transaction tx = new Transaction(_doc, "PELBEZA - Apply Browser View Naming"))
            {
                tx.Start();
                try
                {
                    foreach (var item in readyToApply)
                    {
                        try
                        {
                            // A null proposed name passes through SanitizeViewName as null, and
                            // the failed assignment is caught below as a per-view failure.
                            item.RevitView.Name = SanitizeViewName(item.NewName)!;
                            renamed++;
                        }
                        catch (Exception ex)
                        {
                            failures.Add("'" + item.OriginalName + "': " + FirstLine(ex.Message));
                        }
                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    tx.RollBack();
                    _undoSnapshot.Clear();
                    UndoButton.IsEnabled = false;
                    MessageBox.Show("Rolled back:\n" + ex.Message, "Apply failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            string msg = $"Done.\n\nRenamed: {renamed}";
            if (failures.Count > 0) msg += $"\nFailed: {failures.Count}\n\n" + string.Join(Environment.NewLine, failures.Take(12));
            MessageBox.Show(msg, "Done", MessageBoxButton.OK, failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            Reload();
        }

        /// <summary>
        /// Writes back the names held in the snapshot from the last rename or prefix/suffix apply.
        /// Views deleted since then and names Revit refuses are listed as failures, and the rest
        /// are restored in the same transaction.
        /// </summary>
        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            if (_undoSnapshot.Count == 0)
            {
                MessageBox.Show("Nothing to undo.", "Undo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirm = MessageBox.Show($"This will restore the original names for {_undoSnapshot.Count} views.\n\nContinue?",
                "Confirm Undo", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;

            int restored = 0;
            var failures = new List<string>();

            using (Transaction tx = new Transaction(_doc, "PELBEZA - Undo Browser View Naming"))
            {
                tx.Start();
                try
                {
                    foreach (var kvp in _undoSnapshot)
                    {
                        try
                        {
                            var view = _doc.GetElement(kvp.Key) as View;
                            if (view == null) { failures.Add("'" + kvp.Value + "': view no longer exists"); continue; }
                            view.Name = kvp.Value;
                            restored++;
                        }
                        catch (Exception ex)
                        {
                            failures.Add("'" + kvp.Value + "': " + FirstLine(ex.Message));
                        }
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

            // Cleared after commit even when some views failed, so a partial undo cannot be
            // repeated.
            _undoSnapshot.Clear();
            UndoButton.IsEnabled = false;

            string msg = $"Undo complete.\n\nRestored: {restored}";
            if (failures.Count > 0) msg += $"\nFailed: {failures.Count}\n\n" + string.Join(Environment.NewLine, failures.Take(12));
            MessageBox.Show(msg, "Undo done", MessageBoxButton.OK, failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            Reload();
        }

        /// <summary>
        /// Writes the current rows to a workbook through SheetWorkbook without opening a
        /// transaction, so the model is not changed. A row counts as compliant when it is mapped;
        /// the expected value is its proposed name.
        /// </summary>
        private void ComplianceReportButton_Click(object sender, RoutedEventArgs e)
        {
            if (_allViews.Count == 0)
            {
                MessageBox.Show("No views loaded.", "Nothing to export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var rows = _allViews.Select(v =>
            {
                var r = new SheetWorkbook.ExportRow();
                r.ElementId = v.ViewId;
                r.TypeName = v.ViewTypeName;
                r.ActualValue = v.OriginalName;
                r.ExpectedValue = v.NewName;
                r.IsCompliant = v.IsMapped;
                return r;
            }).ToList();

            var dlg = new SaveFileDialog
            {
                Title = "Export Browser Naming Compliance Report",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"PELBEZA_ComplianceReport_Views_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };
            if (!(dlg.ShowDialog() ?? false)) return;

            try
            {
                _complianceService.WriteSheets(dlg.FileName, new[] { ("Views", rows) });
                MessageBox.Show("Compliance report exported. Nothing in the model was changed — " +
                    "this is a read-only audit.\n\nFile:\n" + dlg.FileName,
                    "Report exported", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Export failed:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes one row per loaded view with a fixed header row. The import below finds columns
        /// by these header names, not by position, so the header spellings must stay in step with
        /// it.
        /// </summary>
        private void ExportLogButton_Click(object sender, RoutedEventArgs e)
        {
            if (_allViews.Count == 0)
            {
                MessageBox.Show("No views loaded.", "Nothing to export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title    = "Export View Naming to Excel",
                Filter   = "Excel Files (*.xlsx)|*.xlsx",
                FileName = $"PELBEZA_ViewNaming_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };
            if (!(dlg.ShowDialog() ?? false)) return;

            try
            {
                using var workbook = new XLWorkbook();
                var ws = workbook.Worksheets.Add("View Naming");
                var headers = new[] { "OriginalName", "ViewType", "MajorGroup", "SubMinorGroup", "MajorAbbr", "SubMinorAbbr", "LevelSegment", "NewName_Preview" };
                for (int i = 0; i < headers.Length; i++)
                {
                    var cell = ws.Cell(1, i + 1);
                    cell.Value = headers[i];
                    cell.Style.Font.Bold = true;
                    cell.Style.Fill.BackgroundColor = XLColor.FromArgb(0x1F, 0x2A, 0x37);
                    cell.Style.Font.FontColor = XLColor.White;
                }
                // Columns 7 and 8 are LevelSegment and NewName_Preview, marked amber as the
                // columns meant for editing.
                ws.Cell(1, 7).Style.Fill.BackgroundColor = XLColor.FromArgb(0xB3, 0x79, 0x1D);
                ws.Cell(1, 8).Style.Fill.BackgroundColor = XLColor.FromArgb(0xB3, 0x79, 0x1D);

                int row = 2;
                foreach (var v in _allViews)
                {
                    ws.Cell(row, 1).Value = v.OriginalName;
                    ws.Cell(row, 2).Value = v.ViewTypeName;
                    ws.Cell(row, 3).Value = v.MajorGroupRaw;
                    ws.Cell(row, 4).Value = v.SubMinorGroupRaw;
                    ws.Cell(row, 5).Value = v.MajorAbbr;
                    ws.Cell(row, 6).Value = v.SubMinorAbbr;
                    ws.Cell(row, 7).Value = v.LevelSegment ?? "";
                    ws.Cell(row, 8).Value = v.NewName ?? "";
                    ws.Cell(row, 7).Style.Fill.BackgroundColor = XLColor.FromArgb(0xFF, 0xF3, 0xCD);
                    ws.Cell(row, 8).Style.Fill.BackgroundColor = XLColor.FromArgb(0xFF, 0xF3, 0xCD);
                    row++;
                }
                ws.Columns().AdjustToContents();
                workbook.SaveAs(dlg.FileName);

                MessageBox.Show($"Exported {_allViews.Count} views.\n\n" +
                    "Edit the amber columns (LevelSegment, NewName_Preview) in Excel,\n" +
                    "then use 'Import from Excel' to apply your changes.",
                    "Exported", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Export failed:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads edits back from the first worksheet of a workbook into the in-memory rows; nothing
        /// in the model changes until Apply. Only the OriginalName and LevelSegment columns are
        /// required, and the other recognised columns are used when present.
        /// </summary>
        private void ImportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title  = "Import View Naming from Excel",
                Filter = "Excel Files (*.xlsx)|*.xlsx"
            };
            if (!(dlg.ShowDialog() ?? false)) return;

            try
            {
                int updated = 0;
                int skipped = 0;
                var skippedNames = new List<string>();
                using (var workbook = new XLWorkbook(dlg.FileName))
                {
                    var ws = workbook.Worksheets.First();
                    // An empty sheet falls back to row 1, so the data loop below does not run.
                    var lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
                    int colOriginal = -1, colSegment = -1, colMajor = -1, colMid = -1, colNewName = -1, colType = -1;
                    var headerRow = ws.Row(1);
                    int lastCol = headerRow.LastCellUsed()?.Address.ColumnNumber ?? 0;
                    for (int c = 1; c <= lastCol; c++)
                    {
                        // Headers are trimmed and compared in lower case, so "OriginalName" and "
                        // originalname " both match.
                        var h = ws.Cell(1, c).GetString().Trim().ToLowerInvariant();
                        if (h == "originalname") colOriginal = c;
                        else if (h == "viewtype") colType = c;
                        else if (h == "levelsegment") colSegment = c;
                        else if (h == "majorabbr") colMajor = c;
                        else if (h == "subminorabbr") colMid = c;
                        else if (h == "newname_preview") colNewName = c;
                    }
                    if (colOriginal < 0 || colSegment < 0)
                    {
                        MessageBox.Show("Could not find 'OriginalName' and 'LevelSegment' columns.\nPlease import a file that was exported by PELBEZA.", "Import failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Rows match views by original name, ignoring case, not by ElementId, so a
                    // view renamed since the export is skipped. Views sharing a name are told apart
                    // by the ViewType column when present, else the first one is used.
                    var byName = _allViews.GroupBy(v => v.OriginalName, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
                    for (int r = 2; r <= lastRow; r++)
                    {
                        string origName = ws.Cell(r, colOriginal).GetString().Trim();
                        // Rows with a blank original name are ignored without being counted as
                        // skipped.
                        if (string.IsNullOrWhiteSpace(origName)) continue;
                        if (!byName.TryGetValue(origName, out var matches)) { skipped++; skippedNames.Add(origName); continue; }
                        string typeName = colType > 0 ? ws.Cell(r, colType).GetString().Trim() : "";
                        var vi = matches.FirstOrDefault(m => string.Equals(m.ViewTypeName, typeName, StringComparison.OrdinalIgnoreCase)) ?? matches[0];
                        string seg = ws.Cell(r, colSegment).GetString().Trim();
                        // Blank cells never clear existing values; they only leave the row as it
                        // was.
                        if (!string.IsNullOrWhiteSpace(seg)) vi.LevelSegment = seg;
                        if (colNewName > 0)
                        {
                            string manual = ws.Cell(r, colNewName).GetString().Trim();
                            string planned = vi.NewName;
                            // The manual name is set only when the cell differs from the current
                            // proposed name, compared case-sensitively, so an unedited export row
                            // does not turn into an override.
                            if (!string.IsNullOrWhiteSpace(manual) && manual != planned)
                                vi.ManualNewName = manual;
                        }
                        if (colMajor > 0)
                        {
                            string maj = ws.Cell(r, colMajor).GetString().Trim();
                            if (!string.IsNullOrWhiteSpace(maj)) vi.MajorAbbr = maj;
                        }
                        if (colMid > 0)
                        {
                            string mid = ws.Cell(r, colMid).GetString().Trim();
                            if (!string.IsNullOrWhiteSpace(mid)) vi.SubMinorAbbr = mid;
                        }
                        // Every matched row counts as updated, even when all its optional cells
                        // were blank.
                        updated++;
                    }
                }

                // Rebinding redraws the edited rows, and UpdateStatus refreshes the counters and
                // the Apply button.
                ViewsGrid.ItemsSource = null;
                ViewsGrid.ItemsSource = _allViews;
                UpdateStatus();

                string summary = $"Updated: {updated} view(s).";
                // The skipped list shows the first five names and a count of the rest.
                if (skipped > 0) summary += $"\n\n{skipped} row(s) in the workbook name a view this model no longer has " +
                    "— it was renamed or deleted since the export:\n  " +
                    string.Join("\n  ", skippedNames.Take(5)) +
                    (skippedNames.Count > 5 ? $"\n  ...and {skippedNames.Count - 5} more." : "");
                MessageBox.Show(summary, "Import complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Import failed:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
