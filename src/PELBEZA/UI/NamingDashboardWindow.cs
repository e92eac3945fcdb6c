/*
 * Builds a read-only naming audit of the open Revit model. The constructor picks a header, a
 * default discipline code and a category mapping source, then RunScan gathers families, family
 * types and system types through CategoryMapper and wraps each as an item that proposes a name. A
 * per-category tick list narrows those full lists into scoped lists. Every figure is recomputed
 * from the scoped lists, so RescopeAndRedraw can refresh the chart, breakdown, item grid, baseline
 * comparison and excluded note without touching the model. Levels, worksets, views, templates,
 * sheets and materials are checked separately against the loaded schema, and results export to
 * Excel or PNG.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alignment;
using CadWallImport;
using ElementPlacement;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PELBEZA.Models;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;

namespace PELBEZA.UI
{
    /// <summary>
    /// Main window for compliance checking against the naming standard.
    /// </summary>
    public partial class NamingDashboardWindow : Window
    {
        /// <summary>
        /// _doc is null when no UIDocument was passed in; the constructor then skips its first
        /// scan.
        /// </summary>
        private readonly UIDocument? _uidoc;
        private readonly Document?   _doc;
        /// <summary>
        /// The chosen discipline drives the header text, the default discipline code, which mapping
        /// source is loaded, every CategoryMapper query and the export file names.
        /// </summary>
        private readonly OptionKind _discipline;
        /// <summary>
        /// Queries the model for the discipline's families, symbols and system types, and yields
        /// the leading category code that AssignIfMatch looks up.
        /// </summary>
        private readonly CategoryMapper       _familyService   = new CategoryMapper();
        /// <summary>
        /// Reads category mappings from a user-chosen .xlsx sheet; used only by
        /// BrowseExcelButton_Click.
        /// </summary>
        private readonly CategoryMappingReader _excelService   = new CategoryMappingReader();
        /// <summary>
        /// Writes the exported report sections and reads a previously exported report back in as
        /// the baseline.
        /// </summary>
        private readonly SheetWorkbook _complianceService = new SheetWorkbook();

        /// <summary>
        /// Unfiltered results of the latest scan, rebuilt by every RunScan. The category tick list
        /// counts these, and UpdateExcludedNote compares them with the scoped lists.
        /// </summary>
        private List<FamilyItem>     _allFamilies = new List<FamilyItem>();
        private List<TypeItem>       _allTypes    = new List<TypeItem>();
        private List<SystemTypeItem> _allSystemTypes = new List<SystemTypeItem>();

        /// <summary>
        /// Scoped subsets holding only items whose category is ticked. The chart, breakdown, item
        /// table, baseline comparison and Excel export all read these lists, never the full ones.
        /// </summary>
        private List<FamilyItem>     _families    = new List<FamilyItem>();
        private List<TypeItem>       _types       = new List<TypeItem>();
        private List<SystemTypeItem> _systemTypes = new List<SystemTypeItem>();

        // Every distinct parent category present in the model, each with an inclusion flag. The union
        // of all three scanned kinds. Ticks survive rescans by name.
        private readonly ObservableCollection<CategoryFilterItem> _categoryItems = new ObservableCollection<CategoryFilterItem>();

        /// <summary>
        /// Mappings that item codes are matched against. The constructor fills this from the schema
        /// or the built-in tables, and an Excel import replaces it. For mechanical or electrical
        /// with no schema categories it starts empty, so no guesses match until a sheet is
        /// imported.
        /// </summary>
        private ObservableCollection<CategoryMapping> _categoryMappings = new ObservableCollection<CategoryMapping>();

        // Schema targets beyond families, types and system families that the coverage table audits.
        private static readonly SchemaTarget[] OtherTargets =
        {
            SchemaTarget.Levels, SchemaTarget.Worksets, SchemaTarget.Views,
            SchemaTarget.ViewTemplates, SchemaTarget.Sheets, SchemaTarget.Materials,
        };

        /// <summary>
        /// One row of the schema coverage grid: one schema target, the label of its first
        /// convention, and how many names in the model satisfy at least one of its conventions.
        /// </summary>
        private class SchemaCoverageRow
        {
            public string? Target { get; set; }
            public string? Convention { get; set; }
            public int Total { get; set; }
            public int Conforming { get; set; }
            /// <summary>
            /// Derived rather than stored, so it always equals Total minus Conforming.
            /// </summary>
            public int Failing => Total - Conforming;
            /// <summary>
            /// Integer division truncates. For example, 2 conforming of 3 gives 200 / 3 = 66, shown
            /// as "66%". A zero total shows a dash instead of dividing by zero.
            /// </summary>
            public string PercentText => Total == 0 ? "—" : ((Conforming * 100) / Total).ToString() + "%";
            /// <summary>
            /// Holds one example of a failing name with its first problem, a note when the model
            /// has none of this kind, or stays empty when everything conforms.
            /// </summary>
            public string? FirstIssue { get; set; }
        }

        // One row in the per-kind breakdown table — counts of items that are already compliant, need
        // renaming (mapped, but not compliant), or have no matching category mapping at all.
        private class BreakdownRow
        {
            /// <summary>
            /// Label must match a ScopeCombo item's text exactly, because
            /// Breakdown_SelectionChanged selects the scope by comparing the two.
            /// </summary>
            public string Label { get; set; } = "";
            public int Compliant { get; set; }
            public int NeedsRename { get; set; }
            public int Unmapped { get; set; }
            /// <summary>
            /// Total is derived from the three counts. They come from disjoint conditions, so it
            /// equals the number of scoped items of that kind.
            /// </summary>
            public int Total => Compliant + NeedsRename + Unmapped;
        }

        /// <summary>
        /// Builds the window for one discipline. InitializeComponent must run before the header,
        /// code boxes and mapping label are set, and the initial scan runs last so it sees the
        /// prefilled code boxes.
        /// </summary>
        public NamingDashboardWindow(UIDocument uidoc, OptionKind discipline)
        {
            InitializeComponent();
            Icon = AppIcon.Source;

            _uidoc = uidoc;
            _doc = uidoc?.Document;
            _discipline = discipline;

            string headerText; string defaultDisciplineCode;
            // Any discipline value not listed falls through to the mechanical header and the "HV"
            // code. This is the same mapping DefaultDisciplineCode returns when the discipline box
            // is left blank.
            switch (discipline)
            {
                case OptionKind.StandardAlt: headerText = "PELBEZA · QA/QC · ELECTRICAL";    defaultDisciplineCode = "ELC"; break;
                case OptionKind.Extended:    headerText = "PELBEZA · QA/QC · STRUCTURAL";    defaultDisciplineCode = "ST";  break;
                case OptionKind.ExtendedAlt: headerText = "PELBEZA · QA/QC · ARCHITECTURE";  defaultDisciplineCode = "AR";  break;
                default:                     headerText = "PELBEZA · QA/QC · MECHANICAL";    defaultDisciplineCode = "HV";  break;
            }
            HeaderEyebrowText.Text = headerText;
            DisciplineCodeBox.Text = defaultDisciplineCode;
            // The owner box is prefilled from saved user settings. RunScan writes the box's value
            // back, so the next window opens with it.
            OwnerCodeBox.Text = UserSettings.Owner;

            // The loaded schema's categories for this discipline come first; architecture and
            // structure otherwise fall back to the built-in tables.
            string coverageSection = CategoryMapper.GetDisciplineLabel(_discipline);
            // Schema categories take precedence for every discipline. When the schema has any, the
            // Excel browse button is hidden and the label reports the schema file and category
            // count.
            var schemaCategories = NamingSchemaStore.GetCategoryMappings(coverageSection);
            if (schemaCategories.Count > 0)
            {
                foreach (var m in schemaCategories) _categoryMappings.Add(m);
                // Resolving the schema path is wrapped so a failure only leaves the file name
                // blank in the label instead of stopping the window from opening.
                string fileName = ""; try { fileName = System.IO.Path.GetFileName(NamingSchemaStore.SchemaPath()); } catch { }
                BrowseExcelButton.Visibility = Visibility.Collapsed;
                ExcelFileNameText.Text = $"{fileName} · {schemaCategories.Count} {coverageSection} categories (from your schema)";
            }
            else if (_discipline == OptionKind.ExtendedAlt)
            {
                // Architecture with no schema categories falls back to the coded built-in table,
                // and structure to the other built-in table. The browse button is hidden in both
                // cases.
                foreach (var m in CategoryMapper.BuildCodedCategoryMappings()) _categoryMappings.Add(m);
                BrowseExcelButton.Visibility = Visibility.Collapsed;
                ExcelFileNameText.Text = "Built-in (no file needed)";
            }
            else if (_discipline == OptionKind.Extended)
            {
                foreach (var m in CategoryMapper.BuildCategoryMappings()) _categoryMappings.Add(m);
                BrowseExcelButton.Visibility = Visibility.Collapsed;
                ExcelFileNameText.Text = "Built-in (no file needed)";
            }

            // The first scan runs only when a document exists. Without one, every list stays empty
            // until Refresh is pressed.
            if (_doc != null) RunScan();
        }

        /// <summary>
        /// Replaces the mappings from a chosen sheet, then rescans so every item's category guess
        /// uses the new table. The mappings are cleared only after the read returns, so a file that
        /// throws leaves the previous mappings in place, although the label already shows the new
        /// file name.
        /// </summary>
        private void BrowseExcelButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog { Title = "Select Category Mapping Sheet", Filter = "Excel Files (*.xlsx)|*.xlsx" };
            if (ofd.ShowDialog() != true) return;

            ExcelFileNameText.Text = System.IO.Path.GetFileName(ofd.FileName);
            try
            {
                var mappings = _excelService.ReadCategoryMappings(ofd.FileName, out var warnings);
                _categoryMappings.Clear();
                // Imported mappings are sorted by category name. Because AssignIfMatch takes the
                // first code match, this order decides which mapping wins when two share a code.
                foreach (var m in mappings.OrderBy(m => m.CategoryName)) _categoryMappings.Add(m);

                // Warnings are shown but do not stop the import; the rescan still runs with
                // whatever mappings were read.
                if (warnings.Count > 0)
                    MessageBox.Show(string.Join(Environment.NewLine, warnings), "Import warnings",
                        MessageBoxButton.OK, MessageBoxImage.Warning);

                RunScan();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not read the Excel file:\n" + ex.Message, "Import failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Refresh performs a full rescan, which also picks up edits made to the owner and
        /// discipline code boxes since the last scan.
        /// </summary>
        private void RefreshButton_Click(object sender, RoutedEventArgs e) => RunScan();

        /// <summary>
        /// Scans the model, restoring whatever categories the user had already been working through —
        /// a rescan after an export or a rename must not throw away an hour of category triage.
        /// New categories default to ticked, so a fresh model still gets a complete first picture.
        /// </summary>
        private bool _scanning;

        /// <summary>
        /// Reads the code boxes once, rebuilds all three item lists from the model, restores
        /// category ticks, applies the scope, guesses categories, and then redraws every panel in a
        /// fixed order.
        /// </summary>
        private void RunScan()
        {
            // A blank owner box falls back to the literal "CLI". The trimmed value is saved to
            // user settings before the items are built.
            string ownerCode = string.IsNullOrWhiteSpace(OwnerCodeBox.Text) ? "CLI" : OwnerCodeBox.Text.Trim();
            UserSettings.SetOriginatorAndOwner(null, ownerCode);
            // A blank discipline box falls back to the discipline's default code. A non-blank box
            // is trimmed and used as typed.
            string disciplineCode = !string.IsNullOrWhiteSpace(DisciplineCodeBox.Text) ? DisciplineCodeBox.Text.Trim() : DefaultDisciplineCode(_discipline);
            bool isExtended = CategoryMapper.UsesSecondaryDiscipline(_discipline);
            bool isArch = _discipline == OptionKind.ExtendedAlt;

            // While this flag is set, RescopeAndRedraw returns immediately, so tick changes raised
            // during the rebuild do not redraw half-built lists. The flag is cleared after the
            // last panel update.
            _scanning = true;
            // The lambdas capture these local strings, so items built here keep this scan's owner
            // and discipline codes. Edits to the boxes only take effect after another scan.
            // Families receive only the owner code.
            _allFamilies    = _familyService.GetFamiliesByDiscipline(_doc, _discipline).Select(f => new FamilyItem(f, () => ownerCode)).ToList();
            _allTypes       = _familyService.GetFamilySymbols(_doc, _discipline)       .Select(s => new TypeItem(s, () => disciplineCode, () => ownerCode, isExtended, isArch)).ToList();
            _allSystemTypes = _familyService.GetTypesByDiscipline(_doc, _discipline)   .Select(p => new SystemTypeItem(p.Item1, p.Item2, () => disciplineCode, () => ownerCode, isExtended, isArch)).ToList();

            // BuildCategoryItems must run first because ApplyCategoryScope reads the ticks it
            // restores. The category guesses below loop over every scanned item, so items in
            // categories ticked later already carry their guess.
            BuildCategoryItems();
            // The scoped lists hold references to the same item objects as the full lists, so
            // category guesses assigned to the full lists below also appear on the scoped items.
            ApplyCategoryScope();

            // Guess each item's category from its leading code, the same rule for all three kinds.
            foreach (var item in _allFamilies)
            {
                // Each family's category code comes from CategoryMapper for this discipline. A
                // blank or unmatched code leaves SelectedCategory as it was built.
                string code = _familyService.GetFamilyCategoryName(item.RevitFamily, _discipline);
                AssignIfMatch(code, c => item.SelectedCategory = c);
            }
            foreach (var item in _allTypes)
            {
                string code = _familyService.GetSymbolCategoryName(item.RevitType, _discipline);
                AssignIfMatch(code, c => item.SelectedCategory = c);
            }
            foreach (var item in _allSystemTypes)
            {
                // System types are looked up by their SystemKind rather than by an element's
                // category.
                string code = _familyService.LookupTypeName(item.SystemKind, _discipline);
                AssignIfMatch(code, c => item.SelectedCategory = c);
            }

            // The panels are drawn after the guesses so the item rows and export rows carry
            // category names. Schema coverage is refreshed here only, because category ticks do
            // not affect it.
            RedrawChart();
            UpdateBreakdownTable();
            BuildItemRows();
            UpdateBaselineComparison();
            UpdateExcludedNote();
            UpdateSchemaCoverage();
            _scanning = false;
        }

        // ---------------------------------------------------------------
        // Schema coverage — beyond the dedicated families/types/system types
        // ---------------------------------------------------------------

        /// <summary>Names of every element of the given kind in the model, blank names dropped.</summary>
        private List<string> NamesFor(SchemaTarget target)
        {
            // Collects the names of every element of one schema target. Any exception from a
            // collector is swallowed and leaves the list empty, so that target then reads as
            // having nothing in the model.
            var names = new List<string>();
            try
            {
                switch (target)
                {
                    case SchemaTarget.Levels:
                        names = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Select(e => e.Name).ToList();
                        break;
                    // Worksets are collected only from workshared documents, and only user
                    // worksets. A non-workshared model yields an empty list.
                    case SchemaTarget.Worksets:
                        if (_doc.IsWorkshared)
                            names = new FilteredWorksetCollector(_doc).OfKind(WorksetKind.UserWorkset).Select(w => w.Name).ToList();
                        break;
                    case SchemaTarget.Views:
                        // Views exclude templates and sheets, since ViewSheet derives from View.
                        // Those are counted under their own targets instead, so no name is audited
                        // twice.
                        names = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                            .Where(v => !v.IsTemplate && !(v is ViewSheet)).Select(v => v.Name).ToList();
                        break;
                    case SchemaTarget.ViewTemplates:
                        names = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                            .Where(v => v.IsTemplate).Select(v => v.Name).ToList();
                        break;
                    case SchemaTarget.Sheets:
                        names = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                            .Select(v => v.Name).ToList();
                        break;
                    case SchemaTarget.Materials:
                        names = new FilteredElementCollector(_doc).OfClass(typeof(Material)).Select(e => e.Name).ToList();
                        break;
                }
            }
            catch { }
            // Blank names are dropped here, so they count toward neither Total nor Conforming.
            return names.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        }

        /// <summary>
        /// Audits the loaded schema's conventions for levels, worksets, views, view templates,
        /// sheets and materials, one row per target the schema binds.
        /// </summary>
        private void UpdateSchemaCoverage()
        {
            // Nothing is computed while the grid control is null.
            if (SchemaCoverageGrid == null) return;

            var rows = new List<SchemaCoverageRow>();
            foreach (var target in OtherTargets)
            {
                // A target with no schema bound gets no row at all. The hint text below switches
                // on whether any rows were produced.
                var schemas = NamingSchemaStore.GetAllSchemas(target);
                if (schemas.Count == 0) continue;
                // Only the first schema's title, or else its key, labels the row; all of the
                // target's schemas are still used when validating.
                var one = schemas[0];
                var names = NamesFor(target);
                int conforming = 0; string firstIssue = "";
                foreach (var name in names)
                {
                    // Conforming to ANY of the targets' conventions means holding any one can satisfy —
                    // the same rule the per-item conformance check uses. A schema may define several
                    // conventions for one collection (e.g. both "Level 01" and "Level-01"); counting
                    // only the first would flag every level that conforms to the other as a failure.
                    List<string>? firstProblems = null;
                    bool any = false;
                    foreach (var sc in schemas)
                    {
                        var problems = sc.Validate(name);
                        if (problems.Count == 0) { any = true; break; }
                        // Keeps the problem list from the first schema that failed, so the example
                        // issue always quotes the target's first convention.
                        firstProblems ??= problems;
                    }
                    // Only the first failing name in collection order becomes the example. For
                    // instance, levels where one passes schema A, one passes B and one passes
                    // neither give Conforming 2 of 3, which shows as "66%".
                    if (any) conforming++;
                    else if (firstIssue.Length == 0 && firstProblems != null && firstProblems.Count > 0)
                        firstIssue = $"e.g. '{Shorten(name)}' — {firstProblems[0]}";
                }
                rows.Add(new SchemaCoverageRow
                {
                    Target = TargetLabel(target), Convention = one.Title ?? one.Key ?? "(schema)",
                    Total = names.Count, Conforming = conforming,
                    FirstIssue = names.Count == 0 ? "nothing of this kind in the model" : firstIssue,
                });
            }

            // A fresh list is assigned on each call, so the grid always shows the latest audit.
            SchemaCoverageGrid.ItemsSource = rows;
            SchemaCoverageHintText.Text = rows.Count == 0
                ? "The loaded schema binds nothing beyond families and types — or no schema is loaded. Load your convention file from the Naming Schema button to audit levels, worksets, views, view templates, sheets and materials as well."
                : $"{rows.Count} further convention(s) bound by the loaded schema, audited against the "
                + "standard's own rule: the name must split into the right number of parts and every part with a listed vocabulary must be one of the listed values. "
                + "Category ticks do not apply here — these are not category-based.";
        }

        /// <summary>
        /// Names longer than 42 characters are cut to 40 plus an ellipsis, so a 50-character name
        /// shows as 41 characters. Names of 41 or 42 characters stay whole.
        /// </summary>
        private static string Shorten(string s) => string.IsNullOrEmpty(s) || s.Length <= 42 ? s : s.Substring(0, 40) + "…";

        /// <summary>
        /// Only ViewTemplates gets a spaced label; every other target shows its enum name as is.
        /// </summary>
        private static string TargetLabel(SchemaTarget t) => t switch
        {
            SchemaTarget.ViewTemplates => "View Templates",
            _ => t.ToString(),
        };

        // ---------------------------------------------------------------
        // Category filter
        // ---------------------------------------------------------------

        private static string CategoryNameOf(Element el)
        {
            // Families report their FamilyCategory rather than their own Category. A null element
            // or any exception yields an empty name, which BuildCategoryItems never lists, so such
            // items are excluded from every scoped figure.
            try
            {
                if (el is Family fam) return fam.FamilyCategory?.Name ?? "";
                return el?.Category?.Name ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// These overloads let the category helpers treat all three item kinds the same way; a null
        /// item yields an empty category.
        /// </summary>
        private static string CategoryOf(FamilyItem f) => CategoryNameOf(f?.RevitFamily);
        private static string CategoryOf(TypeItem t) => CategoryNameOf(t?.RevitType);
        private static string CategoryOf(SystemTypeItem s) => CategoryNameOf(s?.RevitType);

        /// <summary>
        /// Rebuilds the category list from every item found in the model, carrying each category's
        /// current inclusion state forward by name, so a rescan does not undo the user's triage.
        /// </summary>
        private void BuildCategoryItems()
        {
            // Preserve ticks across the rebuild. A category seen for the first time defaults to ticked.
            var previous = _categoryItems.ToDictionary(c => c.Name, c => c.IsSelected, StringComparer.OrdinalIgnoreCase);

            // Category names come from keys of a case-insensitive dictionary, so the rebuilt list
            // never holds two names differing only in case. That keeps the ToDictionary call on
            // the previous list free of duplicate keys.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Blank category names are skipped, so uncategorised items never appear in the tick
            // list.
            void count(string name) { if (string.IsNullOrWhiteSpace(name)) return; counts[name] = counts.TryGetValue(name, out var c) ? c + 1 : 1; }
            foreach (var f in _allFamilies) count(CategoryOf(f));
            foreach (var t in _allTypes) count(CategoryOf(t));
            foreach (var s in _allSystemTypes) count(CategoryOf(s));

            // A previously seen category keeps its tick and a new one starts ticked. For example,
            // if Doors was unticked and a rescan finds Doors and Windows, Doors stays unticked and
            // Windows is ticked. Categories no longer found are dropped and their ticks are
            // forgotten.
            var rebuilt = counts.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => new CategoryFilterItem
                {
                    Name = kv.Key,
                    Count = kv.Value,
                    IsSelected = !previous.TryGetValue(kv.Key, out var was) || was,
                })
                .ToList();

            // The collection is cleared and refilled rather than replaced, so the bound list and
            // its default view keep the same source.
            _categoryItems.Clear();
            foreach (var c in rebuilt) _categoryItems.Add(c);

            // On the first build the list is bound and the search filter installed on its default
            // view. Later builds only refresh that view so the filter is applied again.
            if (CategoryList.ItemsSource == null)
            {
                CategoryList.ItemsSource = _categoryItems;
                System.Windows.Data.CollectionViewSource.GetDefaultView(_categoryItems)
                    .Filter = o => CategoryMatchesSearch(o as CategoryFilterItem);
            }
            else
            {
                System.Windows.Data.CollectionViewSource.GetDefaultView(_categoryItems).Refresh();
            }
            UpdateCategorySummary();
        }

        private bool CategoryMatchesSearch(CategoryFilterItem? item)
        {
            // An empty or null search matches every category; otherwise a case-insensitive
            // substring match on the name is used.
            if (item == null) return false;
            string q = CategoryFilterBox?.Text?.Trim() ?? "";
            return q.Length == 0 || item.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The branch order matters. Zero categories is tested first, then all ticked, so a model
        /// with one category shows "All categories (1)" rather than its name. Zero ticked is only
        /// reached after the single-tick case.
        /// </summary>
        private void UpdateCategorySummary()
        {
            int total = _categoryItems.Count;
            int selected = _categoryItems.Count(c => c.IsSelected);

            CategoryDropToggle.Content
                = total == 0 ? "No categories"
                : selected == total ? $"All categories ({total})"
                : selected == 1 ? _categoryItems.First(c => c.IsSelected).Name
                : selected == 0 ? "None — nothing counted"
                : $"{selected} of {total} categories";
        }

        /// <summary>Narrows the scanned collections to the ticked categories.</summary>
        private void ApplyCategoryScope()
        {
            // Only ticked names enter the set, compared case-insensitively like the rest of the
            // category code.
            var allowed = new HashSet<string>(
                _categoryItems.Where(c => c.IsSelected).Select(c => c.Name),
                StringComparer.OrdinalIgnoreCase);

            // An item whose category name is blank never matches the set, so it is left out of
            // every scoped list whatever is ticked.
            _families    = _allFamilies.Where(f => allowed.Contains(CategoryOf(f))).ToList();
            _types       = _allTypes.Where(t => allowed.Contains(CategoryOf(t))).ToList();
            _systemTypes = _allSystemTypes.Where(s => allowed.Contains(CategoryOf(s))).ToList();
        }

        /// <summary>
        /// Re-scopes and redraws without rescanning the model — every figure here is derived, so
        /// ticking a category is instant. A full rescan would also wipe the scope being edited.
        /// </summary>
        private void RescopeAndRedraw()
        {
            // Skipped during a scan, because RunScan applies the scope and draws every panel
            // itself.
            if (_scanning) return;
            ApplyCategoryScope();
            RedrawChart();
            UpdateBreakdownTable();
            BuildItemRows();
            UpdateBaselineComparison();
            UpdateExcludedNote();
        }

        private void UpdateExcludedNote()
        {
            if (ExcludedNoteText == null) return;
            int unticked = _categoryItems.Count(c => !c.IsSelected);

            // Excluded is EXCLUDED — not "not a failure". Counting it as satisfied would make every
            // unticked category raise the compliance figure while contributing nothing to it.
            int excluded = _allFamilies.Count + _allTypes.Count + _allSystemTypes.Count
                         - (_families.Count + _types.Count + _systemTypes.Count);

            // The excluded count also includes uncategorised items, but the note only appears once
            // at least one category is unticked.
            if (unticked == 0)
            {
                ExcludedNoteText.Visibility = Visibility.Collapsed;
                return;
            }
            ExcludedNoteText.Visibility = Visibility.Visible;
            // The wording follows the count: 1 gives "1 category is unticked", 3 gives "3
            // categories are unticked".
            ExcludedNoteText.Text = $"⚠  {unticked} categor{(unticked == 1 ? "y is" : "ies are")} unticked — {excluded} item(s) are excluded from every figure below, and from the exports.";
        }

        private void CategoryFilterBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The view only exists once BuildCategoryItems has bound the list, so typing before
            // the first scan does nothing.
            if (CategoryList?.ItemsSource == null) return;
            System.Windows.Data.CollectionViewSource.GetDefaultView(_categoryItems)?.Refresh();
        }

        private void CategoryItemCheck_Click(object sender, RoutedEventArgs e)
        {
            // Each tick refreshes the summary and all scoped figures immediately, without
            // rescanning the model.
            UpdateCategorySummary();
            RescopeAndRedraw();
        }

        private void SetVisibleCategories(Func<CategoryFilterItem, bool> selector)
        {
            // Only the categories currently on screen — so a search can be combined with
            // "Invert" to toggle a subset rather than the whole list.
            foreach (var c in _categoryItems.Where(CategoryMatchesSearch).ToList())
                c.IsSelected = selector(c);

            // The summary and figures are recomputed once per button press, after all visible
            // categories have changed.
            UpdateCategorySummary();
            RescopeAndRedraw();
        }

        private void CategoryAll_Click(object sender, RoutedEventArgs e) => SetVisibleCategories(_ => true);
        private void CategoryNone_Click(object sender, RoutedEventArgs e) => SetVisibleCategories(_ => false);
        /// <summary>
        /// Invert flips each visible category separately. For example, with "Pipe" searched, Pipes
        /// ticked and Pipe Fittings unticked, the two swap while hidden categories keep their
        /// ticks.
        /// </summary>
        private void CategoryInvert_Click(object sender, RoutedEventArgs e) => SetVisibleCategories(c => !c.IsSelected);

        // ---------------------------------------------------------------
        // Filterable item table
        // ---------------------------------------------------------------

        private static string StatusOf(bool isMapped, bool isCompliant)
        {
            // Compliance wins over mapping, so an item that is unmapped but already compliant
            // reports "Already Correct". These three strings must match StatusCombo's entries for
            // the status filter to work.
            if (isCompliant) return "Already Correct";
            if (!isMapped) return "Unmapped";
            return "Needs Rename";
        }

        /// <summary>
        /// Every row from the scoped lists, whatever the table filters are; ApplyItemFilter narrows
        /// a copy for display.
        /// </summary>
        private List<NamingItemRow> _items = new List<NamingItemRow>();

        private void BuildItemRows()
        {
            // A new list is built on each call. The Kind strings set here are the ones
            // ApplyItemFilter compares against.
            _items = new List<NamingItemRow>();
            _items.AddRange(_families.Select(f => new NamingItemRow
            {
                ElementId = f.FamilyId,
                Name = f.OriginalName,
                Kind = "Family",
                Category = f.SelectedCategory?.CategoryName ?? "",
                ProposedName = f.NewName,
                Status = StatusOf(f.IsMapped, f.IsQaCompliant),
            }));
            _items.AddRange(_types.Select(t => new NamingItemRow
            {
                ElementId = t.TypeId,
                Name = t.OriginalName,
                Kind = "Type",
                Category = t.SelectedCategory?.CategoryName ?? "",
                ProposedName = t.NewName,
                Status = StatusOf(t.IsMapped, t.IsQaCompliant),
            }));
            _items.AddRange(_systemTypes.Select(s => new NamingItemRow
            {
                ElementId = s.TypeId,
                Name = s.OriginalName,
                Kind = "System Family",
                Category = s.SelectedCategory?.CategoryName ?? "",
                ProposedName = s.NewName,
                Status = StatusOf(s.IsMapped, s.IsQaCompliant),
            }));
            // The current scope, status and search filters are reapplied so the table stays
            // consistent with the new rows.
            ApplyItemFilter();
        }

        private void ItemFilter_Changed(object sender, SelectionChangedEventArgs e) => ApplyItemFilter();
        private void ItemSearch_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyItemFilter();

        /// <summary>Clicking a breakdown row scopes the table to that kind.</summary>
        private void Breakdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Uses the row's label to select the ScopeCombo entry with the same text. A label with
            // no matching entry leaves the scope unchanged.
            if (!(BreakdownGrid.SelectedItem is BreakdownRow row)) return;
            if (ScopeCombo == null) return;
            foreach (ComboBoxItem ci in ScopeCombo.Items)
            {
                if ((ci.Content as string) == row.Label)
                {
                    ScopeCombo.SelectedItem = ci;
                    return;
                }
            }
        }

        private void ApplyItemFilter()
        {
            if (ItemsGrid == null) return;
            // Each filter defaults to "All" when its control is null or has no string content
            // selected.
            string scope = (ScopeCombo?.SelectedItem as ComboBoxItem)?.Content as string ?? "All";
            string status = (StatusCombo?.SelectedItem as ComboBoxItem)?.Content as string ?? "All";
            string q = ItemSearchBox?.Text?.Trim() ?? "";

            IEnumerable<NamingItemRow> filtered = _items;
            if (scope == "Families")           filtered = filtered.Where(i => i.Kind == "Family");
            else if (scope == "Types")          filtered = filtered.Where(i => i.Kind == "Type");
            else if (scope == "System Families") filtered = filtered.Where(i => i.Kind == "System Family");
            // Any status other than "All" must equal a StatusOf result exactly.
            if (status != "All") filtered = filtered.Where(i => i.Status == status);
            // The search matches the original name or the category, case-insensitively; proposed
            // names are not searched.
            if (q.Length > 0)
                filtered = filtered.Where(i => (i.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                                            || (i.Category ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);

            // Rows are grouped by kind in the default string order, which puts Family before
            // System Family before Type, then sorted by name ignoring case.
            var list = filtered.OrderBy(i => i.Kind).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Setting the source to null first forces the grid to rebind, even if the assignment
            // would otherwise look unchanged.
            ItemsGrid.ItemsSource = null;
            ItemsGrid.ItemsSource = list;
            ItemsHintText.Text = $"{list.Count} of {_items.Count} item(s) shown. Select rows, then Show in Model.";
            // Both action buttons stay disabled until rows are selected again in the rebound grid.
            ShowItemsButton.IsEnabled = false;
            SelectItemsButton.IsEnabled = false;
        }

        private List<ElementId> SelectedItemIds()
        {
            // Rows with a null or invalid element ID are skipped, so the buttons only enable when
            // at least one usable ID is selected.
            return ItemsGrid.SelectedItems.Cast<object>()
                .OfType<NamingItemRow>()
                .Select(r => r.ElementId)
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .ToList();
        }

        private void Items_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool any = SelectedItemIds().Count > 0;
            ShowItemsButton.IsEnabled = any;
            SelectItemsButton.IsEnabled = any;
        }

        /// <summary>
        /// A double-click reuses the Show handler; that handler never reads its event arguments, so
        /// passing null is harmless.
        /// </summary>
        private void Items_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => ShowItems_Click(sender, null);

        private void ShowItems_Click(object sender, RoutedEventArgs e)
        {
            var ids = SelectedItemIds();
            if (ids.Count == 0)
            {
                MessageBox.Show("Select one or more rows first.", "Show in Model", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The message returned by ElementSelection is shown in the hint line in place of a
            // dialog.
            ItemsHintText.Text = ElementSelection.SelectElements(_uidoc, ids).Message;
        }

        private void SelectItems_Click(object sender, RoutedEventArgs e)
        {
            var ids = SelectedItemIds();
            if (ids.Count == 0)
            {
                MessageBox.Show("Select one or more rows first.", "Select in Revit", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Selected families and types are expanded to their placed instances. With none
            // placed, the hint explains this and the Revit selection is left untouched.
            var placed = ElementSelection.ExpandToInstances(_doc, ids);
            if (placed.Count == 0) { ItemsHintText.Text = "Nothing to select — none of those have instances placed in the model."; return; }
            try
            {
                _uidoc.Selection.SetElementIds(placed);
                // The N0 format groups thousands by the current culture, so 1234 shows as "1,234"
                // in cultures that use commas.
                ItemsHintText.Text = $"Selected {placed.Count:N0} instance(s) in Revit — close this window to see them.";
            }
            catch (Exception ex) { ItemsHintText.Text = "Could not select those: " + ex.Message; }
        }

        /// <summary>
        /// Returns the same codes the constructor prefills; RunScan uses this when the discipline
        /// box is blank.
        /// </summary>
        private static string DefaultDisciplineCode(OptionKind d)
        {
            switch (d)
            {
                case OptionKind.StandardAlt: return "ELC";
                case OptionKind.Extended:    return "ST";
                case OptionKind.ExtendedAlt: return "AR";
                default:                     return "HV";
            }
        }

        /// <summary>
        /// Picks the first category mapping whose code matches the supplied code,
        /// case-insensitively.
        /// </summary>
        private void AssignIfMatch(string code, Action<CategoryMapping> assign)
        {
            // Blank codes are ignored. When several mappings share a code, the first in collection
            // order wins, which after an Excel import is the one with the earliest category name.
            if (string.IsNullOrWhiteSpace(code)) return;
            var match = _categoryMappings.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));
            if (match != null) assign(match);
        }

        /// <summary>
        /// Flattens the current model's findings into report rows. Each row carries its element's
        /// own ID alongside its names.
        /// </summary>
        private List<SheetWorkbook.ExportRow> BuildCurrentRows()
        {
            // Flattens the scoped lists into rows using the same field assignments as the Excel
            // export, so rows read back from an exported report line up with these when compared.
            var rows = new List<SheetWorkbook.ExportRow>();
            rows.AddRange(_families.Select(f => new SheetWorkbook.ExportRow
            {
                ElementId = f.FamilyId,
                TypeName = f.SelectedCategory?.CategoryName,
                ActualValue = f.OriginalName,
                ExpectedValue = f.NewName,
                IsCompliant = f.IsMapped,
                MatchOverride = f.IsQaCompliant,
            }));
            rows.AddRange(_types.Select(t => new SheetWorkbook.ExportRow
            {
                ElementId = t.TypeId,
                TypeName = t.SelectedCategory?.CategoryName,
                ActualValue = t.OriginalName,
                ExpectedValue = t.NewName,
                IsCompliant = t.IsMapped,
                MatchOverride = t.IsQaCompliant,
            }));
            rows.AddRange(_systemTypes.Select(s => new SheetWorkbook.ExportRow
            {
                ElementId = s.TypeId,
                TypeName = s.SelectedCategory?.CategoryName,
                ActualValue = s.OriginalName,
                ExpectedValue = s.NewName,
                IsCompliant = s.IsMapped,
                MatchOverride = s.IsQaCompliant,
            }));
            return rows;
        }

        private void RedrawChart()
        {
            // The three counts partition the scoped items: compliant regardless of mapping, mapped
            // but not compliant, and neither. For example, ten items split six, three and one.
            int compliant = _families.Count(f => f.IsQaCompliant) + _types.Count(t => t.IsQaCompliant) + _systemTypes.Count(s => s.IsQaCompliant);
            int needs     = _families.Count(f => f.IsMapped && !f.IsQaCompliant) + _types.Count(t => t.IsMapped && !t.IsQaCompliant) + _systemTypes.Count(s => s.IsMapped && !s.IsQaCompliant);
            int unmapped  = _families.Count(f => !f.IsMapped && !f.IsQaCompliant) + _types.Count(t => !t.IsMapped && !t.IsQaCompliant) + _systemTypes.Count(s => !s.IsMapped && !s.IsQaCompliant);
            int total     = compliant + needs + unmapped;

            // The slice order fixes the drawing order: clockwise from the top, compliant first.
            // Each colour comes from the theme, with the RGB values given as a fallback.
            var slices = new List<(double value, Color color)>
            {
                (compliant, ResourceColor("QaCompliantBrush", 46, 125, 50)),
                (needs,     ResourceColor("Accent", 255, 59, 18)),
                (unmapped,  ResourceColor("QaUnmappedBrush", 176, 116, 30)),
            };

            // The radius is half the canvas's set Width, so the pie spans the canvas width.
            DrawPieChart(ChartCanvas, slices, ChartCanvas.Width / 2, ResourceColor("QaEmptyBrush", 40, 48, 59));

            TotalCountText.Text = $"{total} items scanned";
            // Each percentage is rounded separately, so the three legend figures need not add up
            // to 100.
            CompliantLegendText.Text   = $"Already Correct — {compliant} ({Pct(compliant, total)})";
            NeedsRenameLegendText.Text = $"Needs Rename — {needs} ({Pct(needs, total)})";
            UnmappedLegendText.Text    = $"Unmapped — {unmapped} ({Pct(unmapped, total)})";
        }

        /// <summary>
        /// Math.Round uses round-half-to-even by default. So 1 of 8 is 12.5, shown as "12%", while
        /// 2 of 3 is 66.67, shown as "67%". A zero total shows "0%" instead of dividing by zero.
        /// </summary>
        private static string Pct(int part, int total) => total == 0 ? "0%" : $"{Math.Round((100.0 * part) / total)}%";

        /// <summary>
        /// Resolves a brush resource by key, so the chart canvas uses the same palette as the rest
        /// of the UI. Falls back to the supplied color if the resource is missing.
        /// </summary>
        private Color ResourceColor(string key, byte r, byte g, byte b)
        {
            // Only a SolidColorBrush resource supplies a colour; a missing key, or a brush of
            // another type, falls back to the given RGB values.
            if (TryFindResource(key) is SolidColorBrush brush) return brush.Color;
            return Color.FromRgb(r, g, b);
        }

        private static void DrawPieChart(Canvas canvas, List<(double value, Color color)> slices, double radius, Color emptyColor)
        {
            // Earlier shapes are cleared first, so each redraw replaces the previous chart instead
            // of stacking on it.
            canvas.Children.Clear();
            double total = slices.Sum(s => s.value);
            double cx = radius, cy = radius;

            // With nothing counted, a full disc in the empty colour is drawn instead of slices.
            if (total <= 0)
            {
                var ellipse = new System.Windows.Shapes.Ellipse { Width = radius * 2, Height = radius * 2, Fill = new SolidColorBrush(emptyColor) };
                System.Windows.Controls.Canvas.SetLeft(ellipse, 0);
                System.Windows.Controls.Canvas.SetTop(ellipse, 0);
                canvas.Children.Add(ellipse);
                return;
            }

            // Zero-value slices are dropped so no degenerate wedges are drawn. A single remaining
            // slice is drawn as a full ellipse, because a 360-degree arc would start and end on
            // the same point and draw nothing.
            var realSlices = slices.Where(s => s.value > 0).ToList();
            if (realSlices.Count == 1)
            {
                var ellipse = new System.Windows.Shapes.Ellipse { Width = radius * 2, Height = radius * 2, Fill = new SolidColorBrush(realSlices[0].color) };
                System.Windows.Controls.Canvas.SetLeft(ellipse, 0);
                System.Windows.Controls.Canvas.SetTop(ellipse, 0);
                canvas.Children.Add(ellipse);
                return;
            }

            // Minus 90 degrees is the top of the circle. WPF's y axis points down, so increasing
            // angles move clockwise, matching the arc's sweep direction.
            double start = -90;
            foreach (var slice in realSlices)
            {
                // For example, counts of six, three and one out of ten give sweeps of 216, 108 and
                // 36 degrees.
                double sweep = 360.0 * slice.value / total;
                double end = start + sweep;

                System.Windows.Point p1 = PointOnCircle(cx, cy, radius, start);
                System.Windows.Point p2 = PointOnCircle(cx, cy, radius, end);

                var figure = new PathFigure
                {
                    StartPoint = new System.Windows.Point(cx, cy),
                    IsClosed = true,
                };
                figure.Segments.Add(new LineSegment(p1, true));
                // The large-arc flag is set for sweeps over 180 degrees, such as the 216-degree
                // slice, so the arc takes the long way round.
                figure.Segments.Add(new ArcSegment(p2, new System.Windows.Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise, true));

                var pathGeometry = new PathGeometry();
                pathGeometry.Figures.Add(figure);

                var path = new System.Windows.Shapes.Path
                {
                    Data = pathGeometry,
                    Fill = new SolidColorBrush(slice.color),
                    Stroke = System.Windows.Media.Brushes.White,
                    StrokeThickness = 1.5,
                };
                canvas.Children.Add(path);

                // Each slice starts where the previous one ended, so the sweeps add up to a full
                // circle.
                start = end;
            }
        }

        private static System.Windows.Point PointOnCircle(double cx, double cy, double r, double angleDeg)
        {
            double radians = angleDeg * Math.PI / 180.0;
            // Converts degrees to radians and offsets from the centre. With the y axis pointing
            // down, 90 degrees lands below the centre.
            return new System.Windows.Point(cx + r * Math.Cos(radians), cy + r * Math.Sin(radians));
        }

        /// <summary>
        /// Uses the same three-way split as the chart, per kind, so each row's Total equals that
        /// kind's scoped count.
        /// </summary>
        private void UpdateBreakdownTable()
        {
            var rows = new List<BreakdownRow>
            {
                new BreakdownRow
                {
                    Label = "Families",
                    Compliant = _families.Count(f => f.IsQaCompliant),
                    NeedsRename = _families.Count(f => f.IsMapped && !f.IsQaCompliant),
                    Unmapped    = _families.Count(f => !f.IsMapped && !f.IsQaCompliant),
                },
                new BreakdownRow
                {
                    Label = "Types",
                    Compliant = _types.Count(t => t.IsQaCompliant),
                    NeedsRename = _types.Count(t => t.IsMapped && !t.IsQaCompliant),
                    Unmapped    = _types.Count(t => !t.IsMapped && !t.IsQaCompliant),
                },
                new BreakdownRow
                {
                    Label = "System Families",
                    Compliant = _systemTypes.Count(s => s.IsQaCompliant),
                    NeedsRename = _systemTypes.Count(s => s.IsMapped && !s.IsQaCompliant),
                    Unmapped    = _systemTypes.Count(s => !s.IsMapped && !s.IsQaCompliant),
                },
            };
            BreakdownGrid.ItemsSource = null;   // force refresh
            BreakdownGrid.ItemsSource = rows;
        }

        // ---------------------------------------------------------------
        // Baseline comparison (before/after a naming rollout)
        // ---------------------------------------------------------------

        /// <summary>Rows of the imported baseline report.</summary>
        private List<SheetWorkbook.ImportRow>? _baseline;

        /// <summary>
        /// The file name is shown in the baseline label; it is null whenever no baseline is loaded.
        /// </summary>
        private string? _baselineFileName;

        private void ImportBaselineButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog { Title = "Import Baseline QA Report", Filter = "Excel Workbook (*.xlsx)|*.xlsx" };
            if (ofd.ShowDialog() != true) return;

            try
            {
                // A file with no report rows is refused with a warning, and any baseline already
                // loaded stays in place.
                var baseline = _complianceService.ReadSheets(ofd.FileName);
                if (baseline.Count == 0)
                {
                    MessageBox.Show("No compliance-report rows were found in that file. Import a file exported with PELBEZA's \"Compliance Report\" button — it needs an 'Element ID' column to match items back after a rename.",
                        "Nothing to compare", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The baseline is replaced only after a successful, non-empty read; a thrown
                // exception also leaves the old one untouched.
                _baseline = baseline;
                _baselineFileName = System.IO.Path.GetFileName(ofd.FileName);
                UpdateBaselineComparison();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not read that file:\n" + ex.Message, "Import failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClearBaselineButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing resets both fields; the comparison then shows its empty state and hides the
            // bar and clear button.
            _baseline = null;
            _baselineFileName = null;
            UpdateBaselineComparison();
        }

        private void UpdateBaselineComparison()
        {
            // Without a baseline the panel shows guidance text, and the bar and clear button are
            // hidden.
            if (_baseline == null)
            {
                BaselineFileText.Text = "No baseline loaded.";
                BaselineSummaryText.Text = "Import a previously exported Compliance Report to see how much has changed since then.";
                BaselineBarGrid.Visibility = Visibility.Collapsed;
                ClearBaselineButton.Visibility = Visibility.Collapsed;
                return;
            }

            // The current rows come from the scoped lists, so a baseline item whose category is
            // now unticked is absent here and counts as removed.
            var current = BuildCurrentRows();
            // This window's findings, keyed by element ID — the same key the baseline is matched against.
            var currentById = current.Where(r => r.ElementId != null && r.ElementId != ElementId.InvalidElementId)
                                     .GroupBy(r => r.ElementId.IntegerValue)
                                     .ToDictionary(g => g.Key, g => g.First());

            // Rows sharing an element ID keep only the first. The counters tally baseline rows
            // that were not compliant then.
            int fixedCount = 0, stillWrong = 0, removed = 0;
            var baselineIds = new HashSet<int>();
            foreach (var r in _baseline)
            {
                int eid = r.ElementId.IntegerValue;
                baselineIds.Add(eid);
                // Baseline rows commented "Compliant" are not tallied, but their IDs still enter
                // the set, so those items are never reported as new.
                if (string.Equals(r.Comment, "Compliant", StringComparison.OrdinalIgnoreCase)) continue;
                // A non-compliant baseline item still in the model counts as fixed when its
                // current row's IsMatch is true, and as outstanding otherwise. One no longer found
                // counts as removed.
                if (currentById.TryGetValue(eid, out var u)) { if (u.IsMatch) fixedCount++; else stillWrong++; }
                else removed++;
            }
            // Every current row whose ID was not in the baseline counts as new, compliant or not.
            // A null ID maps to -1.
            int newItems = current.Count(r => !baselineIds.Contains(r.ElementId?.IntegerValue ?? -1));

            BaselineFileText.Text = "Baseline: " + _baselineFileName;
            var parts = new List<string> { $"{fixedCount} fixed since baseline" };
            if (stillWrong > 0) parts.Add($"{stillWrong} still outstanding");
            if (removed > 0) parts.Add($"{removed} removed from model");
            if (newItems > 0) parts.Add($"{newItems} new since baseline");
            BaselineSummaryText.Text = string.Join(" · ", parts);
            ClearBaselineButton.Visibility = Visibility.Visible;

            // The bar compares fixed with still-outstanding items, using star widths. For example,
            // three fixed and one outstanding give 3* and 1*, which is a 75/25 split. With
            // neither, the bar is hidden rather than given two zero-width stars.
            int denom = fixedCount + stillWrong;
            if (denom == 0) { BaselineBarGrid.Visibility = Visibility.Collapsed; return; }
            BaselineBarGrid.Visibility = Visibility.Visible;
            BaselineBarFixed.Width = new GridLength(fixedCount, GridUnitType.Star);
            BaselineBarOutstanding.Width = new GridLength(stillWrong, GridUnitType.Star);
        }

        // ---------------------------------------------------------------
        // Export (Excel report + PNG chart image)
        // ---------------------------------------------------------------

        private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            // One sheet section per kind, built from the scoped lists, so unticked categories are
            // left out of the export as the excluded note says.
            var sections = new List<(string name, List<SheetWorkbook.ExportRow> rows)>
            {
                ("Families", _families.Select(f => new SheetWorkbook.ExportRow
                {
                    ElementId = f.FamilyId,
                    TypeName = f.SelectedCategory?.CategoryName, ActualValue = f.OriginalName,
                    ExpectedValue = f.NewName, IsCompliant = f.IsMapped, MatchOverride = f.IsQaCompliant,
                }).ToList()),
                ("Types", _types.Select(t => new SheetWorkbook.ExportRow
                {
                    ElementId = t.TypeId,
                    TypeName = t.SelectedCategory?.CategoryName, ActualValue = t.OriginalName,
                    ExpectedValue = t.NewName, IsCompliant = t.IsMapped, MatchOverride = t.IsQaCompliant,
                }).ToList()),
                ("System Families", _systemTypes.Select(s => new SheetWorkbook.ExportRow
                {
                    ElementId = s.TypeId,
                    TypeName = s.SelectedCategory?.CategoryName, ActualValue = s.OriginalName,
                    ExpectedValue = s.NewName, IsCompliant = s.IsMapped, MatchOverride = s.IsQaCompliant,
                }).ToList()),
            };

            SaveFileDialog sfd = new SaveFileDialog
            {
                Title = "Export QA Dashboard Report",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"PELBEZA_QA_{_discipline}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
            };
            if (sfd.ShowDialog() != true) return;

            try
            {
                // Any failure while writing is reported in a dialog; the model is never modified
                // here.
                _complianceService.WriteSheets(sfd.FileName, sections);
                MessageBox.Show("QA report exported. Nothing in the model was changed — this is a read-only audit.\n\nFile:\n" + sfd.FileName,
                    "Report exported", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not export the report:\n" + ex.Message, "Export failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportChartButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog
            {
                Title = "Export QA Chart Image",
                Filter = "PNG Image (*.png)|*.png",
                FileName = $"PELBEZA_QA_Chart_{_discipline}_{DateTime.Now:yyyyMMdd_HHmmss}.png",
            };
            if (sfd.ShowDialog() != true) return;

            try
            {
                SaveElementAsPng(ChartExportPanel, sfd.FileName);
                MessageBox.Show("Chart image exported.\n\nFile:\n" + sfd.FileName,
                    "Chart exported", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not export the chart image:\n" + ex.Message, "Export failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static void SaveElementAsPng(FrameworkElement element, string filePath)
        {
            // RenderSize is zero until the panel has been laid out, so an export before layout is
            // refused with a message.
            var size = element.RenderSize;
            if (size.Width <= 0 || size.Height <= 0)
                throw new InvalidOperationException("Nothing to export yet — run a scan first.");

            // Rendering at double size and 192 DPI gives a sharper image. For example, a 300 by
            // 200 panel becomes a 600 by 400 bitmap.
            const double scale = 2.0;
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)(size.Width * scale), (int)(size.Height * scale), 96 * scale, 96 * scale,
                System.Windows.Media.PixelFormats.Pbgra32);

            // The element is painted through a VisualBrush at the origin, so its offset inside the
            // window does not shift the image or crop it.
            var visual = new System.Windows.Media.DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(new System.Windows.Media.VisualBrush(element), null,
                    new System.Windows.Rect(new System.Windows.Point(0, 0), size));
            }
            rtb.Render(visual);

            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            // FileMode.Create overwrites an existing file at the chosen path.
            using (var stream = new FileStream(filePath, FileMode.Create))
                encoder.Save(stream);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Closes this window, then asks for a discipline in a modal picker. If one is chosen, a
        /// fresh dashboard opens on the same UIDocument; cancelling simply leaves no dashboard
        /// open.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            var picker = new DisciplinePickerWindow();
            bool? result = picker.ShowDialog();
            if (result == true && picker.SelectedDiscipline != null)
            {
                var nextWindow = new NamingDashboardWindow(_uidoc, picker.SelectedDiscipline.Value);
                nextWindow.Show();
            }
        }
    }
}
