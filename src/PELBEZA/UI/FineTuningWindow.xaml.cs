using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Alignment;
using Autodesk.Revit.DB;
using CadWallImport;
using ElementPlacement;
using PELBEZA.Models;
using Microsoft.Win32;
using WallSplitting;

namespace PELBEZA.UI
{
    /// <summary>
    /// Fine Tuning — type-name work workbench.
    ///
    /// Focus: review Family and Type names, filter by category, then prepare re-names
    /// and apply them — staged as reviewable drafts first, applied only on "Apply Changes".
    ///
    /// Everything is two-phase: find/replace/prefix/suffix and the standard naming never
    /// touch the model until Apply, so the grid always shows proposed names that can be
    /// checked (or imported/edited as a category-code sheet) before anything is written.
    /// </summary>
    public partial class FineTuningWindow : Window
    {
        private readonly Document _doc;
        private readonly FineTuneCatalog _service = new FineTuneCatalog();
        private readonly CategoryWorkbook _sheetService = new CategoryWorkbook();

        private List<FineTuneRow> _allRows = new List<FineTuneRow>();
        private readonly ObservableCollection<CategoryFilterItem> _categoryItems =
            new ObservableCollection<CategoryFilterItem>();
        private bool _isInitialized;

        /// <summary>
        /// Undo holds exactly one level: each successful Apply replaces it and Undo clears it.
        /// </summary>
        private List<(ElementId Id, string Original, bool IsFamilyType)> _lastSnapshot =
            new List<(ElementId Id, string Original, bool IsFamilyType)>();

        /// <summary>Where the loaded category-code sheet came from, if it was imported from a file.</summary>
        private string _codeSheetPath;

        /// <summary>The row a Shift-click tick run starts from.</summary>
        private FineTuneRow _tickAnchor;

        /// <summary>Discipline per category, read from the loaded schema set.</summary>
        private Dictionary<string, string> _categoryDisciplines;

        // --- standard naming schema controls ---
        private readonly Dictionary<string, TextBox> _extraBoxes =
            new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Sentinel the preview column shows for rows whose family can't be renamed.</summary>
        private const string PreviewNotApplicable = "— family n/a —";

        /// <summary>The preview's sentinel for a row with no category code yet.</summary>
        private const string PreviewNoCode = "— set a Code —";

        public FineTuningWindow(Document doc)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _doc = doc;

            //The naming dictionaries get synced before anything else, so every name written through this
            //window is built from them — including the preview's first pass.
            NamingSchemaStore.SyncDictionaries();

            BuildSchemaControls();

            OriginatorBox.Text = UserSettings.Originator;
            OwnerBox.Text = UserSettings.Owner;

            // With no document, no rows are loaded and the grid stays empty.
            if (_doc != null)
            {
                LoadRows();
            }

