/*
 * Drives a WPF window where the user picks Revit categories, ticks parameters for each category,
 * exports them to an Excel workbook, imports an edited workbook back, and can undo that import.
 * SheetExporter.CollectCategories supplies the category list. Ticking a category adds a
 * CategoryExportTab whose parameter list is read once through CollectParameters and then kept in
 * _tabCache. Every selection change ends in UpdateStatus, which decides whether export is allowed.
 * Import runs in one Revit transaction and keeps the returned change details in _undoSnapshot,
 * which UndoButton_Click later passes to RestoreSnapshot in a second transaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using PELBEZA.Models;
using WallSplitting;

namespace PELBEZA.UI
{
    public partial class SheetXWindow : Window
    {
        /// <summary>
        /// May be null; the constructor then skips loading categories and the window opens with
        /// nothing to tick.
        /// </summary>
        private readonly Autodesk.Revit.DB.Document _doc;

        // Shift-anchor for range selection
        private bool _isInitialized;
        /// <summary>
        /// Last category checkbox the user toggled; a Shift-click sets the range between it and the
        /// new click. It is reset to null whenever the visible list is rebuilt or select-all/none
        /// runs, so an item from an old list cannot anchor a range.
        /// </summary>
        private SheetCategoryItem _lastCatAnchor;

        // Every ticked category becomes its own tab, and each tab gets its own
        // parameter checkbox list. Tabs are kept in a per-category cache so
        // un-ticking and re-ticking a category doesn't re-read Revit.
        private readonly SheetExporter _service = new SheetExporter();
        /// <summary>
        /// Full, unfiltered category list; CategoryList shows only the filtered copy built in
        /// ApplyCatFilter.
        /// </summary>
        private List<SheetCategoryItem>                      _allCats           = new List<SheetCategoryItem>();
        /// <summary>
        /// Bound to CategoryTabs. A tab removed from here stays in _tabCache.
        /// </summary>
        private readonly ObservableCollection<CategoryExportTab> _tabs          = new ObservableCollection<CategoryExportTab>();
        /// <summary>
        /// Keyed by Category.Id.IntegerValue. Entries survive un-ticking and are dropped only by
        /// RefreshCats_Click.
        /// </summary>
        private readonly Dictionary<int, CategoryExportTab>  _tabCache          = new Dictionary<int, CategoryExportTab>();
        /// <summary>
        /// Element, parameter name and value triples taken from the last import's summary.Details.
        /// Replaced by each successful import and emptied after a successful undo.
        /// </summary>
        private List<(ElementId id, string param, string value)> _undoSnapshot = new List<(ElementId, string, string)>();

        public SheetXWindow(Autodesk.Revit.DB.Document doc)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _doc = doc;
            // The tab source is bound before LoadCategories so tabs added later appear at once.
            CategoryTabs.ItemsSource = _tabs;

            if (_doc != null)
            {
                LoadCategories();
            }

            // Set only at the end, so Checked and TextChanged events raised while XAML builds the
            // controls or while loading runs are ignored by the handlers.
            _isInitialized = true;
            // Runs even when _doc is null, which leaves the export button disabled with "0
            // categories selected".
            UpdateStatus();
        }

        // ── Categories ────────────────────────────────────────────────────

        private void LoadCategories()
        {
            _allCats = _service.CollectCategories(_doc);
            ApplyCatFilter();
            // Counts every category, not just the ones the search filter leaves visible.
            CatCountText.Text = $"{_allCats.Count} categories";
        }

        /// <summary>
        /// Rebuilds the category picker list, applying the search-box filter.
        /// Any selection anchor is cleared since the item set has changed.
        /// </summary>
        private void ApplyCatFilter()
        {
            _lastCatAnchor = null;
            // A missing box or blank text gives an empty query, which shows the whole list.
            string q = CatSearchBox?.Text?.Trim() ?? "";
            IEnumerable<SheetCategoryItem> list = _allCats;
            if (!string.IsNullOrEmpty(q))
                list = list.Where(c => c.Name?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            // Materialised as a List so the Shift-range code can index the visible order directly.
            CategoryList.ItemsSource = list.ToList();
        }

        private void CatSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            ApplyCatFilter();
        }

        private void RefreshCats_Click(object sender, RoutedEventArgs e)
        {
            LoadCategories();
            // Clearing the cache as well as the tabs means parameter lists are read again from the
            // model the next time a category is ticked.
            _tabs.Clear();
            _tabCache.Clear();
            NoCatHint.Visibility = Visibility.Visible;
            UpdateStatus();
        }

        private void CategoryCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;

            // The handler is shared by every category checkbox; the item comes from the checkbox's
            // DataContext.
            var toggled = ((sender as CheckBox)?.DataContext as SheetCategoryItem);
            if (toggled == null) return;

            // Shift-click range selection
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _lastCatAnchor != null
                && !ReferenceEquals(_lastCatAnchor, toggled))
            {
                // The range runs over the currently visible, filtered list. An anchor hidden by
                // the filter gives index -1, so no range is applied.
                var items  = (CategoryList.ItemsSource as IEnumerable<SheetCategoryItem>)?.ToList()
                             ?? new List<SheetCategoryItem>();
                int a = items.IndexOf(_lastCatAnchor);
                int b = items.IndexOf(toggled);
                if (a >= 0 && b >= 0)
                {
                    int lo = Math.Min(a, b), hi = Math.Max(a, b);
                    // Copies the clicked box's new state across the range. For example, anchor at
                    // index 2 and a Shift-tick at index 5 set items 2 through 5 to ticked, and a
                    // Shift-untick clears them.
                    bool val = toggled.IsSelected;
                    for (int i = lo; i <= hi; i++) items[i].IsSelected = val;
                }
            }

            _lastCatAnchor = toggled;
            // Syncing after the range update lets every category it changed gain or lose its tab
            // in one pass.
            SyncTabsWithSelection();
            UpdateStatus();
        }

        // ── Select all / none category buttons ───────────────────────────

        private void SelectAllCats_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // Works on _allCats rather than the filtered list, so hidden categories are ticked
                // too. Each newly ticked category may read its parameters, hence the wait cursor.
                foreach (var c in _allCats) c.IsSelected = true;
                SyncTabsWithSelection();
            }
            finally { Mouse.OverrideCursor = null; }
            _lastCatAnchor = null;
            UpdateStatus();
        }

        private void SelectNoCats_Click(object sender, RoutedEventArgs e)
        {
            foreach (var c in _allCats) c.IsSelected = false;
            SyncTabsWithSelection();
            _lastCatAnchor = null;
            UpdateStatus();
        }

        private void ElementIdCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            UpdateStatus();
        }

        // ── Tabs <-> selection ────────────────────────────────────────────

        /// <summary>
        /// Adds a tab for every newly ticked category (builds/loads its
        /// parameter checkbox list once, then caches it) and removes tabs
        /// whose category is no longer ticked.
        /// </summary>
        private void SyncTabsWithSelection()
        {
            // Tabs and categories are matched by integer category id, not by object reference.
            var selected = new HashSet<int>(_allCats.Where(c => c.IsSelected).Select(c => c.Category.Id.IntegerValue));

            // Iterates backwards so RemoveAt does not shift indices still to be visited.
            for (int i = _tabs.Count - 1; i >= 0; i--)
                if (!selected.Contains(_tabs[i].Category.Category.Id.IntegerValue))
                    _tabs.RemoveAt(i);

            var existingIds = new HashSet<int>(_tabs.Select(t => t.Category.Category.Id.IntegerValue));
            CategoryExportTab firstNew = null;
            // New tabs are appended in _allCats order, and firstNew ends up as the last one added.
            foreach (var cat in _allCats.Where(c => c.IsSelected && !existingIds.Contains(c.Category.Id.IntegerValue)))
            {
                var tab = BuildOrGetTab(cat);
                _tabs.Add(tab);
                firstNew = tab;
            }

            NoCatHint.Visibility = _tabs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The tab selection moves only when something was added. Removals leave it to the
            // TabControl.
            if (firstNew != null) CategoryTabs.SelectedItem = firstNew;
        }

        private CategoryExportTab BuildOrGetTab(SheetCategoryItem cat)
        {
            int catId = cat.Category.Id.IntegerValue;
            // A cache hit returns the same tab object, so parameter ticks made earlier are kept.
            if (_tabCache.TryGetValue(catId, out var cached))
                return cached;

            List<SheetParameterItem> paramItems;
            try
            {
                // The finally block restores the cursor even if CollectParameters throws. The
                // exception then propagates and nothing is cached for that category.
                Mouse.OverrideCursor = Cursors.Wait;
                paramItems = _service.CollectParameters(_doc, cat.Category);
            }
            finally { Mouse.OverrideCursor = null; }

            var tab = new CategoryExportTab { Category = cat };
            foreach (var p in paramItems)
                tab.Parameters.Add(p);

            // Each tab is built once and cached, so UpdateStatus is subscribed once per tab and
            // never twice.
            tab.HookSelectionEvents();
            tab.SelectionChanged += UpdateStatus;
            _tabCache[catId] = tab;
            return tab;
        }

        private void ParamCheck_Click(object sender, RoutedEventArgs e) => UpdateStatus();

        private void SelectAllTabParams_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the tab it belongs to; a click from anything else does
            // nothing.
            if ((sender as FrameworkElement)?.Tag is CategoryExportTab tab)
            {
                foreach (var p in tab.Parameters) p.IsSelected = true;
                UpdateStatus();
            }
        }

        private void SelectNoTabParams_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is CategoryExportTab tab)
            {
                foreach (var p in tab.Parameters) p.IsSelected = false;
                UpdateStatus();
            }
        }

        // ── Status / footer ───────────────────────────────────────────────

        private void UpdateStatus()
        {
            int nTabs      = _tabs.Count;
            // Sums ticked parameters over all open tabs.
            int nParams    = _tabs.Sum(t => t.SelectedCount);

            SelectedCatText.Text = $"{nTabs} categorie{(nTabs == 1 ? "" : "s")} selected";
            ParamSelectedText.Text = $"{nParams} parameters selected";

            bool idChecked = ElementIdCheck.IsChecked == true;
            // Export is allowed with zero parameters when Element ID is ticked. For example, 2
            // tabs, 0 parameters and ID ticked enables the button; the same with ID unticked
            // disables it.
            bool canExport = nTabs > 0 && (nParams > 0 || idChecked);
            ExportButton.IsEnabled = canExport;
            FooterSummaryText.Text = nTabs == 0
                ? "Tick one or more categories on the left"
                : (nParams == 0 && !idChecked
                    ? "Tick at least one parameter (or the Element ID option) in at least one tab"
                    : $"Ready to export {nTabs} categorie(s) with {nParams} parameter(s) total");
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            bool includeId = ElementIdCheck.IsChecked == true;
            // Builds one sheet per tab from its ticked parameter names. LinkedParameters holds the
            // ticked ones flagged IsTypeParameter, compared case-insensitively. A tab with no
            // ticked parameters is dropped unless the Element ID column is included.
            var sheets = _tabs.Select(t => new SheetExporter.CategorySelection
            {
                Category         = t.Category.Category,
                ParameterNames   = t.Parameters.Where(p => p.IsSelected).Select(p => p.Name).ToList(),
                LinkedParameters = new HashSet<string>(t.Parameters.Where(p => p.IsSelected && p.IsTypeParameter)
                                              .Select(p => p.Name), StringComparer.OrdinalIgnoreCase),
            }).Where(s => s.ParameterNames.Count > 0 || includeId).ToList();

            // Applies the same rule as UpdateStatus, this time to the built sheet list.
            if (sheets.Count == 0)
            {
                MessageBox.Show("Tick at least one parameter (or the Element ID option) in at least one category tab.",
                    "Nothing to export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title    = "Export category parameters to Excel",
                Filter   = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = sheets.Count == 1 ? $"SheetX_{Sanitize(sheets[0].Category.Name)}.xlsx" : $"SheetX_{sheets.Count}_categories.xlsx",
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                int rows = _service.ExportToWorkbook(_doc, sheets, includeId, dlg.FileName);
                // The wait cursor is cleared before the message box opens. The catch block clears
                // it too, because this path does not use finally.
                Mouse.OverrideCursor = null;
                MessageBox.Show(
                    $"Exported {rows} element row(s) across {sheets.Count} categorie(s), " +
                    $"one worksheet per category{(includeId ? " + Element ID" : "")}.\n\nFile:\n{dlg.FileName}",
                    "Export complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show("Export failed:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title  = "Import edited SheetX Excel file",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx|All files (*.*)|*.*",
            };
            if (dlg.ShowDialog() != true) return;

            if (MessageBox.Show(
                    "This will read every worksheet in the Excel file and write changed parameter values back onto the matching elements (matched by Element ID, per worksheet). Read-only and unmatched cells are skipped.\n\nContinue?",
                    "Confirm import", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            ImportSummary summary;
            List<string> warnings;
            // All writes from ImportWorkbook share one transaction, so an exception rolls every
            // change back together.
            using (var t = new Transaction(_doc, "PELBEZA - SheetX Import"))
            {
                t.Start();
                try
                {
                    summary = _service.ImportWorkbook(_doc, dlg.FileName, out warnings);
                    t.Commit();
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    MessageBox.Show("Import rolled back due to an error:\n" + ex.Message, "Import failed",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // Reached only after a commit. On rollback the method returns early and the previous
            // snapshot stays in place.
            _undoSnapshot = summary.Details.ToList();
            UndoButton.IsEnabled = _undoSnapshot.Count > 0;

            // Skipped cells are grouped by why, with the counts up front.
            var reasons = new List<string>();
            // Each reason line is added only when its counter is above zero.
            if (summary.Failed > 0)
                reasons.Add(summary.Failed +
                    " row(s) had an Element ID cell that is not a whole number — don't edit that column");
            if (summary.Skipped > 0)
                reasons.Add(summary.Skipped + " row(s) name an element that is not in this model — the sheet was " +
                    "exported from a different model, or those elements have been deleted");
            if (summary.Invalid > 0)
                reasons.Add(summary.Invalid + " value(s) had nowhere to go — that element or Type does not carry " +
                    "the column's parameter");
            if (summary.Unmatched > 0)
                reasons.Add(summary.Unmatched + " value(s) are read-only in Revit — they can only be changed where " +
                    "Revit computes them");
            if (summary.Unknown > 0)
                reasons.Add(summary.Unknown + " value(s) were refused by Revit — the detail is in the failures below");

            var sb = new StringBuilder();
            // Prints the summary counters under these labels; the reasons follow, indented under
            // "Skipped".
            sb.Append("Import complete.\n\n")
              .Append($"Rows read: {summary.Bound}\n")
              .Append($"Elements matched: {summary.AlreadyBound}\n")
              .Append($"Values changed: {summary.Rejected}\n")
              .Append($"Skipped: {summary.Total}");
            foreach (var r in reasons)
                sb.Append("\n    ").Append(r);
            if (summary.GetErrors().Count > 0)
            {
                // Shows at most 25 failures. For example, 30 errors give 25 lines plus "… and 5
                // more". Notes are capped the same way at 8.
                sb.Append("\n\nFailures:\n").Append(string.Join("\n", summary.GetErrors().Take(25)));
                if (summary.GetErrors().Count > 25) sb.Append($"\n… and {summary.GetErrors().Count - 25} more.");
            }
            if (summary.GetWarnings().Count > 0)
            {
                sb.Append("\n\nNotes:\n").Append(string.Join("\n", summary.GetWarnings().Take(8)));
                if (summary.GetWarnings().Count > 8) sb.Append($"\n… and {summary.GetWarnings().Count - 8} more.");
            }
            // Uses the warning icon whenever there is at least one error.
            MessageBox.Show(sb.ToString(), "SheetX import", MessageBoxButton.OK,
                summary.GetErrors().Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            if (_undoSnapshot.Count == 0)
            {
                MessageBox.Show("Nothing to undo.", "Undo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show($"This will restore {_undoSnapshot.Count} parameter value(s) changed by the last SheetX import.\n\nContinue?",
                    "Confirm Undo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            int ok, fail;
            // Restoring runs as its own Revit transaction, and RestoreSnapshot reports (ok, fail)
            // counts. On an exception everything rolls back and the snapshot is kept, so undo can
            // be tried again.
            using (var t = new Transaction(_doc, "PELBEZA - Undo SheetX Import"))
            {
                t.Start();
                try
                {
                    (ok, fail) = _service.RestoreSnapshot(_doc, _undoSnapshot);
                    t.Commit();
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    MessageBox.Show("Undo rolled back:\n" + ex.Message, "Undo failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // Cleared only after a commit, so each import can be undone once.
            _undoSnapshot.Clear();
            UndoButton.IsEnabled = false;
            MessageBox.Show($"Undo complete.\n\nRestored: {ok}" + (fail > 0 ? $"\nFailed: {fail}" : ""),
                "Undo done", MessageBoxButton.OK, fail > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }


        private static string Sanitize(string s)
        {
            // Null, empty or whitespace names fall back to "Category".
            if (string.IsNullOrWhiteSpace(s)) return "Category";
            // Every character Windows forbids in file names becomes an underscore.
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
