/*
 * A Revit dialog with three jobs sharing one document and application handle: finding and deleting
 * project or shared parameter bindings; binding definitions from the shared-parameter file to
 * chosen categories, with undo and a purge of empty bindings; and staging, then applying,
 * parameter renames. Each job keeps its own row list and service object. Its handlers read the UI
 * state, call the service, then reload their list so the grid mirrors the model. Binding, undo and
 * purge wrap their service calls in a Revit Transaction that is rolled back on any exception.
 * Rename rows load on the first visit to that tab, and closing, reloading or undoing renames first
 * warns before staged renames are thrown away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;
using WallSplitting;

namespace PELBEZA.UI
{
    public partial class SharedParametersWindow : Window
    {
        /// <summary>
        /// The model that every service call reads or writes; it is fixed for the window's
        /// lifetime.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Application handle, passed to the service calls that read, set or scan the
        /// shared-parameter file.
        /// </summary>
        private readonly Autodesk.Revit.ApplicationServices.Application _app;
        /// <summary>
        /// Total rows returned by the last ReadSharedParameters call, already-bound ones included;
        /// it is only shown in the status line.
        /// </summary>
        private int _paramCount;
        private SharedParamNode? _lastParamAnchor;                      // shift-click range start
        private BindableCategory? _lastCatAnchor;                       // shift-click range start
        /// <summary>
        /// Stays false until the constructor has loaded everything. Text, checkbox and tab handlers
        /// return early while it is false, because WPF can raise them while InitializeComponent is
        /// still building the controls.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Set by the first LoadParamRows, so the rename grid is built on the first switch to that
        /// tab rather than in the constructor.
        /// </summary>
        private bool _paramRowsLoaded;

        // ---------------------------------------------------------
        //  FIND / REMOVE PARAMETERS
        // ---------------------------------------------------------

        private readonly ParameterReporter _auditService = new();
        /// <summary>
        /// Rows from the find tab's last search. Counts, ticks and value lists live on these row
        /// objects, so a new search replaces them all.
        /// </summary>
        private List<ProjectParameterRow> _findRows = new();

        // Enter-key shortcut for the search box.
        private void FdSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // The click handler never reads its event args, so null is passed for them.
            if (e.Key == Key.Enter) FdSearch_Click(sender, null!);
        }

        /// <summary>Search the model's project and shared parameters by name, and list them.</summary>
        private void FdSearch_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) { FdStatusText.Text = "No document."; return; }

            // An empty term is still searched; the status text below treats an empty result for it
            // as the project having no bound parameters at all.
            string term = FdSearchBox?.Text?.Trim() ?? "";
            bool matchCase = FdMatchCaseCheck?.IsChecked == true;

            // The wait cursor is cleared in finally, so an exception from the reader cannot leave
            // it stuck.
            Mouse.OverrideCursor = Cursors.Wait;
            try { _findRows = _auditService.ReadParameterRows(_doc, term, matchCase); }
            finally { Mouse.OverrideCursor = null; }

            // The values grid, caption and summary are reset because they described rows of the
            // previous result.
            FdGrid.ItemsSource = _findRows;
            FdValuesGrid.ItemsSource = null;
            FdSelectedName.Text = "Select a row to see its values.";
            FdSummaryText.Text = "";

            // Two empty-result messages: one when nothing is bound at all, one when the typed term
            // matched nothing.
            if (_findRows.Count == 0)
                FdStatusText.Text = term.Length == 0
                    ? "This project has no project or shared parameters bound."
                    : $"No project or shared parameter's name contains \"{term}\".";
            else
                FdStatusText.Text = $"{_findRows.Count:N0} parameter(s) found. Press \"Count values\" to see what they hold before deleting anything.";
        }

        /// <summary>Count, per parameter, how many elements/types carry a value — the whole model is read.</summary>
        private void FdCountValues_Click(object sender, RoutedEventArgs e)
        {
            // Counting needs rows to count, so the search must run first.
            if (_findRows.Count == 0) { FdStatusText.Text = "Search first."; return; }

            Mouse.OverrideCursor = Cursors.Wait;
            // Tallies are written into the existing row objects rather than returned, so the
            // CollectionView is refreshed next to make the grid re-read the changed properties.
            try { _auditService.FillValueTallies(_doc, _findRows, null); }
            finally { Mouse.OverrideCursor = null; }

            ((System.Windows.Data.CollectionView)FdGrid.Items).Refresh();

            // IsEmpty is read after the tally; for example, 12 rows with 9 empty gives "9 hold no
            // value anywhere, 3 carry data".
            int empty = _findRows.Count(r => r.IsEmpty);
            int withData = _findRows.Count - empty;
            FdStatusText.Text = $"{_findRows.Count:N0} parameter(s): {empty:N0} hold no value anywhere, {withData:N0} carry data. Click a row to see its values.";
            FdSummaryText.Text = empty > 0
                ? $"\"Tick empty only\" will tick the {empty:N0} that hold nothing."
                : "Every listed parameter holds data somewhere in this model.";
        }

        /// <summary>Show what the selected parameter holds.</summary>
        private void FdGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also hit when a new search clears the grid, which is why the values grid is emptied
            // here.
            if (FdGrid?.SelectedItem is not ProjectParameterRow row)
            {
                FdValuesGrid.ItemsSource = null;
                return;
            }

            FdSelectedName.Text = row.Name + "  —  " + row.ValuesText;
            // Before counting, the row's values are not known, so the caption is replaced with a
            // prompt instead of the uncounted ValuesText.
            FdValuesGrid.ItemsSource = row.Values;

            if (!row.ValuesCounted)
                FdSelectedName.Text = row.Name + "  —  press \"Count values\" to read the model.";
        }

        /// <summary>Ticks everything that holds no value once the values are counted.</summary>
        private void FdTickEmpty_Click(object sender, RoutedEventArgs e)
        {
            // With no search results there is nothing to tick.
            if (_findRows.Count == 0) return;

            // At least one counted row is required; without tallies, IsEmpty says nothing about a
            // row.
            if (!_findRows.Any(r => r.ValuesCounted))
            {
                FdStatusText.Text = "Press \"Count values\" first — nothing is known about what these hold yet.";
                return;
            }

            // Assigns rather than adds, so rows that carry data are unticked while the empty ones
            // are ticked.
            foreach (var row in _findRows) row.IsIncluded = row.IsEmpty;
            ((System.Windows.Data.CollectionView)FdGrid.Items).Refresh();

            int n = _findRows.Count(r => r.IsIncluded);
            FdStatusText.Text = $"Ticked {n:N0} parameter(s) that hold no value anywhere in this model.";
        }

        private void FdUntickAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in _findRows) row.IsIncluded = false;
            ((System.Windows.Data.CollectionView)FdGrid.Items).Refresh();
            // Status only; the counts and value lists on the rows are kept.
            FdStatusText.Text = "Nothing ticked.";
        }

        /// <summary>Deletes the ticked parameters, after a hard count of what they hold.</summary>
        private void FdDelete_Click(object sender, RoutedEventArgs e)
        {
            // Only ticked rows are deleted; the grid's highlighted selection plays no part.
            var ticked = _findRows.Where(r => r.IsIncluded).ToList();

            if (ticked.Count == 0)
            {
                MessageBox.Show("Tick the parameters to delete first.", "Nothing to do",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The two lists only shape the warning text and the icon. Neither blocks the delete
            // once the user presses OK.
            var notCounted = ticked.Where(r => !r.ValuesCounted).ToList();
            var withData = ticked.Where(r => r.ValuesCounted && !r.IsEmpty).ToList();

            var lines = new List<string>
            {
                $"Delete {ticked.Count:N0} parameter(s) from this project?",
                "",
                string.Join("\n", ticked.Take(25).Select(r =>
                    "    " + r.Name + (r.ValuesCounted
                        ? (r.IsEmpty ? "   (empty)" : $"   ({r.ElementsWithValue:N0} values)")
                        : "   (not counted)")))
            };
            // The dialog names at most 25 parameters; with 30 ticked, the last line reads "…and 5
            // more".
            if (ticked.Count > 25) lines.Add($"    …and {ticked.Count - 25:N0} more");

            if (notCounted.Count > 0)
            {
                lines.Add("");
                lines.Add($"⚠  {notCounted.Count:N0} of these have NOT been counted, so it is not known " +
                          "whether they hold anyone's data. Press \"Count values\" first.");
            }
            if (withData.Count > 0)
            {
                // Total element values lost, summed over the counted rows that hold data; only the
                // first ten of those rows are named.
                int lost = withData.Sum(r => r.ElementsWithValue);
                lines.Add("");
                lines.Add($"⚠  {withData.Count:N0} of these carry data — {lost:N0} element value(s) " +
                          "will be destroyed:");
                lines.Add(string.Join("\n", withData.Take(10).Select(r =>
                    $"        {r.Name} — {r.ElementsWithValue:N0}")));
            }
            lines.Add("");
            lines.Add("A shared parameter's definition stays in the shared-parameter file and can be " +
                      "bound again; the values in this model cannot be recovered except by Undo.");
            lines.Add("Revit's own Undo reverses this in one step.");

            // Warning icon when anything ticked is uncounted or holds data, plain question icon
            // otherwise.
            var img = notCounted.Count > 0 || withData.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question;
            if (MessageBox.Show(string.Join("\n", lines), "Delete Project Parameters",
                    MessageBoxButton.OKCancel, img) != MessageBoxResult.OK)
                return;

            Mouse.OverrideCursor = Cursors.Wait;
            ParameterReporter.PurgeResult result;
            // The result carries how many bindings went, how many were refused, and messages shown
            // afterwards.
            try { result = _auditService.RemoveParameterBindings(_doc, ticked); }
            finally { Mouse.OverrideCursor = null; }

            // Re-running the search replaces _findRows with fresh, uncounted rows, so earlier
            // tallies and ticks are gone after a delete.
            FdSearch_Click(sender, null!);   // refresh the list
            // The binding tab's tree is rebuilt too, since its already-bound flags may have
            // changed; any failure there is swallowed so the delete result is still reported.
            try { LoadParameters(); } catch { /* ignore */ }

            string summary = $"Removed {result.RemovedCount:N0} parameter(s) from the project.";
            if (result.FailedCount > 0) summary += $"\n{result.FailedCount:N0} were refused.";
            // At most 15 messages are appended.
            if (result.Messages.Count > 0)
                summary += "\n\n" + string.Join("\n", result.Messages.Take(15));

            FdSummaryText.Text = summary;
            MessageBox.Show(summary, "Delete Project Parameters", MessageBoxButton.OK,
                result.Messages.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        // ---------------------------------------------------------
        //  SHARED PARAMETER BINDING
        // ---------------------------------------------------------

        private readonly SharedParameterService _service = new();
        /// <summary>
        /// Group nodes for the binding tree, rebuilt from scratch by every LoadParameters, so tree
        /// ticks do not survive a reload.
        /// </summary>
        private List<SharedParamGroupNode> _groups = new();
        /// <summary>
        /// Every bindable category. IsSelected lives on these objects, so ticks persist while the
        /// filter changes which ones are listed.
        /// </summary>
        private List<BindableCategory> _allCats = new();
        /// <summary>
        /// Names handed to RemoveParameterBindings by the binding tab's Undo; emptied by Undo and
        /// by Purge.
        /// </summary>
        private List<string> _lastAddedNames = new();

        /// <summary>
        /// Order matters. The group picker and categories are filled before LoadParameters, whose
        /// UpdateStatus counts ticked categories. _isInitialized is set last so that search events
        /// during setup are ignored.
        /// </summary>
        public SharedParametersWindow(Document doc, Autodesk.Revit.ApplicationServices.Application app)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _doc = doc;
            _app = app;

            PopulateGroupCombo();
            LoadSpfName();
            LoadCategories();
            LoadParameters();           // also applies the filter + updates status

            _isInitialized = true;
            UpdateStatus();
        }

        /// Fills the parameter-group picker with the common built-in groups.
        private void PopulateGroupCombo()
        {
            // Pairs of label and group id; each id is stored in its item's Tag and read back by
            // SelectedGroup.
            var groups = new (string Label, ForgeTypeId Id)[]
            {
                ("Text",                Autodesk.Revit.DB.GroupTypeId.Text),
                ("Identity Data",       Autodesk.Revit.DB.GroupTypeId.IdentityData),
                ("Dimensions",          Autodesk.Revit.DB.GroupTypeId.Geometry),
                ("Constraints",         Autodesk.Revit.DB.GroupTypeId.Constraints),
                ("Data",                Autodesk.Revit.DB.GroupTypeId.Data),
                ("Materials and Finishes", Autodesk.Revit.DB.GroupTypeId.Materials),
                ("Mechanical",          Autodesk.Revit.DB.GroupTypeId.Mechanical),
                ("Electrical",          Autodesk.Revit.DB.GroupTypeId.Electrical),
                ("Structural",          Autodesk.Revit.DB.GroupTypeId.Structural),
                ("Phasing",             Autodesk.Revit.DB.GroupTypeId.Phasing),
                ("General",             Autodesk.Revit.DB.GroupTypeId.General),
                ("Other",               new ForgeTypeId()),   // invalid id = Revit's "Other" group
            };
            foreach (var g in groups)
                GroupCombo.Items.Add(new ComboBoxItem { Content = g.Label, Tag = g.Id });
            // Text is preselected, matching the fallback in SelectedGroup.
            GroupCombo.SelectedIndex = 0;
        }

        /// Read the currently-picked parameter group from the combo box.
        private ForgeTypeId SelectedGroup()
        {
            // The Other entry's empty ForgeTypeId still passes this test and is returned as is;
            // Text is returned only when no tagged item is picked.
            if (GroupCombo.SelectedItem is ComboBoxItem cbi && cbi.Tag is ForgeTypeId gid)
                return gid;
            return Autodesk.Revit.DB.GroupTypeId.Text;
        }

        private void LoadSpfName()
        {
            // Only the file name is shown; an empty or blank path shows "(none)".
            var path = _service.GetSharedParameterFilename(_app);
            SpfNameText.Text = string.IsNullOrWhiteSpace(path) ? "(none)" : System.IO.Path.GetFileName(path);
        }

        private void LoadParameters()
        {
            // Warnings from reading the file are shown together in one box, and loading goes on.
            var rows = _service.ReadSharedParameters(_app, _doc, out var warns);
            if (warns.Count > 0)
                MessageBox.Show(string.Join(Environment.NewLine, warns), "Shared parameters",
                    MessageBoxButton.OK, MessageBoxImage.Information);

            // Groups are sorted by name, and children by name within each group. Each child keeps
            // a Parent link, and each group's SelectionChanged is wired to UpdateStatus.
            _groups = rows.GroupBy(r => r.GroupName).OrderBy(g => g.Key)
                .Select(g =>
                {
                    var grp = new SharedParamGroupNode { Name = g.Key };
                    foreach (var r in g.OrderBy(x => x.Name))
                        grp.Children.Add(new SharedParamNode
                        {
                            Name = r.Name, TypeName = r.TypeName,
                            AlreadyBound = r.AlreadyBound, Definition = r.Definition,
                            Parent = grp
                        });
                    grp.SelectionChanged += UpdateStatus;
                    return grp;
                }).ToList();

            // Counts every row read, including rows the filter later hides.
            _paramCount = rows.Count;
            ApplyParamFilter();
            UpdateStatus();
        }

        private void LoadCategories()
        {
            _allCats = _service.GetBindableCategories(_doc);
            ApplyCatFilter();
        }

        private void ApplyParamFilter()
        {
            _lastParamAnchor = null;            // selection may move under the anchor
            var term = ParamSearchBox?.Text?.Trim() ?? "";
            bool hasTerm = !string.IsNullOrEmpty(term);

            foreach (var grp in _groups)
            {
                // A group whose name contains the term shows all its children. A null group name
                // gives false, because comparing a null int? with 0 is false.
                bool groupMatch = grp.Name?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
                int visible = 0;
                foreach (var child in grp.Children)
                {
                    // With no term, everything is shown; otherwise a child shows if its own name
                    // or its group's name contains the term, ignoring case.
                    bool show = !hasTerm || groupMatch ||
                                (child.Name?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
                    child.IsVisible = show;
                    if (show) visible++;
                }
                // For example, the term "fire" hides a group named "Walls" unless one of its
                // children matches.
                grp.IsVisible = !hasTerm || groupMatch || visible > 0;
                // Expansion is only forced while searching, so clearing the box leaves groups
                // expanded or collapsed as the last search left them.
                if (hasTerm) grp.IsExpanded = grp.IsVisible;
            }

            // Setting ItemsSource to null first makes the TreeView rebuild from the same list
            // instance; assigning the same reference directly would change nothing.
            ParamTree.ItemsSource = null;
            ParamTree.ItemsSource = _groups;
        }

        private void ExpandAll_Click(object sender, RoutedEventArgs e)
        { foreach (var g in _groups) g.IsExpanded = true; }

        private void CollapseAll_Click(object sender, RoutedEventArgs e)
        { foreach (var g in _groups) g.IsExpanded = false; }

        private void ParamTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Finds the CheckBox the click landed in, if any, by walking up from the clicked
            // element.
            var box = GridCheckBoxes.FindAncestorOrSelf<CheckBox>(e.OriginalSource as DependencyObject);
            if (box == null) return;   // not a checkbox click
            // Marking the event handled stops the CheckBox toggling itself, so the state below is
            // flipped once, by this code alone.
            e.Handled = true;

            if (box.DataContext is SharedParamNode node)
            {
                // The clicked node's new state is also what a Shift-click applies to the whole
                // span.
                bool newState = !node.IsSelected;
                node.IsSelected = newState;

                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _lastParamAnchor != null
                    && !ReferenceEquals(_lastParamAnchor, node))
                {
                    // The span covers visible leaves only, so rows hidden by the filter keep their
                    // ticks; for example, an anchor at index 5 and a click at index 2 set indices
                    // 2 through 5.
                    var leaves = VisibleOrderedLeaves();
                    int from = leaves.IndexOf(_lastParamAnchor);
                    int to = leaves.IndexOf(node);
                    // If either end is not among the visible leaves, only the clicked node
                    // changes.
                    if (from >= 0 && to >= 0)
                        for (int i = Math.Min(from, to); i <= Math.Max(from, to); i++)
                            leaves[i].IsSelected = newState;
                }

                // The clicked node becomes the next anchor whether or not Shift was held.
                _lastParamAnchor = node;
                UpdateStatus();
                return;
            }

            if (box.DataContext is SharedParamGroupNode group)
            {
                // SelectionState is null for a mixed group, so a mixed or unticked group gets
                // ticked in full and a fully ticked one is unticked.
                group.SetAll(!group.SelectionState.GetValueOrDefault());
                UpdateStatus();
            }
        }

        /// Visible (filter-passing) leaves in tree order — Shift-click span.
        private List<SharedParamNode> VisibleOrderedLeaves()
        {
            // Built in the same group-then-child order as the tree, so the indices match what the
            // user sees.
            var list = new List<SharedParamNode>();
            foreach (var g in _groups)
            {
                if (!g.IsVisible) continue;
                foreach (var c in g.Children)
                    if (c.IsVisible) list.Add(c);
            }
            return list;
        }

        private void SelectAllParams_Click(object sender, RoutedEventArgs e)
        {
            // Ticks every node, hidden ones included, and clears the anchor because the old span
            // no longer means anything.
            foreach (var g in _groups) g.SetAll(true);
            _lastParamAnchor = null;
            UpdateStatus();
        }

        private void SelectNoParams_Click(object sender, RoutedEventArgs e)
        {
            foreach (var g in _groups) g.SetAll(false);
            _lastParamAnchor = null;
            UpdateStatus();
        }

        /// <summary>
        /// Reads all children regardless of the filter, so counts and binding include ticked nodes
        /// that the search currently hides.
        /// </summary>
        private IEnumerable<SharedParamNode> AllSelectedNodes() =>
            _groups.SelectMany(g => g.Children).Where(c => c.IsSelected);

        private void ApplyCatFilter()
        {
            _lastCatAnchor = null;              // filtered list will move under the anchor
            var term = CatSearchBox?.Text?.Trim() ?? "";
            IEnumerable<BindableCategory> view = _allCats;
            if (!string.IsNullOrEmpty(term))
                view = view.Where(c => c.Name?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
            // Materialised to a fresh list so that CategoryCheck_Changed can index the shown
            // order.
            CategoryList.ItemsSource = view.ToList();
        }

        // ----- search -----------------------------------------------------

        private void ParamSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        { if (!_isInitialized) return; ApplyParamFilter(); }

        /// <summary>
        /// Filtering runs on every keystroke once the window is built.
        /// </summary>
        private void CatSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        { if (!_isInitialized) return; ApplyCatFilter(); }

        // ----- selection --------------------------------------------------

        private void CategoryCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            // The category comes from the clicked box's DataContext; its IsSelected is taken as
            // the new state that a Shift range copies.
            var cat = (sender as CheckBox)?.DataContext as BindableCategory;

            if (cat != null && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _lastCatAnchor != null
                && !ReferenceEquals(_lastCatAnchor, cat))
            {
                // The range runs over the filtered list as shown, so categories hidden by the
                // search keep their state.
                var shown = (CategoryList.ItemsSource as IEnumerable<BindableCategory>)?.ToList()
                            ?? new List<BindableCategory>();
                int from = shown.IndexOf(_lastCatAnchor);
                int to = shown.IndexOf(cat);
                if (from >= 0 && to >= 0)
                {
                    bool state = cat.IsSelected;
                    for (int i = Math.Min(from, to); i <= Math.Max(from, to); i++)
                        shown[i].IsSelected = state;

                    // Reassigning the same source through null makes the list re-create its
                    // checkboxes, so the items changed in the range show their new state.
                    var source = CategoryList.ItemsSource;
                    CategoryList.ItemsSource = null;
                    CategoryList.ItemsSource = source;
                }
            }

            // A box with no category DataContext leaves the anchor null.
            _lastCatAnchor = cat;
            UpdateStatus();
        }

        /// <summary>
        /// Works on all categories, not just the filtered ones, then rebuilds the list so the boxes
        /// reflect the change.
        /// </summary>
        private void SelectAllCats_Click(object sender, RoutedEventArgs e)
        { foreach (var c in _allCats) c.IsSelected = true; ApplyCatFilter(); _lastCatAnchor = null; UpdateStatus(); }

        private void SelectNoCats_Click(object sender, RoutedEventArgs e)
        { foreach (var c in _allCats) c.IsSelected = false; ApplyCatFilter(); _lastCatAnchor = null; UpdateStatus(); }

        /// <summary>
        /// Rereads the file name and rebuilds the tree, which drops the current parameter ticks.
        /// </summary>
        private void RefreshParams_Click(object sender, RoutedEventArgs e)
        { LoadSpfName(); LoadParameters(); }

        private void BrowseSpfButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Select Shared Parameter File", Filter = "Shared Parameter Files (*.txt)|*.txt|All files (*.*)|*.*" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // If any step here throws, the error is shown and the rest of the reload is
                // skipped.
                _service.SetSharedParameterFilename(_app, dlg.FileName);
                LoadSpfName();
                LoadParameters();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not set the shared parameter file:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Used by the binding tab; switching tabs calls it again because the rename tab overwrites
        /// FooterSummaryText.
        /// </summary>
        private void UpdateStatus()
        {
            int cats = _allCats.Count(c => c.IsSelected);
            int pars = AllSelectedNodes().Count();
            ParamCountText.Text = $"{_paramCount} parameters";
            ParamSelectedText.Text = $"{pars} selected";
            CatSelectedText.Text = $"{cats} categories selected";
            // Add needs at least one ticked parameter and one ticked category.
            AddButton.IsEnabled = pars > 0 && cats > 0;
            // For example, 3 ticked parameters and no categories read "3 parameter(s) selected ·
            // tick at least one category".
            FooterSummaryText.Text = pars == 0 ? "Select one or more shared parameters"
                : cats == 0 ? $"{pars} parameter(s) selected · tick at least one category"
                : $"Ready to bind {pars} parameter(s) to {cats} categorie(s)";
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Nodes without a Definition are dropped, so the count confirmed below can be lower
            // than the ticked count.
            var defs = AllSelectedNodes().Select(p => p.Definition).Where(d => d != null).ToList();
            // The null-forgiving operator assumes every ticked category carries its Category
            // object.
            var cats = _allCats.Where(c => c.IsSelected).Select(c => c.Category!).ToList();

            if (defs.Count == 0 || cats.Count == 0)
            { MessageBox.Show("Select at least one parameter and one category.", "Nothing to add", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            // When the Instance radio is not checked, the parameters are bound as type parameters.
            bool asInstance = InstanceRadio.IsChecked == true;
            var group = SelectedGroup();

            if (MessageBox.Show($"Bind {defs.Count} shared parameter(s) to {cats.Count} categorie(s) as {(asInstance ? "Instance" : "Type")} parameters?",
                    "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            ElementTally res;
            // Everything the service binds happens in one transaction, committed only if
            // BindParameters returns. An exception rolls it all back and the handler returns
            // without a report.
            using (var t = new Transaction(_doc, "PELBEZA - Add Shared Parameters"))
            {
                t.Start();
                try
                {
                    res = _service.BindParameters(_doc, _app, defs, cats, asInstance, group);
                    t.Commit();
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    MessageBox.Show("Rolled back due to error:\n" + ex.Message, "Add failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            _lastAddedNames = res.Errors;
            // Undo is offered only when the stored list is non-empty.
            UndoButton.IsEnabled = _lastAddedNames.Count > 0;

            var lines = new List<string>();
            // Each non-zero tally adds a line; when none does, the box says "Not bound: 0".
            if (res.UpdatedCount > 0) lines.Add($"Already bound (left as-is): {res.UpdatedCount}");
            if (res.DeletedCount > 0) lines.Add($"Revit refused the binding: {res.DeletedCount}");
            if (res.SkippedCount > 0) lines.Add($"Failed with an error: {res.SkippedCount}" + (string.IsNullOrEmpty(res.Label) ? "" : " — first: " + res.Label));

            // Cap category-name list at ~6 entries to keep the dialog tight.
            var catNames = cats.Select(c => c.Name).ToList();
            // With 9 categories, the preview is the first six names followed by " … (+3 more)".
            string catPreview = catNames.Count > 6
                ? string.Join(", ", catNames.Take(6)) + $" … (+{catNames.Count - 6} more)"
                : string.Join(", ", catNames);

            // Compose the optional notes line (capped at 10 entries).
            string notes = "";
            if (res.Warnings.Count > 0)
            {
                // With 14 warnings, the box shows ten and then "… and 4 more.".
                var show = res.Warnings.Take(10).ToList();
                notes = "\n\nNotes:\n" + string.Join("\n", show);
                if (res.Warnings.Count > show.Count)
                    notes += $"\n… and {res.Warnings.Count - show.Count} more.";
            }

            // Warning icon when anything was refused, failed or warned; information icon
            // otherwise.
            MessageBox.Show(
                "Done.\n\n" +
                $"Bound: {res.CreatedCount}" +
                (lines.Count > 0 ? "\n" + string.Join("\n", lines) : "\nNot bound: 0") +
                $"\n\nCategories covered: {catPreview}" +
                $"\nBound as: {(asInstance ? "Instance" : "Type")} parameters" +
                notes,
                "Shared parameters added", MessageBoxButton.OK,
                (res.DeletedCount > 0 || res.SkippedCount > 0 || res.Warnings.Count > 0)
                    ? MessageBoxImage.Warning : MessageBoxImage.Information);
            LoadParameters();           // newly-bound params now show as already-bound
        }

        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty list means no binding step is waiting to be undone.
            if (_lastAddedNames.Count == 0)
            { MessageBox.Show("Nothing to undo.", "Undo", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            if (MessageBox.Show($"Remove the {_lastAddedNames.Count} parameter binding(s) added in the last step?",
                    "Confirm Undo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            int removed;
            // Removal runs in its own transaction. On failure it rolls back and the name list is
            // kept, so Undo can be tried again.
            using (var t = new Transaction(_doc, "PELBEZA - Undo Add Shared Parameters"))
            {
                t.Start();
                try { removed = _service.RemoveParameterBindings(_doc, _lastAddedNames); t.Commit(); }
                catch (Exception ex) { t.RollBack(); MessageBox.Show("Undo rolled back:\n" + ex.Message, "Undo failed", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            }

            // Cleared after success, which makes Undo a single step.
            _lastAddedNames = new List<string>();
            UndoButton.IsEnabled = false;
            MessageBox.Show($"Undo complete.\n\nRemoved: {removed}", "Undo done", MessageBoxButton.OK, MessageBoxImage.Information);
            LoadParameters();
        }

        // ---------------------------------------------------------------
        //  Purge unused shared parameters
        // ---------------------------------------------------------------

        private void PurgeButton_Click(object sender, RoutedEventArgs e)
        {
            // Scan first and tell the user what's about to go — purging is
            // destructive across the whole project, so this needs explicit
            // confirmation rather than just running on click.
            List<string> empty;
            // The wait cursor is set inside the try, so the finally resets it even when the scan
            // throws and the catch returns.
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                empty = _service.FindUnusedBoundParameters(_doc, _app);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not scan for unused parameters:\n" + ex.Message, "Purge",
                    MessageBoxButton.OK, MessageBoxImage.Error); return;
            }
            finally { Mouse.OverrideCursor = null; }

            // With nothing found, the user is told what counts as unused and no transaction is
            // opened.
            if (empty.Count == 0)
            { MessageBox.Show("No empty/unused shared parameters were found.\n\nA parameter is only flagged when it's bound to the project but no element or type carries a value for it.", "Purge unused", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            // Names at most 30 parameters; 45 found gives "… and 15 more.".
            var preview = string.Join("\n", empty.Take(30)) + (empty.Count > 30 ? $"\n… and {empty.Count - 30} more." : "");
            if (MessageBox.Show($"These {empty.Count} shared parameter(s) are bound to the project but empty/unused " +
                    $"on every element and type:\n\n{preview}\n\nRemove their project bindings?",
                    "Purge unused shared parameters", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            int removed;
            using (var t = new Transaction(_doc, "PELBEZA - Purge Unused Shared Parameters"))
            {
                t.Start();
                // All found bindings are removed in one transaction or, on an exception, none of
                // them are.
                try { removed = _service.RemoveParameterBindings(_doc, empty); t.Commit(); }
                catch (Exception ex) { t.RollBack(); MessageBox.Show("Purge rolled back due to an error:\n" + ex.Message, "Purge failed", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            }

            _lastAddedNames = new List<string>();   // a purge can't be cleanly undone
            UndoButton.IsEnabled = false;
            MessageBox.Show($"Removed {removed} unused shared parameter binding(s).",
                "Purge complete", MessageBoxButton.OK, MessageBoxImage.Information);
            // The tree is rebuilt so that it reflects the removed bindings.
            LoadParameters();
        }
        // =============================================================
        //  RENAME TAB
        // =============================================================

        private readonly ParameterRenamer _renameService = new();
        /// <summary>
        /// Rows for the rename grid; each holds its model name as OriginalName, a staged Name and
        /// an Include tick.
        /// </summary>
        private List<ParameterRenameRow> _paramRows = new();
        /// <summary>
        /// Parameter ids and their names before the last Apply, fed back to RenameParameters by
        /// Undo; it holds one step only.
        /// </summary>
        private List<(ElementId Id, string Name)> _lastRenameSnapshot = new();
        /// <summary>
        /// Shift-click anchor for the Include column, kept up to date by GridCheckBoxes.Toggle
        /// through ref.
        /// </summary>
        private ParameterRenameRow? _prTickAnchor;

        // ----- tab switching --------------------------------------------

        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from the grids and combo boxes inside
            // the tabs; only the tab control's own change switches the footer.
            if (!ReferenceEquals(e.OriginalSource, MainTabs)) return;

            // Index 1 is treated as the rename tab; any other index shows the binding footer.
            if (!_isInitialized) return;
            bool renameTab = MainTabs.SelectedIndex == 1;
            BindFooterPanel.Visibility = renameTab
                ? Visibility.Collapsed : Visibility.Visible;
            RenameFooterPanel.Visibility = renameTab
                ? Visibility.Visible : Visibility.Collapsed;

            // Rename rows are read only on the first visit, so later visits keep staged drafts.
            if (renameTab && !_paramRowsLoaded) LoadParamRows();
            // Both tabs write FooterSummaryText, so the arriving tab's summary is redrawn.
            if (renameTab) PrUpdateFooter(); else UpdateStatus();
        }

        // ----- id fence ---------------------------------------------------

        private static long IdOf(ElementId? id) =>
            id == null ? -1 : id.Value;

        /// <summary>
        /// Rebuilds the rows from the model, discarding every staged name, but carries the unticked
        /// state across by parameter id.
        /// </summary>
        private void LoadParamRows()
        {
            // Remember which parameters were excluded so a reload doesn't
            // silently re-tick the whole model.
            var excluded = new HashSet<long>(
                _paramRows.Where(r => !r.IsIncluded).Select(r => IdOf(r.ParameterId)));

            Mouse.OverrideCursor = Cursors.Wait;
            try { _paramRows = _renameService.BuildRenameRows(_doc, _app); }
            finally { Mouse.OverrideCursor = null; }

            // On the first load the excluded set is empty, so every row keeps the tick the service
            // gave it.
            foreach (var row in _paramRows)
                if (excluded.Contains(IdOf(row.ParameterId))) row.IsIncluded = false;

            _paramRowsLoaded = true;
            ApplyPrFilter();
        }

        private void ApplyPrFilter()
        {
            var term = PrSearchBox?.Text?.Trim() ?? "";
            IEnumerable<ParameterRenameRow> view = _paramRows;
            // A row matches on either its staged or its model name, so it stays findable after
            // being renamed.
            if (!string.IsNullOrEmpty(term))
                view = view.Where(r =>
                    r.Name?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    r.OriginalName?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
            // A new list each time; PrRowsFor and the footer read it back as the shown rows.
            ParamRenameGrid.ItemsSource = view.ToList();
            PrUpdateFooter();
        }

        // ----- change tracking + footer ------------------------------------

        private void PrSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        { if (!_isInitialized) return; ApplyPrFilter(); }

        private void PrRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Reloading rebuilds the rows, so staged drafts would be lost without this prompt.
            if (!PrConfirmDiscard("Reloading from the model")) return;
            LoadParamRows();
        }

        /// <summary>
        /// Counts over all rows, not just the filtered ones.
        /// </summary>
        private int PrPendingCount => _paramRows.Count(r => r.HasPendingChange);
        /// <summary>
        /// Rows that Apply will write are staged and ticked; PrHeldBack counts the staged but
        /// unticked rest, so written plus held equals pending.
        /// </summary>
        private List<ParameterRenameRow> PrWritable =>
            _paramRows.Where(r => r.HasPendingChange && r.IsIncluded).ToList();
        private int PrHeldBack => _paramRows.Count(r => r.HasPendingChange && !r.IsIncluded);

        private void PrUpdateFooter()
        {
            // Returns while the footer panel does not exist yet.
            if (RenameFooterPanel == null) return;
            var shown = (ParamRenameGrid.ItemsSource as IEnumerable<ParameterRenameRow>)?.ToList()
                        ?? new List<ParameterRenameRow>();
            int pending = PrPendingCount;
            int will = PrWritable.Count;
            int held = PrHeldBack;

            // For example, 5 pending with 2 unticked reads "3 will be written · 2 held back
            // (unticked)".
            var state = pending == 0 ? "no staged renames — the model is untouched"
                      : held == 0    ? $"{pending} staged rename(s) not yet written"
                      : $"{will} will be written · {held} held back (unticked)";

            // The Parameters and Ticked figures count only the filtered rows; the staged figures
            // cover every row.
            FooterSummaryText.Text =
                $"Parameters: {shown.Count}  |  Ticked: {shown.Count(r => r.IsIncluded)}  |  {state}";
            PrApplyButton.IsEnabled = will > 0;
            PrApplyButton.Content = will > 0 ? $"✔ Apply {will} Rename(s)" : "✔ Apply Renames";
            PrDiscardButton.IsEnabled = pending > 0;
        }

        /// <summary>
        /// Leaving with unwritten renames is easy to miss after staging
        /// dozens of them. Ask once, up front. Returns false to abort.
        /// </summary>
        private bool PrConfirmDiscard(string action)
        {
            int pending = PrPendingCount;
            // With nothing staged, the caller goes ahead without asking.
            if (pending == 0) return true;
            return MessageBox.Show(
                $"{pending} staged rename(s) have not been written to the model yet.\n\n" +
                $"{action} will discard them.\n\nContinue?",
                "Unapplied renames", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
        }

        // ----- staging (Find & Replace / Prefix / Suffix) -------------------

        /// <summary>
        /// Operations act on the ticked rows, or on every row that survives
        /// the search filter. Nothing is written to Revit here.
        /// </summary>
        private List<ParameterRenameRow> PrRowsFor(bool onlyTicked)
        {
            var shown = (ParamRenameGrid.ItemsSource as IEnumerable<ParameterRenameRow>)?.ToList()
                        ?? new List<ParameterRenameRow>();
            // Both scopes are limited to the filtered rows, so ticked rows hidden by the search
            // are left alone.
            return onlyTicked ? shown.Where(r => r.IsIncluded).ToList() : shown;
        }

        private void StagePrTransform(Func<string, string> transform, bool onlyTicked, string opLabel)
        {
            var rows = PrRowsFor(onlyTicked);
            if (rows.Count == 0)
            {
                MessageBox.Show("Nothing in that scope.",
                    "Nothing to do", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int changed = 0;
            foreach (var row in rows)
            {
                // The transform works on the current staged Name, so operations stack: prefixing
                // "X_" twice turns "Wall" into "X_X_Wall".
                var updated = transform(row.Name) ?? "";
                // Ordinal comparison, so only a real change to the text is counted as staged.
                if (!string.Equals(row.Name ?? "", updated, StringComparison.Ordinal))
                { row.Name = updated; changed++; }
            }

            PrUpdateFooter();
            // Overwrites the counts that PrUpdateFooter just wrote with the operation's result.
            FooterSummaryText.Text = changed == 0
                ? $"{opLabel}: nothing changed — the names already read that way."
                : $"{opLabel}: {changed} rename(s) staged. Nothing is written until you press Apply.";
        }

        private void PrReplaceSelected_Click(object sender, RoutedEventArgs e) => PrDoReplace(onlyTicked: true);
        private void PrReplaceAll_Click(object sender, RoutedEventArgs e)      => PrDoReplace(onlyTicked: false);

        private void PrDoReplace(bool onlyTicked)
        {
            var find = PrFindBox.Text ?? "";
            // An empty find string is refused before anything is staged.
            if (string.IsNullOrEmpty(find))
            {
                MessageBox.Show("Type text to find first.", "Nothing to do",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var replace = PrReplaceBox.Text ?? "";
            // string.Replace is ordinal and case-sensitive and replaces every occurrence; for
            // example, find "_old" with replace "" turns "Width_old" into "Width".
            StagePrTransform(n => (n ?? "").Replace(find, replace), onlyTicked, "Find & Replace");
        }

        private void PrPrefixSelected_Click(object sender, RoutedEventArgs e) => PrDoPrefix(onlyTicked: true);
        private void PrPrefixAll_Click(object sender, RoutedEventArgs e) => PrDoPrefix(onlyTicked: false);
        private void PrDoPrefix(bool onlyTicked)
        {
            var pre = PrPrefixBox.Text ?? "";
            if (string.IsNullOrEmpty(pre)) { MessageBox.Show("Type a prefix first.", "Nothing to do", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // A null name becomes just the prefix, since string concatenation treats null as
            // empty.
            StagePrTransform(n => pre + n, onlyTicked, "Prefix");
        }

        private void PrSuffixSelected_Click(object sender, RoutedEventArgs e) => PrDoSuffix(onlyTicked: true);
        private void PrSuffixAll_Click(object sender, RoutedEventArgs e) => PrDoSuffix(onlyTicked: false);
        private void PrDoSuffix(bool onlyTicked)
        {
            var suf = PrSuffixBox.Text ?? "";
            if (string.IsNullOrEmpty(suf)) { MessageBox.Show("Type a suffix first.", "Nothing to do", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // Same as the prefix path, with the text added to the end of each name.
            StagePrTransform(n => n + suf, onlyTicked, "Suffix");
        }

        private void PrClearInputs_Click(object sender, RoutedEventArgs e)
        {
            // Only the input boxes are cleared; staged names stay.
            PrFindBox.Clear();
            PrReplaceBox.Clear();
            PrPrefixBox.Clear();
            PrSuffixBox.Clear();
        }

        private void PrCheckSelected_Click(object sender, RoutedEventArgs e)
        {
            // Acts on rows highlighted in the grid, not on ticked ones; the list is copied before
            // any tick changes.
            foreach (var row in ParamRenameGrid.SelectedItems.Cast<object>().OfType<ParameterRenameRow>().ToList())
                row.IsIncluded = true;
            PrUpdateFooter();
        }

        private void PrUncheckSelected_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in ParamRenameGrid.SelectedItems.Cast<object>().OfType<ParameterRenameRow>().ToList())
                row.IsIncluded = false;
            PrUpdateFooter();
        }

        /// Include-column click handling with Shift-click range span.
        private void ParamRenameGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Toggle handles an Include-column click, including Shift spans through the ref
            // anchor; the footer is redrawn only when it returns true.
            if (GridCheckBoxes.Toggle<ParameterRenameRow>(ParamRenameGrid, e, r => r.IsIncluded, (r, v) => r.IsIncluded = v, ref _prTickAnchor))
                PrUpdateFooter();
        }

        private void ParamRenameGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits are ignored.
            if (e.EditAction != DataGridEditAction.Commit) return;
            if (e.Row?.Item is not ParameterRenameRow row) return;

            // Name edits stage themselves on the row. Only the name column
            // needs the trim/blank check here.
            if (e.Column?.Header as string != "Parameter Name") return;

            // The commit handler runs before the binding has written into the
            // row, so defer the trim/blank check until the edit has landed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs after the edited text has reached the row. A blank name reverts to the
                // model name; any other name is trimmed.
                var trimmed = row.Name?.Trim() ?? "";
                if (trimmed.Length == 0)
                {
                    row.Name = row.OriginalName;
                    MessageBox.Show("A parameter name can't be empty.",
                        "Rename", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                row.Name = trimmed;
                PrUpdateFooter();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // ----- APPLY ---------------------------------------------------------

        private void PrApply_Click(object sender, RoutedEventArgs e)
        {
            var writable = PrWritable;
            int held = PrHeldBack;

            // Tells apart nothing staged from everything staged but sitting on unticked rows.
            if (writable.Count == 0)
            {
                MessageBox.Show(
                    PrPendingCount == 0
                        ? "Nothing is staged."
                        : "Everything staged is on unticked rows, so nothing would be written.\n\n" +
                          "The Include tick decides what Apply writes — tick the rows you do want renamed.",
                    "Apply Renames", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Hard collision gate: refuse duplicate names here, with the list.
            var dupes = writable
                .GroupBy(r => r.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .ToList();
            // The check ignores case and covers only the rows being written; for example, staged
            // "Area" and "AREA" give the line "  Area  ×2".
            if (dupes.Count > 0)
            {
                var lines = dupes.Take(10).Select(g => $"  {g.Key}  ×{g.Count()}");
                MessageBox.Show(
                    "These staged names are used by more than one parameter:\n\n" +
                    string.Join("\n", lines) +
                    "\n\nParameter names must be unique — fix them before applying.",
                    "Duplicate names", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // When ticked, parameters that are shared and present in the current shared-parameter
            // file are renamed in that file too.
            bool alsoSpf = PrSpfCheck.IsChecked == true;
            var spfPath = _service.GetSharedParameterFilename(_app);

            // Only shared rows flagged as present in the file are candidates for the file rewrite.
            var renamable = writable.Where(r => r.IsShared && r.InSharedFile).ToList();

            // The confirmation text gains a line about held-back rows and, if requested, about the
            // file rewrite.
            string warn = held > 0 ? $"\n\n{held} staged rename(s) on unticked rows will NOT be written." : "";
            if (alsoSpf)
                warn += renamable.Count > 0
                    ? $"\n\nThe shared parameter file will also be rewritten for {renamable.Count} " +
                      $"parameter(s):\n{spfPath}\nA timestamped .bak is created first."
                    : "\n\nNone of these parameters were found in the current shared parameter file, " +
                      "so the file will not be touched.";

            if (MessageBox.Show($"Rename {writable.Count} parameter(s) in this model?{warn}", "Apply Renames",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            // Capture the current names BEFORE writing, so Undo is a second pass.
            var snapshot = writable.Select(r => (r.ParameterId, r.OriginalName)).ToList();

            // Keyed by GUID, ignoring case; if two rows share a GUID, the first row's staged name
            // is used.
            var spfUpdates = renamable
                .Where(r => !string.IsNullOrEmpty(r.Guid))
                .GroupBy(r => r.Guid!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);

            // Pairs of parameter id and staged name, passed to the model rename.
            var work = writable.Select(r => (r.ParameterId, r.Name)).ToList();

            Mouse.OverrideCursor = Cursors.Wait;
            int renamed;
            List<string> warnings;
            // The catch resets the cursor itself because its message box shows before the finally
            // runs.
            try
            {
                (renamed, warnings) = _renameService.RenameParameters(_doc, work);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show("The rename failed and nothing was written:\n" + ex.Message,
                    "Apply failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally { Mouse.OverrideCursor = null; }

            string spfMsg = "";
            // The file is rewritten after the model rename, and only if the option is ticked and
            // some candidate had a GUID; its warnings join the model's.
            if (alsoSpf && spfUpdates.Count > 0)
            {
                int n = _renameService.UpdateSharedParameterFile(spfPath, spfUpdates, out var spfBackup, out var spfWarn);
                spfMsg = n > 0 ? $"\n\nShared parameter file: {n} renamed." +
                                 (spfBackup != null ? $"\nBackup: {System.IO.Path.GetFileName(spfBackup)}" : "")
                               : "\n\nShared parameter file: nothing changed.";
                warnings.AddRange(spfWarn);
            }

            // The snapshot replaces the previous one only when at least one rename succeeded, so a
            // fully refused Apply keeps the older Undo.
            if (renamed > 0)
            {
                _lastRenameSnapshot = snapshot;
                PrUndoButton.IsEnabled = true;
            }

            LoadParamRows();   // fresh names; staged drafts are cleared

            string result = $"Renamed {renamed} of {work.Count} parameter(s).{spfMsg}";
            if (held > 0) result += $"\n\nLeft alone: {held} on unticked rows. Those drafts have been cleared; " +
                                    "the rows stay unticked.";
            // At most 20 warnings are listed.
            if (warnings.Count > 0)
                result += "\n\nRevit refused or warned on:\n" + string.Join("\n", warnings.Take(20));

            MessageBox.Show(result, "Apply Renames",
                MessageBoxButton.OK, warnings.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        // ----- DISCARD / UNDO -------------------------------------------------

        private void PrDiscard_Click(object sender, RoutedEventArgs e)
        {
            // Counted over every row, hidden ones included.
            int pending = PrPendingCount;
            if (pending == 0)
            { MessageBox.Show("Nothing is staged.", "Discard", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            if (MessageBox.Show($"Discard {pending} staged rename(s) and go back to the names in the model?",
                    "Discard", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            // Reverts every row, including rows hidden by the search.
            foreach (var row in _paramRows) row.RevertPending();
            PrUpdateFooter();
        }

        private void PrUndo_Click(object sender, RoutedEventArgs e)
        {
            if (_lastRenameSnapshot.Count == 0)
            { MessageBox.Show("Nothing to undo.", "Undo", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // Undo reloads the rows, which would drop staged drafts, so the user confirms first.
            if (!PrConfirmDiscard("Undoing the last rename")) return;

            // Reapplies the names captured before the last Apply. The snapshot is cleared whatever
            // the result, so Undo goes back one step only.
            var (restored, warnings) = _renameService.RenameParameters(_doc, _lastRenameSnapshot.Select(s => (s.Id, s.Name)).ToList());
            _lastRenameSnapshot = new List<(ElementId, string)>();
            PrUndoButton.IsEnabled = false;

            LoadParamRows();

            // The count is what the rename call reported, which may be lower than the snapshot
            // size when warnings occur.
            string msg = $"Restored {restored} parameter name(s).";
            msg += "\n\nA shared parameter file rewritten by the last Apply is NOT reversed — " +
                   "restore it from the .bak beside it if you need to.";
            if (warnings.Count > 0) msg += "\n\nWarnings:\n" + string.Join("\n", warnings.Take(20));
            MessageBox.Show(msg, "Undo", MessageBoxButton.OK,
                warnings.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>The × button and Esc route here too, so unapplied renames
        /// cannot vanish silently.</summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps the window open with its drafts intact.
            if (!PrConfirmDiscard("Closing this window")) e.Cancel = true;
        }

        // =============================================================
        //  NAV
        // =============================================================

        private void BackButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