            UpdateCodeSheetStatus();
            // Every change handler returns early until this flag is set. Filling OriginatorBox,
            // OwnerBox and DisciplineCombo above therefore neither saves settings nor builds
            // previews before any rows exist.
            _isInitialized = true;
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!ConfirmDiscardPending("Closing this window"))
            {
                e.Cancel = true;   // stay open so the pending changes can be applied or discarded
            }
        }

        // ------------------------------------------------------------------
        // DATA + CATEGORY FILTER
        // ------------------------------------------------------------------

        private void LoadRows()
        {
            //Snapshot which types are unticked, so a reload (after an apply, undo, code-sheet
            //change or Refresh) can't undo that choice.
            HashSet<long> excluded = new HashSet<long>(
                _allRows.Where(r => !r.IsIncluded).Select(r => IdOf(r.TypeId)));

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                _allRows = _service.GetFineTuneRows(_doc);
            }
            finally
            {
                // The cursor is reset even if reading the rows throws. In that case the exception
                // leaves _allRows as it was before the call.
                Mouse.OverrideCursor = null;
            }

            foreach (var row in _allRows)
            {
                // The freshly read names become the originals. The empty-edit revert, the family
                // grouping in StageFamilyDraft and the undo entries all read them back.
                row.OriginalFamilyName = row.FamilyName;
                row.OriginalTypeName = row.TypeName;

                if (excluded.Contains(IdOf(row.TypeId)))
                {
                    row.IsIncluded = false;
                }
            }

            BuildCategoryItems();
            ApplyFilter();
        }

        private static long IdOf(ElementId id)
        {
            // A null id maps to -1, so all rows with a null TypeId share one key in the exclusion
            // set.
            return id == null ? -1L : id.Value;
        }

        /// <summary>
        /// Distinct categories actually present in the data — never a hardcoded list. Each
        /// entry's Annotation and Pattern flags come from the rows.
        ///
        /// Categories the user has switched off stay off across reloads — only a category with
        /// no rows left is dropped.
        /// </summary>
        private void BuildCategoryItems()
        {
            //The current selection, so a category switched off stays off rather than coming back ticked
            var previous = _categoryItems.ToDictionary(
                c => c.Name,
                c => c.IsSelected,
                StringComparer.OrdinalIgnoreCase);

            var fresh = _allRows
                .GroupBy(r => r.CategoryName, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var item = new CategoryFilterItem
                    {
                        Name = g.Key,
                        Count = g.Count(),
                        IsAnnotation = g.Any(r => r.IsAnnotation),
                        IsPattern = g.Any(r => r.IsPattern)
                    };

                    //On a reload, put the user's selection back exactly as they left it;
                    //a category seen for the first time starts ticked
                    item.IsSelected = !previous.TryGetValue(g.Key, out bool keep) || keep;
                    return item;
                })
                .ToList();

            _categoryItems.Clear();
            foreach (var item in fresh)
            {
                _categoryItems.Add(item);
            }

            // The collection instance never changes, so ItemsSource and the view filter are
            // attached once. Later builds only refresh that same view.
            if (CategoryList.ItemsSource == null)
            {
                CategoryList.ItemsSource = _categoryItems;

                ICollectionView categoryView = CollectionViewSource.GetDefaultView(_categoryItems);
                categoryView.Filter = obj => CategoryMatchesPopupSearch(obj as CategoryFilterItem);
            }
            else
            {
                CollectionViewSource.GetDefaultView(_categoryItems)?.Refresh();
            }

            UpdateCategorySummary();
        }

        private bool CategoryMatchesPopupSearch(CategoryFilterItem item)
        {
            if (item == null)
            {
                return false;
            }

            string q = CategoryFilterBox?.Text?.Trim() ?? "";
            return q.Length == 0 || item.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private HashSet<string> SelectedCategoryNames()
        {
            return new HashSet<string>(
                _categoryItems.Where(c => c.IsSelected).Select(c => c.Name),
                StringComparer.OrdinalIgnoreCase);
        }

        private void UpdateCategorySummary()
        {
            int total = _categoryItems.Count;
            int selected = _categoryItems.Count(c => c.IsSelected);

            string text;
            if (total == 0)
            {
                text = "No categories";
            }
            else if (selected == total)
            {
                text = $"All categories ({total})";
            }
            else if (selected == 0)
            {
                text = "No categories — nothing shown";
            }
            else if (selected == 1)
            {
                text = _categoryItems.First(c => c.IsSelected).Name;
            }
            else
            {
                text = $"{selected} of {total} categories";
            }

            CategoryDropToggle.Content = text;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDiscardPending("Reloading from the model"))
            {
                return;
            }
            LoadRows();
        }

        private void CategoryFilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized)
            {
                return;
            }
            CollectionViewSource.GetDefaultView(_categoryItems)?.Refresh();
        }

        private void CategoryItemCheck_Click(object sender, RoutedEventArgs e)
        {
            UpdateCategorySummary();
            ApplyFilter();
        }

        private void SetVisibleCategories(Func<CategoryFilterItem, bool> selector)
        {
            // Only categories visible under the popup's search text are changed; hidden ones keep
            // their tick. The Annotation-only and Patterns-only buttons below ignore the search
            // and set every category.
            foreach (var item in _categoryItems.Where(CategoryMatchesPopupSearch).ToList())
            {
                item.IsSelected = selector(item);
            }

            UpdateCategorySummary();
            ApplyFilter();
        }

        private void CategoryAll_Click(object sender, RoutedEventArgs e)
        {
            SetVisibleCategories(_ => true);
        }

        private void CategoryNone_Click(object sender, RoutedEventArgs e)
        {
            SetVisibleCategories(_ => false);
        }

        private void CategoryInvert_Click(object sender, RoutedEventArgs e)
        {
            SetVisibleCategories(c => !c.IsSelected);
        }

        private void CategoryAnnotationOnly_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _categoryItems)
            {
                item.IsSelected = item.IsAnnotation;
            }

            UpdateCategorySummary();
            ApplyFilter();
        }

        private void CategoryPatternsOnly_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _categoryItems)
            {
                item.IsSelected = item.IsPattern;
            }

            UpdateCategorySummary();
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            HashSet<string> allowedCategories = SelectedCategoryNames();
            string q = SearchBox?.Text?.Trim() ?? "";

            // A row whose category is unticked is never shown, whatever the search text says.
            IEnumerable<FineTuneRow> rows = _allRows.Where(r => allowedCategories.Contains(r.CategoryName));

            if (!string.IsNullOrEmpty(q))
            {
                // A null name makes the lifted comparison false, so a row only matches the search
                // through a non-null name.
                rows = rows.Where(r =>
                    (r.FamilyName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (r.TypeName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            List<FineTuneRow> preview = rows.ToList();
            RowsGrid.ItemsSource = preview;
            // Only the visible rows get proposed names here; hidden rows keep whatever they had.
            RecomputePreview(preview);
            UpdateFooter();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized)
            {
                return;
            }
            ApplyFilter();
        }

        /// <summary>Staged drafts not yet applied to the model.</summary>
        private int PendingCount
        {
            get { return _allRows.Count(r => r.HasPendingChange); }
        }

        private void UpdateFooter()
        {
            // "Types found" and "Ticked" count visible rows. The pending count and the apply plan
            // cover every row, including ones the filter hides.
            var preview = (RowsGrid.ItemsSource as IEnumerable<FineTuneRow>)?.ToList()
                ?? new List<FineTuneRow>();
            int chosen = preview.Count(r => r.IsIncluded);
            int pending = PendingCount;

            ApplyPlan plan = BuildApplyPlan();
            int willApply = plan.Total;

            //The staged count and the applicable count disagree whenever something sits unticked.
            //Say so, or "2 change(s) not yet written" followed by "held back" reads as a contradiction.
            string stateText;
            if (pending == 0)
            {
                stateText = "no staged changes — the model is untouched";
            }
            else if (!plan.AnythingHeldBack)
            {
                stateText = $"{pending} staged change(s) not yet written to the model";
            }
            else
            {
                // Example: 5 staged, 2 on unticked types gives "3 will be written · 2 type name(s)
                // held back (unticked)".
                stateText = $"{willApply} will be written · {HeldBackText(plan)} held back (unticked)";
            }

            FooterText.Text =
                $"Types found: {preview.Count}  |  Ticked: {chosen}  |  {stateText}";

            // Apply is enabled by what the plan will write, Discard by anything staged. Staged
            // changes that sit only on unticked rows therefore leave Apply off and Discard on.
            ApplyPendingButton.IsEnabled = willApply > 0;
            ApplyPendingButton.Content = willApply == 0
                ? "✔ Apply Changes"
                : $"✔ Apply {willApply} Change(s)";

            DiscardButton.IsEnabled = pending > 0;
        }

        /// <summary>
        /// Warns before leaving with unapplied changes. Returns true if it is safe to proceed,
        /// i.e. nothing is pending or the user chose to discard it.
        /// </summary>
        private bool ConfirmDiscardPending(string action)
        {
            int pending = PendingCount;
            if (pending == 0)
            {
                return true;
            }

            MessageBoxResult result = MessageBox.Show(
                $"{pending} staged change(s) have not been written to the model yet.\n\n" +
                $"{action} will discard them.\n\nContinue?",
                "Unapplied changes",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);

            return result == MessageBoxResult.OK;
        }

        // ------------------------------------------------------------------
        // ROW SELECTION
        // ------------------------------------------------------------------

        private void CheckSelected_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied first, so setting IsIncluded can't disturb the collection
            // being enumerated.
            foreach (FineTuneRow row in RowsGrid.SelectedItems.Cast<object>().OfType<FineTuneRow>().ToList())
            {
                row.IsIncluded = true;
            }
            UpdateFooter();
        }

        /// <summary>Holding Shift ticks (or unticks) a whole run of rows at once.</summary>
        private void RowsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The footer is refreshed only when the helper reports that it toggled something.
            if (GridCheckBoxes.Toggle<FineTuneRow>(
                    RowsGrid,
                    e,
                    r => r.IsIncluded,
                    (r, value) => r.IsIncluded = value,
                    ref _tickAnchor))
            {
                UpdateFooter();
            }
        }

        private void UncheckSelected_Click(object sender, RoutedEventArgs e)
        {
            foreach (FineTuneRow row in RowsGrid.SelectedItems.Cast<object>().OfType<FineTuneRow>().ToList())
            {
                row.IsIncluded = false;
            }
            UpdateFooter();
        }

        // ------------------------------------------------------------------
        // FIND & REPLACE / PREFIX / SUFFIX + STANDARD NAMING  (stage only — Apply writes)
        // ------------------------------------------------------------------

        /// <summary>
        /// True when the non-destructive edits should target the Family Name rather than the
        /// Type Name. Renaming a family renames every type under it — the proposed name for
        /// a family row applies to all of its types, which is the point.
        /// </summary>
        private bool TargetIsFamilyName => TargetFamilyNameRadio.IsChecked == true;

        /// <summary>The ticked rows, or every filtered preview row when onlySelected is false.</summary>
        private List<FineTuneRow> RowsFor(bool onlySelected)
        {
            var preview = (RowsGrid.ItemsSource as IEnumerable<FineTuneRow>)?.ToList()
                ?? new List<FineTuneRow>();

            // "Ticked" means the IsIncluded checkbox, not the grid's row selection. Set Code, Tick
            // Selected and Untick Selected use the selection instead.
            List<FineTuneRow> source = onlySelected
                ? preview.Where(r => r.IsIncluded).ToList()
                : preview;

            //A system family can't be renamed through the API, so it can never be a
            //Family Name target.
            if (TargetIsFamilyName)
            {
                source = source.Where(r => r.CanRenameFamily).ToList();
            }

            return source;
        }

        /// <summary>Stages a transform of the targeted name; Apply decides what actually gets written.</summary>
        private void StageTransform(Func<string, string> transform, bool onlySelected, string opLabel)
        {
            // Transforms act on the name as it stands now, including earlier drafts, not on
            // OriginalFamilyName / OriginalTypeName. Successive find/replace, prefix and suffix
            // steps therefore stack.
            StageRowTransform(r => transform(TargetIsFamilyName ? r.FamilyName : r.TypeName),
                              onlySelected, opLabel);
        }

        /// <summary>
        /// Stages a proposed name for each in-scope row.
        ///
        /// scope, when given, fixes the rows up front instead of reading them from the grid.
        /// </summary>
        private void StageRowTransform(Func<FineTuneRow, string> transform, bool onlySelected, string opLabel,
            List<FineTuneRow> scope = null)
        {
            List<FineTuneRow> source = scope ?? RowsFor(onlySelected);
            if (source.Count == 0)
            {
                MessageBox.Show(
                    TargetIsFamilyName
                        ? "No renameable Family Name rows in that scope (system families can't be renamed here)."
                        : "Nothing in that scope.",
                    "Nothing to do", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int changed = 0;
            bool familyTarget = TargetIsFamilyName;

            if (familyTarget)
            {
                //One change per FAMILY, not per row. A row stands for every type under its family,
                //so the name is computed once per family and spread to that family's siblings.
                var seenFamilies = new HashSet<string>(StringComparer.Ordinal);
                foreach (FineTuneRow row in source)
                {
                    // The key is the original family name, so a family whose draft name has
                    // already changed still counts as one family. Rows with no original family
                    // name all share the "" key, so only the first of them is transformed.
                    if (!seenFamilies.Add(row.OriginalFamilyName ?? ""))
                    {
                        continue;   // this family was already staged once
                    }

                    string next = transform(row) ?? "";
                    // The comparison is against the current, possibly already staged name.
                    // Transforms also read that staged name (see StageTransform), so staging
                    // Prefix "P-" twice on "Door" gives "P-P-Door". The only case counted as
                    // unchanged is one where the result equals what is already staged.
                    if (string.Equals(row.FamilyName ?? "", next, StringComparison.Ordinal))
                    {
                        continue;   // nothing to do
                    }

                    StageFamilyDraft(row, next);
                    changed++;
                }
            }
            else
            {
                foreach (FineTuneRow row in source)
                {
                    string next = transform(row) ?? "";
                    if (string.Equals(row.TypeName ?? "", next, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    row.TypeName = next;
                    changed++;
                }
            }

            RecomputePreview();
            UpdateFooter();

            string unit = familyTarget ? "famil(ies)" : "type name(s)";
            HintText.Text = changed == 0
                ? $"{opLabel}: nothing changed — the names already read that way."
                : $"{opLabel}: {changed} {unit} staged. Nothing is written until you press Apply.";
        }

        /// <summary>
        /// Stages a family rename — and every type under it renames with it. The drafts have to live
        /// in _allRows, not just in the grid, because Apply and undo both read _allRows. Because a
        /// row stands for its whole family, this walks every row whose family matches, not just the
        /// one being transformed: a filtered grid would otherwise leave that family's other rows
        /// showing the old name while Apply quietly renamed them along with this one.
        /// </summary>
        private void StageFamilyDraft(FineTuneRow row, string newName)
        {
            string family = row.OriginalFamilyName;
            // A row with no original family name has no siblings to match, so only that row
            // receives the draft.
            if (string.IsNullOrEmpty(family))
            {
                row.FamilyName = newName;
                return;
            }

            // The sibling scan covers _allRows, including rows hidden by the category filter or
            // search, and skips siblings whose family can't be renamed.
            foreach (FineTuneRow sibling in _allRows.Where(r => r.CanRenameFamily
                && string.Equals(r.OriginalFamilyName ?? "", family, StringComparison.Ordinal)))
            {
                sibling.FamilyName = newName;
            }
        }

        private void ReplaceSelected_Click(object sender, RoutedEventArgs e) => DoReplace(true);
        private void ReplaceAll_Click(object sender, RoutedEventArgs e) => DoReplace(false);

        private void DoReplace(bool onlySelected)
        {
            string find = FindBox.Text ?? "";
            if (string.IsNullOrEmpty(find))
            {
                MessageBox.Show("Type text to find first.", "Nothing to do", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string replace = ReplaceBox.Text ?? "";
            // string.Replace matches case-sensitively and ordinally, and replaces every
            // occurrence: "Door-Single-Lh" with "-" → "_" gives "Door_Single_Lh". The empty Find
            // check above matters because Replace throws on an empty search string.
            StageTransform(name => (name ?? "").Replace(find, replace), onlySelected, "Find & Replace");
        }

        private void PrefixSelected_Click(object sender, RoutedEventArgs e) => DoPrefix(true);
        private void PrefixAll_Click(object sender, RoutedEventArgs e) => DoPrefix(false);

        private void DoPrefix(bool onlySelected)
        {
            string prefix = PrefixBox.Text ?? "";
            if (string.IsNullOrEmpty(prefix))
            {
                MessageBox.Show("Type a prefix first.", "Nothing to do", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Concatenation treats a null name as empty, so a row with no name becomes just the
            // prefix. The same holds for the suffix below.
            StageTransform(name => prefix + name, onlySelected, "Prefix");
        }

        private void SuffixSelected_Click(object sender, RoutedEventArgs e) => DoSuffix(true);
        private void SuffixAll_Click(object sender, RoutedEventArgs e) => DoSuffix(false);

        private void DoSuffix(bool onlySelected)
        {
            string suffix = SuffixBox.Text ?? "";
            if (string.IsNullOrEmpty(suffix))
            {
                MessageBox.Show("Type a suffix first.", "Nothing to do", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            StageTransform(name => name + suffix, onlySelected, "Suffix");
        }

        // ------------------------------------------------------------------
        // STANDARD NAMING
        // ------------------------------------------------------------------

        private string OriginatorCode
        {
            get { return OriginatorBox?.Text?.Trim() ?? ""; }
        }

        private string OwnerCode
        {
            get { return OwnerBox?.Text?.Trim() ?? ""; }
        }

        /// <summary>The chosen discipline's code alone, for the schema lookup and live sample.</summary>
        private string SelectedDisciplineCode
        {
            get
            {
                string choice = DisciplineCombo?.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(choice))
                {
                    return "";
                }

                // "AR — Name" gives "AR". Text with no dash, or a dash at position 0, is used
                // whole after trimming.
                int dash = choice.IndexOf('—');
                return (dash > 0 ? choice.Substring(0, dash) : choice).Trim();
            }
        }

        /// <summary>
        /// Reads the active schema set and builds the controls it needs — or hides the discipline
        /// panel when no Types or Families schema is loaded, since the controls would have
        /// nothing to drive.
        /// </summary>
        private void BuildSchemaControls()
        {
            NamingSchemaSet set = NamingSchemaStore.Current;
            bool hasDocument = set != null
                && (set.AllFor(SchemaTarget.Types).Count > 0
                    || set.AllFor(SchemaTarget.Families).Count > 0);

            DisciplinePanel.Visibility = hasDocument ? Visibility.Visible : Visibility.Collapsed;

            if (!hasDocument)
            {
                ExtraSegmentsPanel.Children.Clear();
                _extraBoxes.Clear();
                return;
            }

            _categoryDisciplines = NamingHelpers.BuildMeaningMap(set);

            // The combo is filled only once. Setting SelectedIndex here fires Discipline_Changed,
            // which returns early during construction, so the boxes are built explicitly below.
            if (DisciplineCombo.Items.Count == 0)
            {
                //Listed by discipline code, as "code — name"
                DisciplineCombo.ItemsSource = WorksetService.CurrentSettings
                    .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(kvp => kvp.Key + " — " + kvp.Value)
                    .ToList();
                DisciplineCombo.SelectedIndex = 0;
            }

            RebuildExtraBoxes();
        }

        /// <summary>
        /// One free-text box per editable segment of the loaded schema, so any extra segment
        /// can still be typed.
        ///
        /// Rebuilt whenever the discipline (and so the schema) changes, keeping what has been typed.
        /// </summary>
        private void RebuildExtraBoxes()
        {
            //Remember typed values across a rebuild
            Dictionary<string, string> remembered =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, TextBox> kvp in _extraBoxes)
            {
                remembered[kvp.Key] = kvp.Value.Text;
            }

            ExtraSegmentsPanel.Children.Clear();
            _extraBoxes.Clear();

            // The boxes follow the schema loaded with false as the first argument, the value the
            // sample also uses. Rows load theirs with row.IsAnnotation in RecomputePreview.
            NamingSchema schema = NamingHelpers.LoadSchema(false, TargetIsFamilyName, SelectedDisciplineCode);
            if (schema == null)
            {
                SchemaPatternText.Text = "";
                return;
            }

            SchemaPatternText.Text = schema.Pattern + "\ne.g.  " + schema.Example;

            foreach (NamingSegment seg in NamingHelpers.GetSegments(schema))
            {
                //A segment without a name is labelled by its level number
                string label = seg.Name ?? "Level " + seg.Index;

                var lbl = new TextBlock
                {
                    Text = label,
                    FontSize = 10,
                    Margin = new Thickness(0, 0, 0, 3),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = (System.Windows.Media.Brush)FindResource("InkMuted")
                };

                var box = new TextBox
                {
                    Height = 24,
                    Padding = new Thickness(5, 2, 5, 2),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    FontSize = 11.5,
                    Margin = new Thickness(0, 0, 0, 6)
                };
                if (remembered.TryGetValue(label, out string previous))
                {
                    box.Text = previous;
                }
                box.TextChanged += StandardInput_TextChanged;

                if (seg.Values.Count > 0)
                {
                    // The tooltip lists at most the first 25 codes.
                    box.ToolTip = string.Join(", ", seg.Values.Take(25).Select(v => v.Code));
                }

                ExtraSegmentsPanel.Children.Add(lbl);
                ExtraSegmentsPanel.Children.Add(box);
                _extraBoxes[label] = box;
            }
        }

        private void Discipline_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized)
            {
                return;
            }

            RebuildExtraBoxes();
            RecomputePreview();
        }

        /// <summary>The schema's segment values for a given name, overridden by whatever
        /// is typed into the extra-segment boxes.</summary>
        private Dictionary<string, string> ExtrasFor(NamingSchema schema, string currentName)
        {
            Dictionary<string, string> extras =
                NamingHelpers.BuildSegmentMap(schema, currentName);

            foreach (KeyValuePair<string, TextBox> kvp in _extraBoxes)
            {
                string typed = kvp.Value.Text?.Trim();
                if (!string.IsNullOrWhiteSpace(typed))
                {
                    // A non-blank typed value overrides the segment value taken from the current
                    // name; blank boxes leave that value in place.
                    extras[kvp.Key] = typed;
                }
            }
            return extras;
        }

        /// <summary>
        /// Shows a sample name built from the current inputs, using the schema for the
        /// chosen discipline when one is loaded.
        /// </summary>
        private void UpdateStandardSample(string originator, string owner, string discipline, bool targetFamily)
        {
            if (StandardSampleText == null)
            {
                return;
            }

            NamingSchema schema = NamingHelpers.LoadSchema(false, targetFamily, discipline);
            if (schema == null)
            {
                // Without a schema the sample uses the plain label form with fixed sample parts.
                StandardSampleText.Text = "e.g.  " + CategoryNames.JoinLabelParts(originator, "ANN", "Grid Head", owner);
                return;
            }

            WallSplitting.ReportSettings sampleFields = new WallSplitting.ReportSettings
            {
                Title = originator,
                Prefix = owner,
                Suffix = discipline,
                Separator = "DOR",
                Footer = "Doors",
                Header = "D01",
                Replacements = ExtrasFor(schema, null)
            };
            string sampleName = NamingHelpers.ComposeName(schema, sampleFields);

            StandardSampleText.Text = "e.g.  " + sampleName;
        }

        /// <summary>Rebuilds the "Proposed Name" column from the current standard-naming inputs.</summary>
        /// <param name="rows">
        /// The rows to update. When null, the grid's current ItemsSource is used — which is what
        /// every input-change caller wants.
        /// </param>
        private void RecomputePreview(IEnumerable<FineTuneRow> rows = null)
        {
            List<FineTuneRow> preview = rows != null
                ? rows.ToList()
                : (RowsGrid?.ItemsSource as IEnumerable<FineTuneRow>)?.ToList() ?? new List<FineTuneRow>();
            if (preview.Count == 0)
            {
                return;
            }

            string originator = OriginatorCode;
            string owner = OwnerCode;
            bool targetFamily = TargetIsFamilyName;
            //The category map's discipline wins for any category it names; the Discipline box
            //covers the rest.
            string selectedDiscipline = SelectedDisciplineCode;

            Dictionary<string, string> disciplineByCategory = _categoryDisciplines;

            foreach (FineTuneRow row in preview)
            {
                // Only a null code is seeded from DefaultCode. A code deliberately set to "" stays
                // empty and shows PreviewNoCode.
                if (row.StandardCode == null)
                {
                    row.StandardCode = row.DefaultCode ?? "";
                }

                // The not-applicable check runs before the no-code check, so a system-family row
                // shows the n/a sentinel even when it has no code. StageStandard counts skipped
                // rows by these sentinels, so this order decides which count a row lands in.
                if (targetFamily && !row.CanRenameFamily)
                {
                    row.ProposedName = PreviewNotApplicable;
                    continue;
                }

                if (string.IsNullOrWhiteSpace(row.StandardCode))
                {
                    row.ProposedName = PreviewNoCode;
                    continue;
                }

                string currentName = targetFamily ? row.FamilyName : row.TypeName;

                string discipline = selectedDiscipline;
                // A non-blank discipline from the category map overrides the Discipline box for
                // that row. Categories the map lacks, or maps to blank, fall back to the selected
                // discipline.
                if (disciplineByCategory != null
                    && !string.IsNullOrWhiteSpace(row.CategoryName)
                    && disciplineByCategory.TryGetValue(row.CategoryName, out string mapped)
                    && !string.IsNullOrWhiteSpace(mapped))
                {
                    discipline = mapped;
                }

                // Each row loads its own schema, keyed by its annotation flag, the target and its
                // discipline. Rows in one grid can therefore follow different patterns.
                NamingSchema schema = NamingHelpers.LoadSchema(row.IsAnnotation, targetFamily, discipline);

                if (schema == null)
                {
                    //No schema loaded — the plain label form
                    string typePart = CategoryNames.StripLabelAffixes(currentName, originator, owner);
                    row.ProposedName = CategoryNames.JoinLabelParts(originator, row.StandardCode, typePart, owner);
                    continue;
                }

                WallSplitting.ReportSettings fields = new WallSplitting.ReportSettings
                {
                    Title = originator,
                    Prefix = owner,
                    Suffix = discipline,
                    Separator = row.StandardCode,
                    Footer = row.CategoryName,
                    Replacements = ExtrasFor(schema, currentName)
                };
                // Header is filled last because NormalizeTextWith receives the fields object and
                // so sees the values set above it.
                fields.Header = NamingHelpers.NormalizeTextWith(schema, currentName, fields);

                row.ProposedName = NamingHelpers.ComposeName(schema, fields);
            }

            // The sample always uses the Discipline box, never the per-category map, so it can
            // differ from the rows' proposed names.
            UpdateStandardSample(originator, owner, selectedDiscipline, targetFamily);
        }

        private void StandardInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized)
            {
                return;
            }

            // The originator and owner are saved on every keystroke, not only when the window
            // closes.
            UserSettings.SetOriginatorAndOwner(OriginatorCode, OwnerCode);
            RecomputePreview();
        }

        private void TargetRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized)
            {
                return;
            }
            RecomputePreview();
        }

        private void RefreshPreview_Click(object sender, RoutedEventArgs e)
        {
            RecomputePreview();
        }

        // ------------------------------------------------------------------
        // CATEGORY CODE SHEET  (import / export / per-row codes, stage only)
        // ------------------------------------------------------------------

        private void UpdateCodeSheetStatus()
        {
            int imported = CategoryNames.EntryCount;

            // A schema-set description is shown only when codes come from the loaded schema rather
            // than from an imported file.
            if (string.IsNullOrEmpty(_codeSheetPath) && NamingSchemaStore.IsLoaded && imported > 0)
            {
                CodeSheetStatusText.Text =
                    NamingSchemaStore.DescribeTarget(SchemaTarget.Types) + $"  ·  {imported} category code(s).";
                return;
            }

            CodeSheetStatusText.Text = imported == 0
                ? "Using built-in codes."
                : $"Using imported sheet — {imported} category code(s)" +
                  (string.IsNullOrEmpty(_codeSheetPath)
                      ? "."
                      : " from " + Path.GetFileName(_codeSheetPath) + ".");
        }

        /// <summary>Every row starts from its default code again, discarding any codes set
        /// for the previous sheet.</summary>
        private void ReseedCodesFromTable()
        {
            foreach (FineTuneRow row in _allRows)
            {
                // This overwrites every code, including ones typed into the grid or set with Set
                // Code.
                row.StandardCode = row.DefaultCode ?? "";
            }
            RecomputePreview();
        }

        private void ExportCodeSheet_Click(object sender, RoutedEventArgs e)
        {
            // Previewing every row first seeds StandardCode on rows the filter has hidden and
            // RecomputePreview has never touched. Without this, the export would see null codes
            // for them.
            RecomputePreview(_allRows);   // export the full table, not just the filtered view

            SaveFileDialog dlg = new SaveFileDialog
            {
                Title = "Export Category Code Sheet",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = "PELBEZA_Category_Codes.xlsx"
            };

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            try
            {
                List<WallTypeInfo> sheet = _sheetService.BuildExportRows(_allRows);
                _sheetService.SaveExport(dlg.FileName, sheet);

                MessageBox.Show(
                    $"Wrote {sheet.Count} categor(ies) to:\n{dlg.FileName}\n\n" +
                    "Edit the Code column, then use Import to bring it back.",
                    "Code sheet exported", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not write the sheet:\n" + ex.Message,
                    "Export failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ImportCodeSheet_Click(object sender, RoutedEventArgs e)
        {
            // Importing reloads the rows, which drops every draft, so confirmation comes before
            // the file dialog.
            if (!ConfirmDiscardPending("Importing a code sheet"))
            {
                return;
            }

            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "Import Category Code Sheet",
                Filter = "Excel Files (*.xlsx)|*.xlsx"
            };

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            try
            {
                Dictionary<string, string> map = _sheetService.ReadCodeMap(dlg.FileName, out List<string> warnings);

                // An empty map returns before SetOverrides, so the current codes and the sheet
                // path stay as they were.
                if (map.Count == 0)
                {
                    MessageBox.Show(
                        warnings.Count > 0
                            ? string.Join(Environment.NewLine, warnings)
                            : "No Category/Code pairs were found in that sheet.",
                        "Nothing imported", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                CategoryNames.SetOverrides(map);
                _codeSheetPath = dlg.FileName;

                LoadRows();      // rebuild rows so categories drive the filter
                // Reseeding must follow LoadRows because it walks the rows LoadRows has just
                // created.
                ReseedCodesFromTable();
                UpdateCodeSheetStatus();

                // Only categories present in this model are counted, so matched can be lower than
                // map.Count.
                int matched = _categoryItems.Count(c => map.ContainsKey(c.Name));
                string msg = $"Imported {map.Count} category code(s).\n" +
                             $"{matched} of them match a category in this model.";

                if (warnings.Count > 0)
                {
                    msg += "\n\nWarnings:\n" + string.Join("\n", warnings.Take(15));
                }

                MessageBox.Show(msg, "Code sheet imported",
                    MessageBoxButton.OK,
                    warnings.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not read the sheet:\n" + ex.Message,
                    "Import failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClearCodeSheet_Click(object sender, RoutedEventArgs e)
        {
            // Clearing reloads the rows as well, which drops the drafts.
            if (!ConfirmDiscardPending("Clearing the code sheet"))
            {
                return;
            }

            CategoryNames.ResetOverrides();
            _codeSheetPath = null;

            LoadRows();   // categories go back to the full data-driven set
            ReseedCodesFromTable();

            UpdateCodeSheetStatus();
        }

        private void SetCode_Click(object sender, RoutedEventArgs e)
        {
            string code = CodeBox.Text?.Trim() ?? "";

            // Set Code acts on highlighted rows, not ticked ones. An empty CodeBox is allowed and
            // clears the code, after which those rows preview as PreviewNoCode.
            List<FineTuneRow> selected = RowsGrid.SelectedItems
                .Cast<object>().OfType<FineTuneRow>().ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Select one or more rows in the grid first.", "Set Code",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            foreach (FineTuneRow row in selected)
            {
                row.StandardCode = code;
            }
            // Only the edited rows are recomputed; the rest of the grid keeps its previous
            // proposed names.
            RecomputePreview(selected);
        }

        // ------------------------------------------------------------------
        // STAGE STANDARD NAMING  (stage only — Apply writes)
        // ------------------------------------------------------------------

        private void StageStandardSelected_Click(object sender, RoutedEventArgs e) =>
            StageStandard(true);

        private void StageStandardAll_Click(object sender, RoutedEventArgs e) =>
            StageStandard(false);

        /// <summary>
        /// Stages the standard naming for the chosen scope. Unlike the other tools this one
        /// does not edit a name — it replaces the whole name with the row's proposed name.
        /// Rows with no category code, or whose family can't be renamed, are skipped.
        /// </summary>
        private void StageStandard(bool onlySelected)
        {
            // The proposed names are rebuilt from the current inputs before scoping, because the
            // scope below is chosen by comparing ProposedName with the sentinels.
            RecomputePreview();

            List<FineTuneRow> source = RowsFor(onlySelected);
            // Rows without a code are counted over the whole scope, before the sentinel rows are
            // filtered out, so the message and hint can report how many were skipped.
            int noCode = source.Count(r => r.ProposedName == PreviewNoCode);
            List<FineTuneRow> scope = source.Where(r =>
                    !string.IsNullOrWhiteSpace(r.ProposedName) &&
                    r.ProposedName != PreviewNoCode &&
                    r.ProposedName != PreviewNotApplicable)
                .ToList();

            if (scope.Count == 0)
            {
                MessageBox.Show(
                    noCode > 0
                        ? $"All {noCode} row(s) in that scope have no category code — type one " +
                          "into the Code cell, or use \"Set Code\" on a selection."
                        : TargetIsFamilyName
                            ? "No renameable Family Name rows in that scope (system families and patterns can't be renamed here)."
                            : "Nothing in that scope.",
                    "Nothing to do", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The precomputed scope is passed in, so StageRowTransform stages exactly the rows
            // that passed the sentinel filter and does not reread the grid. For a family target it
            // still stages one name per family.
            StageRowTransform(r => r.ProposedName, onlySelected, "Standard naming", scope);

            if (noCode > 0)
            {
                // This appends to the hint StageRowTransform has just written, rather than
                // replacing it.
                HintText.Text += $"  {noCode} row(s) skipped — no category code.";
            }
        }

        private void ClearInputs_Click(object sender, RoutedEventArgs e)
        {
            FindBox.Clear();
            ReplaceBox.Clear();
            PrefixBox.Clear();
            SuffixBox.Clear();
        }

        /// <summary>
        /// Type / Family Name cells are editable; a committed edit is staged as a draft, which
        /// Apply and Undo already handle. A Code edit only refreshes that row's preview.
        /// Both run after the binding has written the edited value back to the row.
        /// </summary>
        private void RowsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // A cancelled edit is ignored; the binding has not written it to the row.
            if (e.EditAction != DataGridEditAction.Commit)
            {
                return;
            }

            if (!(e.Row?.Item is FineTuneRow row))
            {
                return;
            }

            // Routing depends on the column header text, so renaming a header in the XAML silently
            // turns its edits into no-ops here.
            string header = e.Column?.Header as string;

            if (header == "Code")
            {
                // CellEditEnding is raised before the binding has pushed the edited text into the
                // row. Posting the work at Background priority lets that write land first, so the
                // preview reads the new code rather than the old one.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RecomputePreview(new[] { row });
                }), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            bool family = header == "Family Name";
            if (!family && header != "Type Name")
            {
                return;
            }

            // This is deferred for the same reason as the Code branch: StageInlineEdit reads
            // row.FamilyName / row.TypeName, which only hold the typed text once the pending
            // commit has run.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                StageInlineEdit(row, isFamily: family);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void StageInlineEdit(FineTuneRow row, bool isFamily)
        {
            //A Family Name edit renames every type under the family
            string typed = (isFamily ? row.FamilyName : row.TypeName)?.Trim() ?? "";
            // A blank or whitespace-only edit reverts to the name read from the model, not to an
            // earlier draft, and nothing is staged.
            if (typed.Length == 0)
            {
                if (isFamily)
                {
                    row.FamilyName = row.OriginalFamilyName;
                }
                else
                {
                    row.TypeName = row.OriginalTypeName;
                }
                MessageBox.Show("The name can't be empty.", "Fine Tuning",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // This check comes after the empty check, so a blank edit on a system family shows
            // only the empty-name message.
            if (isFamily && !row.CanRenameFamily)
            {
                row.FamilyName = row.OriginalFamilyName;
                MessageBox.Show(
                    "A system family's Family Name can't be renamed via the Revit API — only its Type Name.",
                    "Fine Tuning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (isFamily)
            {
                StageFamilyDraft(row, typed);
            }
            else
            {
                row.TypeName = typed;
            }

            RecomputePreview(new[] { row });
            UpdateFooter();
        }

        // ------------------------------------------------------------------
        // APPLY / UNDO  (the only things that touch the model's names)
        // ------------------------------------------------------------------

        /// <summary>
        /// What an Apply will actually write:
        ///
        ///  • The INCLUDE tick decides whether a type's name is applied AT ALL. A type that is
        ///    deliberately unticked is one the user has decided not to rename — and renaming its
        ///    Family would rename every SIBLING type too. So a family change under any unticked
        ///    type is WITHHELD, and the user is told how many were left alone.
        ///
        ///  • Family edits are applied once per FAMILY, not once per type.
        /// </summary>
        private ApplyPlan BuildApplyPlan()
        {
            var plan = new ApplyPlan();

            //Type-name edits — only where the type itself is staged and still included.
            foreach (FineTuneRow row in _allRows.Where(r => r.HasPendingTypeChange))
            {
                // An unticked type with a staged name is counted as held back rather than dropped
                // silently, so the footer and the Apply prompt can report it.
                if (!row.IsIncluded)
                {
                    plan.HeldBackTypes++;
                    continue;
                }
                plan.TypeChanges.Add((row.TypeId, row.TypeName));
                plan.Undo.Add((row.TypeId, row.OriginalTypeName, false));
            }

            //Family-name edits — one per family, and only where EVERY type of it is included.
            foreach (var group in _allRows
                .Where(r => r.HasPendingFamilyChange)
                .GroupBy(r => r.OriginalFamilyName ?? "", StringComparer.Ordinal))
            {
                // Example: a family with 3 staged types, 1 of them unticked, gives held = 1. The
                // whole family is withheld and HeldBackFamilies goes up by one, however many of
                // its types were ticked.
                int held = group.Count(r => !r.IsIncluded);
                if (held > 0)
                {
                    plan.HeldBackFamilies++;
                    plan.Warnings.Add(
                        $"Family '{group.Key}' NOT renamed — {held} of its type(s) are unticked, and renaming a " +
                        "family renames every type under it. Tick them all to include it.");
                    continue;
                }

                //Several drafts for the same family should all agree; if they do not, say so rather
                //than silently picking one.
                var distinctNames = group.Select(r => r.FamilyName ?? "").Distinct(StringComparer.Ordinal).ToList();
                if (distinctNames.Count > 1)
                {
                    // When drafts disagree, the first distinct name in _allRows order wins, and a
                    // warning records how many there were.
                    plan.Warnings.Add($"'{group.Key}' had {distinctNames.Count} different names staged — used '{distinctNames[0]}'.");
                }

                FineTuneRow first = group.First();
                // The family is addressed through the id of its first staged type. The undo entry
                // stores the group key, the original family name, under that same id with
                // IsFamilyType = true.
                plan.FamilyChanges.Add((first.TypeId, distinctNames[0]));
                plan.Undo.Add((first.TypeId, group.Key, true));
            }

            return plan;
        }

        /// <summary>"2 type name(s) and 1 famil(ies)", for the footer and the Apply prompt.</summary>
        private static string HeldBackText(ApplyPlan plan)
        {
            var bits = new List<string>();
            if (plan.HeldBackTypes > 0) bits.Add($"{plan.HeldBackTypes} type name(s)");
            if (plan.HeldBackFamilies > 0) bits.Add($"{plan.HeldBackFamilies} famil(ies)");
            return string.Join(" and ", bits);
        }

        /// <summary>Writes the staged drafts the apply plan allows: type names first, then family names.</summary>
        private void ApplyPending_Click(object sender, RoutedEventArgs e)
        {
            ApplyPlan plan = BuildApplyPlan();

            if (plan.Total == 0)
            {
                MessageBox.Show(
                    PendingCount == 0
                        ? "Nothing is staged."
                        : "Everything staged is on unticked rows, so nothing would be written.\n\n" +
                          "The Include tick decides what Apply writes — tick the rows you do want renamed.",
                    "Apply Changes", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var familyChanges = plan.FamilyChanges;
            var typeChanges = plan.TypeChanges;
            var undo = plan.Undo;

            string summary = string.Join(" and ",
                new[]
                {
                    typeChanges.Count > 0 ? $"{typeChanges.Count} type name(s)" : null,
                    familyChanges.Count > 0 ? $"{familyChanges.Count} family name(s)" : null
                }.Where(s => s != null));

            string heldBack = plan.AnythingHeldBack
                ? "\n\n" + HeldBackText(plan) + " staged on unticked rows will NOT be written."
                : "";

            MessageBoxResult result = MessageBox.Show(
                $"Write {summary} to the model?{heldBack}\n\n" +
                $"Undo Last Apply restores the previous names.",
                "Apply Changes", MessageBoxButton.OKCancel, MessageBoxImage.Question);

            if (result != MessageBoxResult.OK)
            {
                return;
            }

            int families = 0;
            int types = 0;
            // The list starts with the plan's warnings, so withheld families and conflicting
            // drafts appear in the result message.
            List<string> failures = new List<string>(plan.Warnings);

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Type names are written before family names, and undo restores them in the same
                // order.
                if (typeChanges.Count > 0)
                {
                    (int applied, List<string> typeFailures) = _service.ApplyTypeNames(_doc, typeChanges);
                    types = applied;
                    failures.AddRange(typeFailures);
                }

                if (familyChanges.Count > 0)
                {
                    (int applied, List<string> familyFailures) = _service.RenameFamilies(_doc, familyChanges);
                    families = applied;
                    failures.AddRange(familyFailures);
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            if (families + types > 0)
            {
                // The undo snapshot is replaced only when at least one rename succeeded. An apply
                // where every write fails leaves the previous snapshot, and Undo, as they were.
                _lastSnapshot = undo;
                UndoButton.IsEnabled = true;
            }

            // Reloading rereads names from the model and records them as the new originals. Any
            // draft that Apply withheld is dropped, while the unticked state survives through the
            // excluded set in LoadRows.
            LoadRows();

            string msg = $"Applied.\n\nType names: {types} of {typeChanges.Count}\n" +
                         $"Family names: {families} of {familyChanges.Count}";

            if (plan.AnythingHeldBack)
            {
                msg += "\n\nLeft alone: " + HeldBackText(plan) + " on unticked rows. Those drafts have " +
                       "been cleared; the rows stay unticked, so stage them again after ticking.";
            }

            if (failures.Count > 0)
            {
                msg += "\n\nWarnings:\n" + string.Join("\n", failures.Take(20));
            }

            MessageBox.Show(msg, "Apply Changes",
                MessageBoxButton.OK,
                failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>Drops every staged draft and restores the grid from the model.</summary>
        private void DiscardPending_Click(object sender, RoutedEventArgs e)
        {
            int pending = PendingCount;
            if (pending == 0)
            {
                MessageBox.Show("Nothing is staged.", "Discard", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MessageBoxResult result = MessageBox.Show(
                $"Discard {pending} staged change(s) and go back to the names in the model?",
                "Discard Changes", MessageBoxButton.OKCancel, MessageBoxImage.Question);

            if (result != MessageBoxResult.OK)
            {
                return;
            }

            foreach (FineTuneRow row in _allRows)
            {
                row.RevertPending();
            }

            RecomputePreview();
            UpdateFooter();
            HintText.Text = $"Discarded {pending} staged change(s).";
        }

        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            if (_lastSnapshot.Count == 0)
            {
                MessageBox.Show("Nothing to undo.", "Undo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Undo ends with a reload that would drop any drafts, so they are confirmed away
            // first.
            if (!ConfirmDiscardPending("Undoing the last apply"))
            {
                return;
            }

            //Types are restored first, then families.
            var typeUndo = _lastSnapshot.Where(s => !s.IsFamilyType)
                .Select(s => (s.Id, s.Original)).ToList();
            var familyUndo = _lastSnapshot.Where(s => s.IsFamilyType)
                .Select(s => (s.Id, s.Original)).ToList();

            int restored = 0;
            List<string> failures = new List<string>();

            if (typeUndo.Count > 0)
            {
                (int applied, List<string> undoFailures) = _service.ApplyTypeNames(_doc, typeUndo);
                restored += applied;
                failures.AddRange(undoFailures);
            }

            if (familyUndo.Count > 0)
            {
                (int applied, List<string> undoFailures) = _service.RenameFamilies(_doc, familyUndo);
                restored += applied;
                failures.AddRange(undoFailures);
            }

            // The snapshot is cleared even when some restores failed; there is no second attempt.
            _lastSnapshot = new List<(ElementId, string, bool)>();
            UndoButton.IsEnabled = false;

            LoadRows();

            string msg = $"Restored: {restored} name(s)";
            if (failures.Count > 0)
            {
                msg += "\n\nWarnings:\n" + string.Join("\n", failures.Take(20));
            }

            MessageBox.Show(msg, "Undo", MessageBoxButton.OK, failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>The type and family renames an Apply will write, plus what it holds back.</summary>
        private sealed class ApplyPlan
        {
            public int HeldBackTypes;
            public int HeldBackFamilies;

            public bool AnythingHeldBack => HeldBackTypes > 0 || HeldBackFamilies > 0;

            /// <summary>
            /// Total counts writes, not rows: a family rename counts as one however many types it
            /// covers.
            /// </summary>
            public int Total => FamilyChanges.Count + TypeChanges.Count;

            public readonly List<(ElementId Id, string Name)> FamilyChanges =
                new List<(ElementId Id, string Name)>();

            public readonly List<(ElementId Id, string Name)> TypeChanges =
                new List<(ElementId Id, string Name)>();

            public readonly List<(ElementId Id, string Original, bool IsFamilyType)> Undo =
                new List<(ElementId Id, string Original, bool IsFamilyType)>();

            public readonly List<string> Warnings = new List<string>();
        }
    }
}
