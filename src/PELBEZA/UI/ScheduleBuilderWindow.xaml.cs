/*
 * A WPF dialog that works on a Revit document to create and manage schedules. Ticking categories
 * in the left list drives one tab per category through SyncTabsWithSelection, and BuildOrGetTab
 * builds each tab once and keeps it in a cache keyed by category id. After every selection or
 * field change, UpdateCreateFooter recomputes which tabs can be created. Other handlers hand off
 * to services for connectivity reports, a multi-category cost-code schedule, and bulk renames or
 * Excel export of existing schedules. The last created ids and the last rename snapshot are kept
 * for a one-step Undo.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using PELBEZA.Models;
using WallSplitting;
using ElementPlacement;
using CadWallImport;
using Autodesk.Revit.DB;
using Microsoft.Win32;

namespace PELBEZA.UI
{
    public partial class ScheduleBuilderWindow : System.Windows.Window
    {
        /// <summary>
        /// Revit document that every service call in this window works against; when it is null,
        /// the constructor skips loading categories and existing schedules.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Service used for per-category field lookup, creating, deleting, renaming, listing and
        /// exporting schedules.
        /// </summary>
        private readonly ScheduleService _service = new ScheduleService();
        /// <summary>
        /// Builds only the single multi-category schedule in MultiCatButton_Click.
        /// </summary>
        private readonly ElementPlacement.ScheduleBuilder _multi = new ElementPlacement.ScheduleBuilder();
        /// <summary>
        /// Used here only for CollectCategories, which supplies the category list.
        /// </summary>
        private readonly SheetExporter _catService = new SheetExporter();

        /// <summary>
        /// Full category list; the IsSelected flag on these items decides which tabs exist, while
        /// the search box only narrows what CategoryList shows and never removes items from this
        /// list.
        /// </summary>
        private List<SheetCategoryItem> _allCats = new List<SheetCategoryItem>();
        /// <summary>
        /// Bound to CategoryTabs; holds one tab per ticked category, with new tabs appended at the
        /// end.
        /// </summary>
        private readonly ObservableCollection<CategoryScheduleTab> _tabs = new ObservableCollection<CategoryScheduleTab>();
        /// <summary>
        /// Keyed by Category.Id.IntegerValue, so unticking and re-ticking a category brings back
        /// the same tab with its ticked fields, filters and sort levels; only RefreshCats_Click
        /// clears it.
        /// </summary>
        private readonly Dictionary<int, CategoryScheduleTab> _tabCache = new Dictionary<int, CategoryScheduleTab>();

        /// <summary>
        /// Bound to ExistingList and rebuilt as a whole by RefreshExisting after any change to the
        /// model's schedules.
        /// </summary>
        private readonly ObservableCollection<ExistingScheduleItem> _existing = new ObservableCollection<ExistingScheduleItem>();

        // Track schedules we created this session (for Undo)
        private List<ElementId> _lastCreatedScheduleIds = new List<ElementId>();
        // Track existing schedule renames this session (for Undo)
        private List<(ElementId id, string oldName)> _lastExistingRenameSnapshot = new List<(ElementId, string)>();

        // True once InitializeComponent() has run. Checkboxes built from XAML can fire
        // Checked/Unchecked during that call, before the constructor has set up what these handlers use.
        private bool _isInitialized;

        // Add-to-selection mode for the discipline preset buttons. Off by default so a preset cleanly
        // replaces the selection; on, the preset just ticks its categories and leaves the rest alone.
        private bool _presetAddMode;

        public ScheduleBuilderWindow(Document doc)
        {
            InitializeComponent();

            // Window icon from the embedded bitmap.
            Icon = AppIcon.Source;

            _doc = doc;

            // Collections are bound before they are filled, so loading below populates the visible
            // controls directly.
            CategoryTabs.ItemsSource = _tabs;
            ExistingList.ItemsSource = _existing;

            if (_doc != null)
            {
                LoadCategories();
                RefreshExisting();
            }

            // Set only after loading, so handlers that check this flag ignore any events raised up
            // to this point.
            _isInitialized = true;
            // With no tabs yet, this shows "Tick categories on the left" and leaves the create
            // button disabled.
            UpdateCreateFooter();
        }

        // "← Hub" button — close this dialog
        private void BackButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        // Compose a report name from the shared connectivity prefix/suffix and the report's Name box,
        // falling back to the default report name when the box is empty.
        private string ComposeConnName(System.Windows.Controls.TextBox box, string fallback)
        {
            // Prefix and suffix are trimmed, and a Name box that is empty or whitespace falls back
            // to the default; for example, prefix "A-", an empty box and fallback "X" give "A-X".
            string prefix = (ConnPrefixBox.Text ?? "").Trim();
            string suffix = (ConnSuffixBox.Text ?? "").Trim();
            string raw = string.IsNullOrWhiteSpace(box.Text) ? fallback : box.Text.Trim();
            return prefix + raw + suffix;
        }

        private void CreateConnButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only ticked reports get a name; an unticked report passes null to ExportReport.
            bool wantPipes    = ConnPipesCheck.IsChecked == true;
            bool wantFittings = ConnPipeFittingsCheck.IsChecked == true;
            bool wantDuctAcc  = ConnDuctAccCheck.IsChecked == true;
            bool wantEquip    = ConnEquipCheck.IsChecked == true;

            // Stops early with an orange message so the export is never started with nothing
            // requested.
            if (!wantPipes && !wantFittings && !wantDuctAcc && !wantEquip)
            {
                ConnStatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                ConnStatusText.Text = "Tick at least one report to create.";
                return;
            }

            string pipesName    = wantPipes    ? ComposeConnName(ConnPipesName,    "PELBEZA · Pipes → Equipment")          : null;
            string fittingsName = wantFittings ? ComposeConnName(ConnFittingsName, "PELBEZA · Pipe Fittings → Equipment") : null;
            string ductName     = wantDuctAcc  ? ComposeConnName(ConnDuctName,     "PELBEZA · Duct Accessories → Duct")    : null;
            string equipName    = wantEquip    ? ComposeConnName(ConnEquipName,    "PELBEZA · Equipment → Served")         : null;

            RunConnectivity("Working…", pipesName, fittingsName, ductName, equipName, false,
                "Nothing to create.");
        }

        private void RefreshConnButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Refresh takes all four names regardless of the tick boxes and relies on onlyExisting
            // = true, so only schedules already present under these names are rebuilt.
            string pipesName    = ComposeConnName(ConnPipesName,    "PELBEZA · Pipes → Equipment");
            string fittingsName = ComposeConnName(ConnFittingsName, "PELBEZA · Pipe Fittings → Equipment");
            string ductName     = ComposeConnName(ConnDuctName,     "PELBEZA · Duct Accessories → Duct");
            string equipName    = ComposeConnName(ConnEquipName,    "PELBEZA · Equipment → Served");

            RunConnectivity("Refreshing…", pipesName, fittingsName, ductName, equipName, true,
                "No existing connectivity schedules found for these names — use Create first.");
        }

        // Shared progress / warning / error handling around ScheduleExporter.
        // onlyExisting = true → rebuild only the schedules that already exist, leaving the rest.
        private void RunConnectivity(string busyText, string pipesName, string fittingsName, string ductName, string equipName, bool onlyExisting, string emptyMessage)
        {
            // The radio choice is forwarded to ExportReport as its isSystem flag.
            bool isSystem = ConnSystemRadio.IsChecked == true;

            // The count is only an estimate from four categories. Above 8000 the user must
            // confirm; for 9000 elements the prompt reads "about 9,000", formatted with the
            // current culture.
            int approxCount = ApproxConnectivityElementCount();
            if (approxCount > 8000)
            {
                System.Windows.MessageBoxResult cont = System.Windows.MessageBox.Show(
                    $"This will process about {approxCount:N0} MEP elements and may take a little while" +
                    " — Revit will be busy until it finishes.\n\nContinue?",
                    "PELBEZA — Large model",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);
                if (cont != System.Windows.MessageBoxResult.Yes) return;
            }

            // Both buttons are disabled and the wait cursor is set before the synchronous export;
            // the finally block restores them even when the export throws.
            CreateConnButton.IsEnabled = false;
            RefreshConnButton.IsEnabled = false;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            // Busy text uses the InfoAccent brush from resources; on failure the catch block
            // switches the text to OrangeRed.
            ConnStatusText.Foreground = (System.Windows.Media.Brush)FindResource("InfoAccent");
            ConnStatusText.Text = busyText;

            try
            {
                var svc = new ScheduleExporter();
                string warn = svc.ExportReport(_doc, _doc.Application, isSystem, pipesName, fittingsName, ductName, onlyExisting, equipName);

                // An empty or whitespace return from ExportReport means there was nothing to
                // report, so the caller's emptyMessage is shown instead.
                ConnStatusText.Text = string.IsNullOrWhiteSpace(warn) ? emptyMessage : warn;
                // Reached only on success; the existing-schedules list is reloaded so created or
                // rebuilt reports appear there.
                RefreshExisting();
            }
            catch (System.Exception ex)
            {
                ConnStatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                ConnStatusText.Text = "Failed: " + ex.Message;
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
                CreateConnButton.IsEnabled = true;
                RefreshConnButton.IsEnabled = true;
            }
        }

        /// <summary>Rough size of the model in the categories connectivity is touched in, to warn before a long run.</summary>
        private int ApproxConnectivityElementCount()
        {
            // Any exception while collecting a category counts that category as zero, so the
            // estimate itself never throws.
            int Count(BuiltInCategory bic)
            {
                try
                {
                    // WhereElementIsNotElementType limits the count to placed instances, leaving
                    // out types.
                    return new FilteredElementCollector(_doc)
                        .OfCategory(bic).WhereElementIsNotElementType().GetElementCount();
                }
                catch { return 0; }
            }

            // Pipes + pipe fittings + duct accessories + mechanical equipment.
            return Count(BuiltInCategory.OST_PipeCurves)
                 + Count(BuiltInCategory.OST_PipeFitting)
                 + Count(BuiltInCategory.OST_DuctAccessory)
                 + Count(BuiltInCategory.OST_MechanicalEquipment);
        }

        // Build once, then filter the view from the cached set while searching.
        private void LoadCategories()
        {
            // Replaces _allCats with whatever CollectCategories returns, then reapplies the
            // current search text to it.
            _allCats = _catService.CollectCategories(_doc);
            ApplyCatFilter();
            CatCountText.Text = $"{_allCats.Count} categories";
        }

        private void ApplyCatFilter()
        {
            // An empty search shows every category. Otherwise matching is a case-insensitive
            // substring test ("pipe" matches "Pipe Fittings"), and an item with a null Name drops
            // out because null >= 0 is false.
            string q = CatSearchBox?.Text?.Trim() ?? "";
            IEnumerable<SheetCategoryItem> filtered = _allCats;
            if (!string.IsNullOrEmpty(q))
                filtered = filtered.Where(c => c.Name?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);

            // A materialised list is given to ItemsSource so later changes to the query source do
            // not re-run the filter.
            CategoryList.ItemsSource = filtered.ToList();
        }

        private void CatSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            ApplyCatFilter();
        }

        private void RefreshCats_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Tabs and cache are both emptied after reloading, so the next selection change
            // rebuilds tabs and reads their fields from the model again.
            LoadCategories();
            _tabs.Clear();
            // The cache is keyed by category id only; clear it so tabs are rebuilt from the refreshed model.
            _tabCache.Clear();
            NoCatHint.Visibility = System.Windows.Visibility.Visible;
            UpdateCreateFooter();
        }

        // ------------------------------------------------------------
        // Multi-category schedule — one schedule across the default category set,
        // built from a starter set of the fields Revit offers.
        // ------------------------------------------------------------
        private void MultiCatButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The status text is set before the field read, which can take time on a large model.
            MultiCatStatus.Text = "Reading available fields…";

            var available = _multi.GetSchedulableFields(_doc);
            if (available.Count == 0)
            {
                MultiCatStatus.Text = "Revit offered no multi-category fields in this model.";
                return;
            }

            // Default starter set: Category (+ Family and Type, when offered) + Count +
            // first available cost-code field + a couple of commonly-useful ones. Column
            // order is the array order below, not Revit's offering order.
            string[] preferred = { "Category", "Family and Type", "Type Name", "Family", "Count", "QUANT_CostCode", "Cost Code", "CostCode", "Comments", "Mark", "Level" };
            var chosen = new List<ScheduleFieldItem>();
            // Columns follow the preferred array order. Each name is matched case-insensitively
            // against the offered fields, and the Contains check stops the same field object from
            // being added twice.
            foreach (var name in preferred)
            {
                var hit = available.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                if (hit != null && !chosen.Contains(hit)) chosen.Add(hit);
            }
            if (!chosen.Any(f => f.Name.Equals("Category", StringComparison.OrdinalIgnoreCase)))
            {
                var cat = available.FirstOrDefault(f => f.Name.Equals("Category", StringComparison.OrdinalIgnoreCase));
                if (cat != null) chosen.Insert(0, cat);
            }
            // When none of the preferred names is offered, the first offered field becomes the
            // only column, so the schedule always has at least one.
            if (chosen.Count == 0) chosen.Add(available[0]);

            // The sort field is the first chosen column whose name contains "cost" in any case,
            // such as QUANT_CostCode; it is null when no chosen column matches.
            string sortField = chosen.FirstOrDefault(f =>
                f.Name.IndexOf("cost", StringComparison.OrdinalIgnoreCase) >= 0)?.Name;

            // Prefix and suffix are used as typed, without trimming or a null fallback.
            string name_ = PrefixBox.Text + "Cost Codes - all categories" + SuffixBox.Text;

            // Confirm before creating — mirrors "Create Selected / Create all" on the drawn-tab builder.
            var confirm = System.Windows.MessageBox.Show(
                $"This will create “{name_}” with {chosen.Count} column(s):\n\n" +
                string.Join(", ", chosen.Select(f => f.Name)) + "\n\nContinue?",
                "Confirm Create", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            if (confirm != System.Windows.MessageBoxResult.Yes)
                return;

            // The schedule is itemized with totals over the category set
            // ElementPlacement.ScheduleBuilder.DefaultCategories.
            var result = _multi.CreateFieldSchedule(_doc, chosen,
                ElementPlacement.ScheduleBuilder.DefaultCategories, name_,
                sortField, itemized: true, showTotals: true);

            // A Created of 0 means nothing was created. In that case the first entry in Names, if
            // any, holds the reason.
            if (result.Created == 0)
            {
                MultiCatStatus.Text = result.Names.Count > 0
                    ? result.Names[0]
                    : "The schedule could not be created.";
                return;
            }

            // On success, entries in Names are notes rather than reasons: their count goes on the
            // status line and the full text is shown in a dialog below.
            string colList = string.Join(", ", chosen.Select(f => f.Name));
            MultiCatStatus.Text = $"Created “{name_}” - {chosen.Count} column(s): {colList}"
                + (result.Names.Count > 0 ? $"  ·  {result.Names.Count} note(s)" : "");

            if (result.Names.Count > 0)
                System.Windows.MessageBox.Show(string.Join(Environment.NewLine, result.Names),
                    "Multi-category schedule — notes", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

            // The multi-category schedule is not tracked for Undo.
            RefreshExisting();
        }

        private void SelectNoCats_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Unticking every category makes SyncTabsWithSelection remove all tabs, but their
            // cached state stays in _tabCache.
            foreach (var c in _allCats) c.IsSelected = false;
            SyncTabsWithSelection();
            UpdateCreateFooter();
        }

        private void CategoryCheck_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Ignored until construction has finished, because checkboxes can fire while the
            // window is still being built.
            if (!_isInitialized) return;
            SyncTabsWithSelection();
            UpdateCreateFooter();
        }

        /// <summary>
        /// Brings _tabs in line with the ticked categories while keeping tabs that stay ticked in
        /// place.
        /// </summary>
        private void SyncTabsWithSelection()
        {
            var selectedIds = new HashSet<int>(
                _allCats.Where(c => c.IsSelected).Select(c => c.Category.Id.IntegerValue));

            // Remove tabs for unticked categories
            for (int i = _tabs.Count - 1; i >= 0; i--)
            {
                if (!selectedIds.Contains(_tabs[i].Category.Category.Id.IntegerValue))
                    _tabs.RemoveAt(i);
            }

            // Read after the removals, so only tabs that are still ticked count as already
            // present.
            var existingIds = new HashSet<int>(_tabs.Select(t => t.Category.Category.Id.IntegerValue));
            CategoryScheduleTab newest = null;
            // New tabs are added in _allCats order. For example, with A and B ticked and tabs [A,
            // C], C is removed, B is added, and B becomes the selected tab.
            foreach (var cat in _allCats.Where(c => c.IsSelected && !existingIds.Contains(c.Category.Id.IntegerValue)))
            {
                var tab = BuildOrGetTab(cat);
                _tabs.Add(tab);
                newest = tab;
            }

            NoCatHint.Visibility = _tabs.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // When nothing new was added, the tab the user is on stays selected.
            if (newest != null)
                CategoryTabs.SelectedItem = newest;
        }

        private CategoryScheduleTab BuildOrGetTab(SheetCategoryItem cat)
        {
            int key = cat.Category.Id.IntegerValue;
            // A cache hit returns the same instance, so earlier ticks, filters, sort levels and
            // the edited name come back unchanged.
            if (_tabCache.TryGetValue(key, out var cached))
                return cached;

            List<ScheduleFieldItem> fields;
            try
            {
                // The wait cursor covers only the field lookup; finally resets it even when
                // GetSchedulableFields throws, and the exception then continues to the caller.
                Mouse.OverrideCursor = Cursors.Wait;
                fields = _service.GetSchedulableFields(_doc, cat.Category.Id);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            var tab = new CategoryScheduleTab
            {
                Category     = cat,
                ScheduleName = cat.Name,
            };
            foreach (var f in fields) tab.Fields.Add(f);

            // Both refreshes run once the fields are in; RefreshFieldOptions is called again after
            // every change to field ticks in this window.
            tab.RefreshFieldOptions();
            tab.RefreshFilteredFields();
            _tabCache[key] = tab;
            return tab;
        }

        private void FieldCheck_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The checkbox's Tag carries its owning tab; any other sender or tag is ignored.
            if (!(sender is System.Windows.Controls.CheckBox cb)) return;
            if (cb.Tag is CategoryScheduleTab tab)
            {
                tab.RefreshFieldOptions();
                // The footer is updated because a tick changes the tab's SelectedFieldCount, which
                // decides whether the tab can be created.
                UpdateCreateFooter();
            }
        }

        // Tick the same fields on every other drawn category's Fields tab — saves re-ticking the
        // same basics (Count, Comments, QUANT_CostCode, …) on every category.
        private void ApplyFieldsToAllTabs_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The button's Tag carries the source tab whose ticked field names are copied.
            if (!(sender is System.Windows.FrameworkElement btn) || !(btn.Tag is CategoryScheduleTab source))
                return;

            var pickedNames = source.Fields.Where(f => f.IsSelected).Select(f => f.Name).ToList();
            if (pickedNames.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "Tick the fields you want on this category first.",
                    "Nothing to copy", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var others = _tabs.Where(t => !ReferenceEquals(t, source)).ToList();
            if (others.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "This is the only category selected — tick more categories on the left first.",
                    "Nothing to copy to", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // The preview lists at most eight names; with ten picked it shows eight and ", … +2
            // more".
            var confirm = System.Windows.MessageBox.Show(
                $"Tick these {pickedNames.Count} field(s) on the other {others.Count} categor(ies)?\n\n" +
                "    " + string.Join(", ", pickedNames.Take(8)) +
                (pickedNames.Count > 8 ? $", … +{pickedNames.Count - 8} more" : "") +
                "\n\nFields already ticked there stay ticked.",
                "Apply fields to all categories", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            // Names match without regard to case. Fields are only ticked, never unticked, so
            // existing ticks on the target tabs survive.
            var pick = new HashSet<string>(pickedNames, StringComparer.OrdinalIgnoreCase);
            var skipped = new List<string>();   // fields a category doesn't actually offer a column for
            foreach (var tab in others)
            {
                var have = new HashSet<string>(tab.Fields.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
                foreach (var f in tab.Fields)
                    if (pick.Contains(f.Name)) f.IsSelected = true;

                // Picked names missing from a tab's field list are collected per category so the
                // user can see what was skipped.
                var unavailable = pickedNames.Where(n => !have.Contains(n)).ToList();
                if (unavailable.Count > 0)
                    skipped.Add($"{tab.Category.Name}: {string.Join(", ", unavailable)}");

                tab.RefreshFieldOptions();
                tab.RefreshFilteredFields();
            }
            UpdateCreateFooter();

            // The skipped list shows at most 15 category lines, and the icon becomes a warning
            // when anything was skipped.
            var sb = new System.Text.StringBuilder($"Applied to {others.Count} categor(ies).");
            if (skipped.Count > 0)
                sb.Append("\n\nNot available on some categories (Revit doesn't offer them there):\n" +
                          string.Join("\n", skipped.Take(15)));
            System.Windows.MessageBox.Show(sb.ToString(),
                "Apply fields to all categories", System.Windows.MessageBoxButton.OK,
                skipped.Count > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);
        }

        // ------------------------------------------------------------
        // Discipline presets — tick a whole set of categories at once.
        // ------------------------------------------------------------
        private void ToggleAddMode_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Changes only how later preset clicks treat categories outside the preset; the
            // current ticks are not touched.
            _presetAddMode = !_presetAddMode;
            AddModeButton.Content = _presetAddMode ? "✓ Adding to selection" : "+ Add to selection";
        }

        private void DisciplinePreset_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The Tag holds the discipline key; a missing tag or a key not in
            // CategoriesByDiscipline returns without changing anything.
            string key = (sender as System.Windows.FrameworkElement)?.Tag as string;
            if (string.IsNullOrEmpty(key)) return;

            if (!CategoryMapper.CategoriesByDiscipline.TryGetValue(key, out var members)) return;

            // Every category that is in the preset gets ticked, whether or not it was already there.
            var memberIds = new HashSet<int>(members.Select(b => (int)b));
            // Counts only preset categories present in _allCats, so a preset with no category in
            // this model leaves it at zero.
            int ticked = 0;
            foreach (var cat in _allCats)
            {
                bool inPreset = memberIds.Contains(cat.Category.Id.IntegerValue);
                if (inPreset)
                {
                    cat.IsSelected = true;
                    ticked++;
                }
                else if (!_presetAddMode)
                {
                    // Replace mode: anything outside the preset drops out of the selection.
                    cat.IsSelected = false;
                }
            }

            SyncTabsWithSelection();
            UpdateCreateFooter();

            // In replace mode a zero count also means every category has just been unticked.
            if (ticked == 0)
            {
                System.Windows.MessageBox.Show(
                    $"No {key} categories are present in this model.",
                    "Nothing to tick", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }

        private void SelectAllTabFields_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.FrameworkElement btn)) return;
            if (btn.Tag is CategoryScheduleTab tab)
            {
                // Ticks every field on the tab, then refreshes its options and the footer as a
                // manual tick would.
                foreach (var f in tab.Fields) f.IsSelected = true;
                tab.RefreshFieldOptions();
                UpdateCreateFooter();
            }
        }

        private void SelectNoTabFields_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.FrameworkElement btn)) return;
            if (btn.Tag is CategoryScheduleTab tab)
            {
                // Unticking everything sets the tab's selected count to zero, so the footer stops
                // counting it as creatable.
                foreach (var f in tab.Fields) f.IsSelected = false;
                tab.RefreshFieldOptions();
                UpdateCreateFooter();
            }
        }

        // Filters
        private void AddFilter_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.FrameworkElement btn)) return;
            if (btn.Tag is CategoryScheduleTab tab)
            {
                // A FieldOptions count of one or less is treated as "no fields ticked yet", and
                // the message is shown instead of adding a row.
                if (tab.FieldOptions.Count <= 1)
                {
                    System.Windows.MessageBox.Show(
                        "Check at least one field in the Fields tab first — filters can only reference fields already added to the schedule.",
                        "No fields yet", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }
                // A new row starts on the first option that is not "(none)".
                tab.Filters.Add(new ScheduleFilterRow { FieldName = tab.FieldOptions.FirstOrDefault(n => n != "(none)") });
            }
        }

        private void RemoveFilter_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.FrameworkElement btn)) return;
            if (btn.Tag is ScheduleFilterRow row)
            {
                // A row does not record its tab, so each tab's filter list is searched for this
                // exact row object.
                var tab = _tabs.FirstOrDefault(t => t.Filters.Contains(row));
                tab?.Filters.Remove(row);
            }
        }

        private void AddSortLevel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.FrameworkElement btn)) return;
            if (btn.Tag is CategoryScheduleTab tab)
            {
                if (tab.FieldOptions.Count <= 1)
                {
                    System.Windows.MessageBox.Show(
                        "Check at least one field in the Fields tab first — sorting can only reference fields already added to the schedule.",
                        "No fields yet", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }
                // New sort levels stop at four, matching the limit stated in the message.
                if (tab.SortLevels.Count >= 4)
                {
                    System.Windows.MessageBox.Show(
                        "Revit allows at most 4 sort/group levels per schedule.",
                        "Limit reached", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }
                // New sort levels start on the first option that is not "(none)", the same as new
                // filter rows.
                tab.SortLevels.Add(new ScheduleSortLevel { FieldName = tab.FieldOptions.FirstOrDefault(n => n != "(none)") });
            }
        }

        private void RemoveSortLevel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.FrameworkElement btn)) return;
            if (btn.Tag is ScheduleSortLevel row)
            {
                // As with filters, the owning tab is found by searching each tab's SortLevels for
                // this row.
                var tab = _tabs.FirstOrDefault(t => t.SortLevels.Contains(row));
                tab?.SortLevels.Remove(row);
            }
        }

        private void UpdateCreateFooter()
        {
            int tabsCount = _tabs.Count;
            SelectedCatText.Text = $"{tabsCount} categor{(tabsCount == 1 ? "y" : "ies")} selected";

            // A tab can be created when it has at least one ticked field and a non-blank name;
            // CreateSchedulesButton_Click uses the same rule. For example, three tabs with one
            // lacking fields give "Ready to create 2 schedule(s)".
            int validCount = _tabs.Count(t => t.SelectedFieldCount > 0 && !string.IsNullOrWhiteSpace(t.ScheduleName));
            CreateSchedulesButton.IsEnabled = validCount > 0;
            CreateFooterText.Text = tabsCount == 0       ? "Tick categories on the left"
                                  : validCount == 0      ? "Check at least one field in a category's Fields tab, and give it a Schedule Name"
                                  : $"Ready to create {validCount} schedule(s)";
        }

        private void CreateSchedulesButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The footer's rule is applied again here, so only qualifying tabs are sent and the
            // rest are silently left out.
            var valid = _tabs.Where(t => t.SelectedFieldCount > 0 && !string.IsNullOrWhiteSpace(t.ScheduleName)).ToList();
            if (valid.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "Each schedule needs at least one ticked field in its Fields tab and a Schedule Name.",
                    "Nothing to create", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // Prefix and suffix are applied untrimmed around each tab's ScheduleName, as the
            // confirmation summary shows.
            string prefix = PrefixBox.Text ?? "";
            string suffix = SuffixBox.Text ?? "";

            var summary = string.Join("\n", valid.Select(t => $"  • {prefix}{t.ScheduleName}{suffix}  ({t.Category.Name})"));
            var confirm = System.Windows.MessageBox.Show(
                $"This will create {valid.Count} schedule(s):\n\n{summary}\n\nContinue?",
                "Confirm Create", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            RoutingState result;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                result = _service.CreateSchedules(_doc, valid, prefix, suffix);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // Remember the new schedules for Undo
            if (result.ElementIds.Count > 0)
            {
                _lastCreatedScheduleIds = result.ElementIds;
                UndoCreateButton.IsEnabled = true;
            }

            RefreshExisting();

            // Created is reported out of the tabs that were valid.
            string msg = $"Created: {result.Created} of {valid.Count}";
            if (result.Names.Count > 0)
                msg += "\n\nWarnings:\n" + string.Join("\n", result.Names);
            System.Windows.MessageBox.Show(msg, "Schedules created", System.Windows.MessageBoxButton.OK,
                result.Names.Count > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);
        }

        private void UndoCreateButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_lastCreatedScheduleIds.Count == 0)
            {
                System.Windows.MessageBox.Show("Nothing to undo.", "Undo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // Deletes the remembered ids; the count and warnings come back from the service.
            var (deleted, warnings) = _service.DeleteSchedules(_doc, _lastCreatedScheduleIds);
            // Cleared whatever the result, so a second Undo reports "Nothing to undo."
            _lastCreatedScheduleIds = new List<ElementId>();
            UndoCreateButton.IsEnabled = false;
            RefreshExisting();

            string msg = $"Deleted: {deleted} schedule(s)";
            if (warnings.Count > 0) msg += "\n\nWarnings:\n" + string.Join("\n", warnings);
            System.Windows.MessageBox.Show(msg, "Undo", System.Windows.MessageBoxButton.OK,
                warnings.Count > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);
        }

        // ------------------------------------------------------------
        // EXISTING SCHEDULES (tab 2)
        // ------------------------------------------------------------
        private void RefreshExisting_Click(object sender, System.Windows.RoutedEventArgs e) => RefreshExisting();

        private void RefreshExisting()
        {
            // Cleared and refilled from the model, so the list and its count always match the
            // document after an operation.
            _existing.Clear();
            foreach (var item in _service.GetExistingSchedules(_doc)) _existing.Add(item);
            ExistingCountText.Text = $"{_existing.Count} schedules";
        }

        private void CheckAllExisting_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Changes only the IsSelected flags; nothing in the model changes until a rename or
            // export action runs.
            foreach (var i in _existing) i.IsSelected = true;
        }

        private void UncheckAllExisting_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (var i in _existing) i.IsSelected = false;
        }

        /// <summary>
        /// Shows the message when nothing is ticked but still returns the empty list, so callers
        /// must check Count themselves.
        /// </summary>
        private System.Collections.Generic.List<ExistingScheduleItem> RequireExistingSelection()
        {
            var selected = _existing.Where(s => s.IsSelected).ToList();
            if (selected.Count == 0)
                System.Windows.MessageBox.Show("Tick one or more schedules first.",
                    "Nothing selected", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return selected;
        }

        private void ApplyBulkNameOp(Func<string, string> transform, string opLabel)
        {
            var selected = RequireExistingSelection();
            if (selected.Count == 0) return;

            // Old names are captured before any rename so Undo can restore them.
            var snapshot = selected.Select(s => (s.Id, s.Name)).ToList();
            // The transform is applied to each current name; the preview below shows at most eight
            // old → new pairs.
            var renames = selected.Select(s => (s.Id, transform(s.Name))).ToList();

            var preview = snapshot.Zip(renames, (o, r) => $"  • {o.Name} → {r.Item2}").ToList();
            var confirm = System.Windows.MessageBox.Show(
                $"This will rename {renames.Count} schedule(s):\n\n{string.Join("\n", preview.Take(8))}" +
                (preview.Count > 8 ? $"\n  … +{preview.Count - 8} more" : "") + "\n\nContinue?",
                "Confirm Rename", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            var (renamed, warnings) = _service.RenameSchedules(_doc, renames);
            // The snapshot replaces the previous one only when at least one rename succeeded, and
            // it holds every selected schedule, including any the service did not rename.
            if (renamed > 0)
            {
                _lastExistingRenameSnapshot = snapshot;
                UndoExistingRenameButton.IsEnabled = true;
            }
            RefreshExisting();

            string msg = $"{opLabel}: {renamed} of {selected.Count}";
            if (warnings.Count > 0) msg += "\n\nWarnings:\n" + string.Join("\n", warnings);
            System.Windows.MessageBox.Show(msg, opLabel, System.Windows.MessageBoxButton.OK,
                warnings.Count > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);
        }

        private void UndoExistingRenameButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_lastExistingRenameSnapshot.Count == 0)
            {
                System.Windows.MessageBox.Show("Nothing to undo.", "Undo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // Undo feeds the saved (id, old name) pairs back through RenameSchedules, then clears
            // them so it can run only once.
            var (restored, warnings) = _service.RenameSchedules(_doc, _lastExistingRenameSnapshot);
            _lastExistingRenameSnapshot = new List<(ElementId, string)>();
            UndoExistingRenameButton.IsEnabled = false;
            RefreshExisting();

            string msg = $"Restored: {restored} name(s)";
            if (warnings.Count > 0) msg += "\n\nWarnings:\n" + string.Join("\n", warnings);
            System.Windows.MessageBox.Show(msg, "Undo", System.Windows.MessageBoxButton.OK,
                warnings.Count > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);
        }

        private void ApplyExistingPrefix_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string prefix = ExistingPrefixBox.Text ?? "";
            if (string.IsNullOrEmpty(prefix))
            {
                System.Windows.MessageBox.Show("Type a prefix first.", "Nothing to do", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // An empty prefix is refused above; for example, "X-" applied to "Doors" gives
            // "X-Doors".
            ApplyBulkNameOp(name => prefix + name, "Prefix applied");
        }

        private void ApplyExistingSuffix_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string suffix = ExistingSuffixBox.Text ?? "";
            if (string.IsNullOrEmpty(suffix))
            {
                System.Windows.MessageBox.Show("Type a suffix first.", "Nothing to do", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // Appends the suffix to each ticked name; for example, "_v2" applied to "Doors" gives
            // "Doors_v2".
            ApplyBulkNameOp(name => name + suffix, "Suffix applied");
        }

        private void ApplyFindReplace_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string find = FindBox.Text ?? "";
            if (string.IsNullOrEmpty(find))
            {
                System.Windows.MessageBox.Show("Type text to find first.", "Nothing to do", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            string replace = ReplaceBox.Text ?? "";
            // string.Replace is ordinal and case-sensitive and replaces every occurrence; an empty
            // replacement deletes the found text. For example, "Old" → "New" turns "Old Doors Old"
            // into "New Doors New".
            ApplyBulkNameOp(name => name.Replace(find, replace), "Find & Replace applied");
        }

        /// <summary>
        /// Unlike the bulk operations, this rename runs without a confirmation dialog.
        /// </summary>
        private void ApplyRename_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var selected = _existing.Where(s => s.IsSelected).ToList();
            if (selected.Count == 0)
            {
                System.Windows.MessageBox.Show("Tick one or more schedules first.", "Nothing selected", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            string newName = RenameToBox.Text?.Trim();
            if (string.IsNullOrEmpty(newName))
            {
                System.Windows.MessageBox.Show("Type a name first.", "Nothing to do", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var snapshot = selected.Select(s => (s.Id, s.Name)).ToList();

            var renames = new List<(ElementId id, string name)>();
            // One ticked schedule gets the name exactly; several get numbered names in list order,
            // such as "Doors 1" and "Doors 2".
            if (selected.Count == 1)
            {
                renames.Add((selected[0].Id, newName));
            }
            else
            {
                for (int i = 0; i < selected.Count; i++)
                    renames.Add((selected[i].Id, $"{newName} {i + 1}"));
            }

            var (renamed, warnings) = _service.RenameSchedules(_doc, renames);

            // Remember the old names for Undo
            if (renamed > 0)
            {
                _lastExistingRenameSnapshot = snapshot;
                UndoExistingRenameButton.IsEnabled = true;
            }

            RefreshExisting();

            string msg = $"Renamed: {renamed} of {selected.Count}";
            if (warnings.Count > 0)
                msg += "\n\nWarnings:\n" + string.Join("\n", warnings);
            System.Windows.MessageBox.Show(msg, "Rename complete", System.Windows.MessageBoxButton.OK,
                warnings.Count > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);
        }

        private void ExportExisting_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Export takes the ids of the ticked schedules only.
            var ids = _existing.Where(s => s.IsSelected).Select(s => s.Id).ToList();
            if (ids.Count == 0)
            {
                System.Windows.MessageBox.Show("Tick one or more schedules first.", "Nothing selected", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // The default file name carries a timestamp in the form yyyyMMdd_HHmmss.
            var dlg = new SaveFileDialog
            {
                Filter   = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"PELBEZA_Schedules_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };
            // Cancelling the save dialog ends the export without a message.
            if (dlg.ShowDialog() != true) return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                _service.ExportToExcel(_doc, ids, dlg.FileName);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Could not export:\n{ex.Message}", "Export failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                // On failure the method returns after the error dialog; finally still clears the
                // wait cursor.
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            System.Windows.MessageBox.Show($"Exported.\n\nFile:\n{dlg.FileName}",
                "Export complete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
    }
}
