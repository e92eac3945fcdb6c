/*
 * Manages the worksets of one Revit document across four tabs: renaming worksets to an
 * initiator-discipline naming standard, moving listed elements onto a chosen workset, mapping
 * system types, families and categories to target worksets, and a package flow that creates
 * catalogue worksets, plans rule-based moves, applies them and deletes leftover worksets.
 * LoadWorksets refreshes the shared _worksets list, which feeds the naming grid, the Elements
 * tab's target dropdown and workset checklist, and the name-to-id map that LoadElements uses. The
 * constructor fills every tab before it sets _isInitialized, and the change handlers test that
 * flag (or a tab's own ready flag) so that events raised during setup do nothing. PendingShowIds
 * collects the element ids that the Map, package and refusal paths want selected once the window
 * closes. Create & Assign runs creation, planning, moving and deletion inside one
 * TransactionGroup, which is either assimilated or rolled back as a whole.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Alignment;
using ElementPlacement;
using WallSplitting;
using PELBEZA.Models;
using Updater;

namespace PELBEZA.UI
{
    public partial class WorksetsWindow : Window
    {
        /// <summary>
        /// The Revit document that every service call reads and changes; it is set once in the
        /// constructor and never replaced.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Becomes true only as the last step of the constructor. Text and selection handlers
        /// return early until then, because filling combos and boxes during construction raises
        /// their change events before the grids and lists have anything to show.
        /// </summary>
        private bool _isInitialized;

        // ------------------------------------------------------------ Elements tab state
        // A model can hold a great many elements of one workset; listing them all
        // freezes the grid, so nothing is listed until the user asks.
        private bool _elementsLoaded;
        /// <summary>
        /// The full, unfiltered result of the last LoadElements. ApplyElementFilter derives the
        /// grid from it, and RebuildWorksetCombos counts it per workset, so before the first load
        /// every workset shows a count of zero.
        /// </summary>
        private List<WorksetElementRow> _elements = new List<WorksetElementRow>();
        /// <summary>
        /// Stands in for an empty or null level name. The level checklist and ApplyElementFilter
        /// both use it, so an element with no level matches the "(No level)" tick.
        /// </summary>
        private const string NoLevel = "(No level)";
        /// <summary>
        /// Passed by ref to GridCheckBoxes.Toggle for the Elements grid. Each grid keeps its own
        /// anchor field so that ticking in one grid never touches another grid's anchor.
        /// </summary>
        private WorksetElementRow _elemTickAnchor;
        /// <summary>
        /// The three checklists behind the category, workset and level filter popups.
        /// RebuildChecklist clears and refills them in place and keeps each name's tick, so the
        /// bound list boxes and the category view's filter stay attached.
        /// </summary>
        private readonly ObservableCollection<CheckFilterItem> _categoryFilter = new ObservableCollection<CheckFilterItem>();
        private readonly ObservableCollection<CheckFilterItem> _worksetFilter = new ObservableCollection<CheckFilterItem>();
        private readonly ObservableCollection<CheckFilterItem> _levelFilter = new ObservableCollection<CheckFilterItem>();

        // ------------------------------------------------------------ Worksets tab state
        private readonly WorksetService _service = new WorksetService();
        /// <summary>
        /// Rows from the last LoadWorksets. They are the source for the naming grid, the target
        /// dropdown, the workset checklist, the clash check in ApplyInlineRename and the id-to-name
        /// map that LoadElements builds.
        /// </summary>
        private List<WorksetRow> _worksets = new List<WorksetRow>();
        /// <summary>
        /// Anchor that GridCheckBoxes.Toggle keeps for the naming grid.
        /// </summary>
        private WorksetRow _wsTickAnchor;

        // The proposed name for each row, recomputed on every change so the user always
        // sees exactly what Apply will do. These two markers are read back out of the
        // preview column by the Apply buttons.
        private const string PreviewNoDisc = "— set a Disc —";
        /// <summary>
        /// ApplyWorksetStandard compares ProposedName against these two strings by value. It counts
        /// PreviewNoDisc rows as skipped and renames neither kind.
        /// </summary>
        private const string PreviewLocked = "— owned —";

        // ------------------------------------------------------------ Map to Worksets state
        private bool _mapInit;
        /// <summary>
        /// These labels are both the items of the Show dropdown and the values that ShownMapRows
        /// compares the selection against, so changing one text here changes both together.
        /// </summary>
        private const string ShowAll = "All rows";
        private const string ShowUnmapped = "Not mapped";
        private const string ShowToMove = "To move";
        private const string ShowSystems = "System types";
        private const string ShowFamilies = "Families";
        private const string ShowCategories = "Categories";

        /// <summary>
        /// Rows from the last WorksetMapService.Read. The grid, Use Suggestions and Import change
        /// their Target in place, and Plan, Save and Export read those targets back.
        /// </summary>
        private List<WorksetMapRow> _mapRows = new List<WorksetMapRow>();
        /// <summary>
        /// The model's worksets as of the last Read. They feed the grid's target choices, the names
        /// written on export, the unknown-name check on import and every Plan call.
        /// </summary>
        private List<Workset> _mapWorksets = new List<Workset>();

        /// <summary>
        /// Idempotent, because it runs from the constructor and again on every Read. Only the first
        /// call fills the Show dropdown, so a Show choice survives later reads.
        /// </summary>
        private void InitMapTab()
        {
            if (_mapInit)
            {
                return;
            }
            _mapInit = true;

            // In the constructor, setting these raises MapFilter_Changed while _isInitialized is
            // still false, so no refresh runs against the empty row list.
            MapShowFilter.ItemsSource = new[] { ShowAll, ShowUnmapped, ShowToMove, ShowSystems, ShowFamilies, ShowCategories };
            MapShowFilter.SelectedIndex = 0;

            MapSummaryText.Text = "Press Read the model to list what is in it.";
        }

        /// <summary>
        /// Reads in three steps: the model's worksets, then the map saved in the model
        /// (Definitions), then rows built against that map. It then refreshes the grid and reports
        /// the counts.
        /// </summary>
        private void MapRead_Click(object sender, RoutedEventArgs e)
        {
            InitMapTab();
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                _mapWorksets = WorksetMapService.Worksets(_doc);
                // The leading empty entry gives the target column a blank choice in front of the
                // workset names.
                MapTargetColumn.ItemsSource = new List<string> { "" }
                    .Concat(_mapWorksets.Select(w => w.Name))
                    .ToList();

                var defs = WorksetMapService.Definitions(_doc);
                string error;
                // Read can report a problem through error and still return rows. The message is
                // appended to the summary rather than treated as a failure.
                _mapRows = WorksetMapService.Read(_doc, defs, out error);

                RefreshMapGrid();

                // The "N0" format adds group separators, for example 12345 rows covering 678901
                // elements reads "12,345 rows covering 678,901 elements" in an English culture.
                var mapped = _mapRows.Count(r => r.IsMapped);
                MapSummaryText.Text = _mapRows.Count.ToString("N0") + " rows covering "
                    + _mapRows.Sum(r => r.Elements).ToString("N0") + " elements; "
                    + mapped.ToString() + " already mapped from this model's saved map."
                    + (error == null ? "" : "\n" + error);
            }
            catch (Exception ex)
            {
                // A failure in any of the three reads ends up in the summary text instead of
                // propagating, and the finally block restores the cursor either way.
                MapSummaryText.Text = "The model could not be read: " + ex.Message;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Yields the rows of _mapRows themselves, not copies, so an edit in the grid changes the
        /// row that Plan and Save later read. The Show filter is applied first, then the search.
        /// </summary>
        private IEnumerable<WorksetMapRow> ShownMapRows()
        {
            // No selection counts as All rows.
            string show = MapShowFilter.SelectedItem as string ?? ShowAll;
            string q = (MapSearchBox.Text ?? "").Trim();

            foreach (var r in _mapRows)
            {
                if (show == ShowUnmapped && r.IsMapped)
                {
                    continue;
                }
                // To move is decided from the Status text alone: a row qualifies only if its
                // status ends in "to move", and a null status counts as empty and is left out.
                if (show == ShowToMove && !(r.Status ?? "").EndsWith("to move"))
                {
                    continue;
                }
                if (show == ShowSystems && r.Kind != "System type")
                {
                    continue;
                }
                if (show == ShowFamilies && r.Kind != "Family")
                {
                    continue;
                }
                if (show == ShowCategories && r.Kind != "Category")
                {
                    continue;
                }
                // A row is kept if the search text occurs, ignoring case, in any one of Key,
                // Category or Target. For example "duct" keeps a row whose category is "Ducts"
                // even when its key does not contain it.
                if (q.Length > 0
                    && (r.Key ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0
                    && (r.Category ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0
                    && (r.Target ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                yield return r;
            }
        }

        private void RefreshMapGrid()
        {
            // A fresh collection each time, so the grid holds a snapshot. A Target edited so that
            // the row no longer fits the filter stays visible until the next refresh.
            MapGrid.ItemsSource = new ObservableCollection<WorksetMapRow>(ShownMapRows());
        }

        /// <summary>
        /// Both filter handlers wait until construction has finished and the tab is set up.
        /// </summary>
        private void MapFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized || !_mapInit)
            {
                return;
            }
            RefreshMapGrid();
        }

        private void MapSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized || !_mapInit)
            {
                return;
            }
            RefreshMapGrid();
        }

        /// <summary>
        /// Guards every action that needs rows. A read that returned no rows also blocks them, with
        /// the same prompt.
        /// </summary>
        private bool MapReady()
        {
            if (_mapRows.Count == 0)
            {
                MapSummaryText.Text = "Read the model first.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies each row's Suggested into Target, but only for rows that are not yet mapped and
        /// have a suggestion; rows already mapped keep their target. n counts the rows changed.
        /// </summary>
        private void MapUseSuggestions_Click(object sender, RoutedEventArgs e)
        {
            if (!MapReady())
            {
                return;
            }
            int n = 0;
            foreach (var r in _mapRows)
            {
                if (r.IsMapped || string.IsNullOrEmpty(r.Suggested))
                {
                    continue;
                }
                r.Target = r.Suggested;
                n++;
            }
            RefreshMapGrid();
            MapSummaryText.Text = n.ToString() + " row(s) took their suggested workset. Check them, then Preview.";
        }

        private void MapExport_Click(object sender, RoutedEventArgs e)
        {
            if (!MapReady())
            {
                return;
            }
            // The default name carries today's local date as yyyyMMdd.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export the workset map",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = "PELBEZA_Workset_Map_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx"
            };
            // The "exportDir" key is shared by export and import, so the import dialog opens where
            // the last export was saved. It is updated only after a successful export.
            string dir = UserSettings.GetExistingDirectory("exportDir");
            if (!string.IsNullOrEmpty(dir))
            {
                dlg.InitialDirectory = dir;
            }
            if (dlg.ShowDialog() != true)
            {
                return;
            }
            try
            {
                WorksetMapService.Export(_mapRows, _mapWorksets.Select(w => w.Name).ToList(), dlg.FileName);
                UserSettings.SetValue("exportDir", System.IO.Path.GetDirectoryName(dlg.FileName));
                MapSummaryText.Text = "Exported " + _mapRows.Count.ToString() + " rows. Fill Target Workset and import it back.";
            }
            catch (Exception ex)
            {
                MapSummaryText.Text = "Export failed: " + ex.Message;
            }
        }

        private void MapImport_Click(object sender, RoutedEventArgs e)
        {
            if (!MapReady())
            {
                return;
            }
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Import a workset map", Filter = "Excel Workbook (*.xlsx)|*.xlsx" };
            string dir = UserSettings.GetExistingDirectory("exportDir");
            if (!string.IsNullOrEmpty(dir))
            {
                dlg.InitialDirectory = dir;
            }
            if (dlg.ShowDialog() != true)
            {
                return;
            }
            try
            {
                // File rows are keyed by WorksetMapEntry.Id of Kind and Key, ignoring case. When a
                // key appears twice the last row wins: two lines for one family with targets A and
                // then B give B.
                var file = WorksetMapService.Import(dlg.FileName)
                    .GroupBy(x => WorksetMapEntry.Id(x.Kind, x.Key), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Last().Target, StringComparer.OrdinalIgnoreCase);
                // Workset names of the model, compared ignoring case, used only to count imported
                // targets this model does not have.
                var names = new HashSet<string>(_mapWorksets.Select(w => w.Name), StringComparer.OrdinalIgnoreCase);
                int set = 0, unknown = 0;
                foreach (var r in _mapRows)
                {
                    string target;
                    // Rows whose key is absent from the file are left unchanged. A key that is
                    // present sets Target even when the file's target is blank.
                    if (!file.TryGetValue(WorksetMapEntry.Id(r.Kind, r.Key), out target))
                    {
                        continue;
                    }
                    r.Target = target;
                    set++;
                    // The check trims the name and ignores case. A blank target is not counted as
                    // unknown. The unknown target is still stored, and Preview reports it.
                    if (!string.IsNullOrWhiteSpace(target) && !names.Contains(target.Trim()))
                    {
                        unknown++;
                    }
                }
                RefreshMapGrid();
                MapSummaryText.Text = "Imported: " + set.ToString() + " row(s) set from the file."
                    + (unknown > 0 ? " " + unknown.ToString() + " name a workset this model does not have - Preview will list them." : "");
            }
            catch (Exception ex)
            {
                MapSummaryText.Text = "Import failed: " + ex.Message;
            }
        }

        private void MapSave_Click(object sender, RoutedEventArgs e)
        {
            if (!MapReady())
            {
                return;
            }
            try
            {
                string error;
                // Save returns false when Revit rejects the change. A null error message falls
                // back to a generic reason.
                bool ok = WorksetMapService.Save(_doc, _mapRows, out error);
                MapSummaryText.Text = ok
                    ? "Map saved into this model (" + _mapRows.Count(r => r.IsMapped).ToString() + " mapped rows)."
                    : "The map could not be saved: " + (error ?? "Revit refused the change");
            }
            catch (Exception ex)
            {
                MapSummaryText.Text = "The map could not be saved: " + ex.Message;
            }
        }

        /// <summary>
        /// Builds the plan from the current rows and worksets, then refreshes the grid so the Show
        /// filter is applied again to the rows as they stand after planning.
        /// </summary>
        private WorksetMapService.WorksetPlan MapPlan()
        {
            var plan = WorksetMapService.Plan(_mapRows, _mapWorksets);
            RefreshMapGrid();
            return plan;
        }

        private void MapPreview_Click(object sender, RoutedEventArgs e)
        {
            if (!MapReady())
            {
                return;
            }
            var plan = MapPlan();
            MapSummaryText.Text = PlanText(plan);
        }

        /// <summary>
        /// Joins the three counts into one line. When any targets are unknown it adds a second line
        /// naming at most four of them: six unknown names print the first four followed by " ...".
        /// </summary>
        private static string PlanText(WorksetMapService.WorksetPlan plan)
        {
            string text = plan.Movable.ToString("N0") + " element(s) will move.  "
                + plan.AlreadyRight.ToString("N0") + " already on their workset.  "
                + plan.Unmapped.ToString("N0") + " in rows not mapped (they stay where they are).";
            if (plan.UnknownTargets > 0)
            {
                text += "\n" + plan.UnknownTargets.ToString("N0")
                    + " element(s) map to a workset this model does not have: "
                    + string.Join(", ", plan.UnknownWorksets.Take(4)) + (plan.UnknownWorksets.Count > 4 ? " ..." : "")
                    + ". Create it on the Workset Naming tab.";
            }
            return text;
        }

        private void MapApply_Click(object sender, RoutedEventArgs e)
        {
            if (!MapReady())
            {
                return;
            }
            // The plan is rebuilt here rather than taken from the last Preview, so target edits
            // made since then are included.
            var plan = MapPlan();

            // With nothing to move no confirmation is shown, only the plan text.
            if (plan.Movable == 0)
            {
                MapSummaryText.Text = "Nothing to move. " + PlanText(plan);
                return;
            }
            if (MessageBox.Show(
                    "Move " + plan.Movable.ToString("N0") + " element(s) onto the worksets in the map?\n\n"
                    + "Rows without a Target Workset are left alone. Elements someone else has checked out are "
                    + "skipped and named. One Ctrl+Z in Revit undoes the whole move.",
                    "PELBEZA - Assign by Name",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The callback runs during the synchronous move. The empty Invoke at Render
                // priority returns only after pending work at Render priority or higher has run,
                // which lets the new progress text draw.
                var result = WorksetMapService.Apply(_doc, plan.ByTarget, (done, total) =>
                {
                    MapSummaryText.Text = "Moving... " + done.ToString("N0") + " of " + total.ToString("N0");
                    Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                });

                string summary;
                // On rollback no counts are reported, since nothing changed.
                if (result.RolledBack)
                {
                    summary = "Revit rolled the whole move back. Nothing was changed.";
                }
                else
                {
                    summary = result.Moved.ToString("N0") + " element(s) moved.";
                    // Lists the four Refused entries with the highest values, each written as
                    // value, " x ", key.
                    if (result.NotMoved() > 0)
                    {
                        summary += " " + result.NotMoved().ToString("N0") + " not moved: "
                            + string.Join("; ", result.Refused.OrderByDescending(k => k.Value).Take(4)
                                .Select(k => k.Value.ToString() + " x " + k.Key)) + ".";
                    }
                }

                // Rebuilds the rows from the targets the user mapped, not from the map saved in
                // the model, so targets set in this session survive the re-read. The re-read rows
                // reflect the elements' new worksets. The error from this Read is not shown.
                var entries = _mapRows
                    .Where(r => r.IsMapped)
                    .Select(r => new WorksetMapEntry { Kind = r.Kind, Key = r.Key, Target = r.Target })
                    .ToList();
                string saveError;
                _mapRows = WorksetMapService.Read(_doc, entries, out saveError);
                // The plan is computed again after the move so the "Now:" line reports what is
                // still left to move.
                var after = WorksetMapService.Plan(_mapRows, _mapWorksets);
                RefreshMapGrid();

                MapSummaryText.Text = summary + "\nNow: " + PlanText(after);
                // The refused elements replace any earlier pending selection, so closing the
                // window selects them in Revit.
                PendingShowIds.Clear();
                PendingShowIds.AddRange(result.RefusedIds.Select(ElementSelection.ToElementId));
            }
            catch (Exception ex)
            {
                MapSummaryText.Text = "The move failed: " + ex.Message;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Uses the highlighted rows, not ticked ones, and gathers every element id of each row.
        /// The pending selection is replaced, not extended.
        /// </summary>
        private void MapShowInRevit_Click(object sender, RoutedEventArgs e)
        {
            var sel = MapGrid.SelectedItems.OfType<WorksetMapRow>().ToList();
            if (sel.Count == 0)
            {
                MapSummaryText.Text = "Highlight one or more rows first.";
                return;
            }
            PendingShowIds.Clear();
            PendingShowIds.AddRange(sel.SelectMany(r => r.ElementIds).Select(ElementSelection.ToElementId));
            MapSummaryText.Text = PendingShowIds.Count.ToString("N0") + " element(s) will be selected in Revit when this window closes.";
        }

        /// <summary>
        /// Everything the user asked to select in Revit when the window closes.
        /// </summary>
        public List<ElementId> PendingShowIds { get; } = new List<ElementId>();

        // ------------------------------------------------------------ Create Worksets tab state
        private readonly WorksetCreator _packageService = new WorksetCreator();
        /// <summary>
        /// Plans rule-based moves for the ticked definitions and carries them out through
        /// BuildReport.
        /// </summary>
        private readonly WorksetPlanner _assignService = new WorksetPlanner();

        /// <summary>
        /// Catalogue packages, in the same order as PackageCombo's items. SelectedPackage indexes
        /// this list by the combo's index, so the two must stay in step.
        /// </summary>
        private List<WorksetPackageDefinition> _packages = new List<WorksetPackageDefinition>();
        /// <summary>
        /// One item per definition of the selected package (plus Core when included). Each holds
        /// the tick, the resolved name and the workset id, where -1 means no workset of that name
        /// is in the model.
        /// </summary>
        private List<WorksetPackageItem> _packageItems = new List<WorksetPackageItem>();

        // The classification plan is put together once, so that Preview, Apply and
        // Show in Revit all act on the same rows rather than rematching between them.
        private List<WorksetAssignmentRow> _plan = new List<WorksetAssignmentRow>();
        /// <summary>
        /// Counts from the last plan; reset to empty by ClearPlan.
        /// </summary>
        private AssignmentPlanSummary _planSummary = new AssignmentPlanSummary();

        /// <summary>
        /// The first item of the confidence filter. The other items are MatchConfidence names,
        /// compared against each row's ConfidenceText.
        /// </summary>
        private const string AllConfidences = "All";

        /// <summary>
        /// Set at the end of InitPackagesTab. Filling the initiator and discipline boxes and the
        /// combos there raises their change handlers, which return until this is true, so items are
        /// loaded once, explicitly.
        /// </summary>
        private bool _packagesReady;
        private WorksetAssignmentRow _planTickAnchor;

        /// <summary>
        /// Order matters: the boxes and filter are filled first, SelectedIndex is set while
        /// _packagesReady is false so the selection handler does nothing, and only then are the
        /// items loaded once with the final initiator and discipline.
        /// </summary>
        private void InitPackagesTab()
        {
            _packages = PackageCatalog.BuiltInPackages();
            PackageCombo.ItemsSource = _packages.Select(p => p.Title).ToList();

            // The initiator starts from the saved "originator" setting, with "ORG" when none is
            // saved. PkgNameSegment_Changed writes it back whenever it is edited.
            PkgInitiatorBox.Text = UserSettings.GetValue("originator", "ORG");
            PkgDisciplineBox.Text = "ME";

            PkgConfidenceFilter.ItemsSource = new List<string> { AllConfidences,
                MatchConfidence.Category.ToString(), MatchConfidence.Classification.ToString(),
                MatchConfidence.Keyword.ToString() };
            PkgConfidenceFilter.SelectedIndex = 0;

            PackageCombo.SelectedIndex = 0;
            _packagesReady = true;

            LoadPackageItems();
        }

        /// <summary>
        /// Null when the combo is not built yet, nothing is selected, or the index falls outside
        /// _packages.
        /// </summary>
        private WorksetPackageDefinition SelectedPackage =>
            PackageCombo != null && PackageCombo.SelectedIndex >= 0 && PackageCombo.SelectedIndex < _packages.Count
                ? _packages[PackageCombo.SelectedIndex]
                : null;

        private string PkgInitiator => PkgInitiatorBox?.Text?.Trim() ?? "";
        private string PkgDiscipline => PkgDisciplineBox?.Text?.Trim() ?? "";

        /// <summary>
        /// The name a definition gets from the current initiator and discipline boxes. It is
        /// recomputed for every item whenever either box changes.
        /// </summary>
        private string NameFor(WorksetDefinition def) =>
            WorksetCreator.JoinNonEmptyParts(PkgInitiator, PkgDiscipline, def.Description);

        private void LoadPackageItems()
        {
            var package = SelectedPackage;
            if (package == null)
            {
                return;
            }
            PackageSubtitle.Text = package.Subtitle;

            // A definition whose link rule is "revit" and whose link discipline equals this
            // model's own discipline (ignoring case) starts unticked, even when it is on by
            // default.
            string ownDiscipline = WorksetCreator.ClassifyByTitle(_doc);
            var existing = _packageService.GetWorksetIdsByName(_doc);

            _packageItems = PackageWorksets(package).Select(def =>
            {
                string name = NameFor(def);
                bool mechanical = def.IsLinkRule && def.LinkRule == "revit"
                    && string.Equals(def.LinkDiscipline, ownDiscipline, StringComparison.OrdinalIgnoreCase);

                var item = new WorksetPackageItem
                {
                    Definition = def,
                    Name = name,
                    IsSelected = def.DefaultOn && !mechanical
                };
                int id;
                // A workset of that exact name already in the model wins over the own-discipline
                // label. The row keeps the id so later steps treat it as existing.
                if (existing.TryGetValue(name, out id))
                {
                    item.WorksetIdValue = id;
                    item.StatusText = "already in this model";
                }
                else if (mechanical)
                {
                    item.StatusText = "this model's own discipline";
                }
                return item;
            }).ToList();

            PackageWorksetList.ItemsSource = _packageItems;
            UpdatePackageSummary();
        }

        // The package's own worksets, plus the Core package's worksets when the user asks.
        private List<WorksetDefinition> PackageWorksets(WorksetPackageDefinition package)
        {
            // Copies the package's list, so adding Core worksets leaves the catalogue definition
            // untouched. A Core definition is added only when no definition already has the same
            // description (ignoring case), so the package's own version wins.
            var list = new List<WorksetDefinition>(package.Worksets);
            if (package.Package != MechanicalPackage.Core && IncludeCoreCheck?.IsChecked == true)
            {
                foreach (var core in PackageCatalog.CorePackage().Worksets)
                {
                    if (!list.Any(d => string.Equals(d.Description, core.Description, StringComparison.OrdinalIgnoreCase)))
                    {
                        list.Add(core);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// A new package invalidates the plan, whose rows point at the old definitions, so the plan
        /// is cleared before the items are reloaded.
        /// </summary>
        private void PackageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_packagesReady)
            {
                return;
            }
            ClearPlan();
            LoadPackageItems();
        }

        private void ShowSteps_Changed(object sender, RoutedEventArgs e)
        {
            // The panel can still be null if the checkbox fires while the window's content is
            // being loaded.
            if (StepsPanel != null)
            {
                StepsPanel.Visibility = ShowStepsCheck?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void IncludeCore_Changed(object sender, RoutedEventArgs e)
        {
            if (!_packagesReady)
            {
                return;
            }
            ClearPlan();
            LoadPackageItems();
        }

        /// <summary>
        /// A new initiator or discipline changes every target name, so the plan is dropped and each
        /// item's name and id are resolved again. An item that matched before but no longer does
        /// goes back to -1 with its status cleared.
        /// </summary>
        private void PkgNameSegment_Changed(object sender, TextChangedEventArgs e)
        {
            if (!_packagesReady)
            {
                return;
            }
            // Stores the initiator as the originator setting. The owner argument is null.
            UserSettings.SetOriginatorAndOwner(PkgInitiator, null);
            ClearPlan();

            var existing = _packageService.GetWorksetIdsByName(_doc);
            foreach (var item in _packageItems)
            {
                item.Name = NameFor(item.Definition);
                int id;
                item.WorksetIdValue = existing.TryGetValue(item.Name, out id) ? id : -1;
                item.StatusText = item.WorksetIdValue >= 0 ? "already in this model" : "";
            }
            UpdatePackageSummary();
        }

        private List<WorksetDefinition> TickedDefinitions() =>
            _packageItems.Where(i => i.IsSelected).Select(i => i.Definition).ToList();

        // -------------------------------------------------------- step 1: create
        private void PkgCreate_Click(object sender, RoutedEventArgs e)
        {
            var package = SelectedPackage;
            if (package == null)
            {
                return;
            }
            var ticked = TickedDefinitions();
            if (ticked.Count == 0)
            {
                MessageBox.Show("Tick at least one workset first.", "Nothing to do",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(PkgDiscipline))
            {
                MessageBox.Show("Type a discipline code — ME for mechanical.", "Nothing to do",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only ticked rows not yet in the model are counted for the prompt. All ticked
            // definitions are still passed on below, and the existing ones come back as Existing.
            var toCreate = _packageItems.Where(i => i.IsSelected && i.WorksetIdValue < 0).ToList();
            bool qualify = QualifyCollisionsCheck.IsChecked == true;

            // Lists at most 20 names. With 25 ticked the prompt shows 20 lines and "…and 5 more".
            string sample = string.Join("\n", ticked.Select(d => "    " + NameFor(d)).Take(20));
            if (ticked.Count > 20)
            {
                sample += "\n    …and " + (ticked.Count - 20) + " more";
            }

            if (MessageBox.Show(
                    $"Create {toCreate.Count:N0} workset(s) in this model?\n\n{sample}\n\n"
                    + (toCreate.Count < ticked.Count
                        ? $"{ticked.Count - toCreate.Count} already exist and will be left alone.\n\n"
                        : "")
                    + "Nothing is moved onto them yet. Revit's own Undo reverses this in one step.",
                    "Create Workset Package",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            List<WorksetCreator.WorksetResult> results;
            string error;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                results = CreateTickedWorksets(package, ticked, qualify, out error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // An error means creation as a whole did not go ahead, so it is shown alone, without a
            // per-workset summary.
            if (!string.IsNullOrEmpty(error))
            {
                MessageBox.Show(error, "Create Workset Package", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Renamed is how the creator reports a workset made under a qualified name because the
            // plain name collided.
            int created = results.Count(r => r.Status == WorksetCreator.WorksetStatus.Created);
            int qualified = results.Count(r => r.Status == WorksetCreator.WorksetStatus.Renamed);
            int alreadyThere = results.Count(r => r.Status == WorksetCreator.WorksetStatus.Existing);
            int failed = results.Count(r => r.Status == WorksetCreator.WorksetStatus.Failed);

            var lines = new List<string> { $"Created {created:N0} workset(s)." };
            if (qualified > 0)
            {
                lines.Add($"{qualified} had a name collision and were created with the package name folded in "
                    + "— check them before assigning anything.");
            }
            if (alreadyThere > 0)
            {
                lines.Add($"{alreadyThere} already existed and were left alone.");
            }
            // At most ten failures are listed, each with its name and the creator's message.
            if (failed > 0)
            {
                lines.Add("Failed:\n" + string.Join("\n", results.Where(r => r.Status == WorksetCreator.WorksetStatus.Failed)
                    .Select(r => "    " + r.WorksetName + " — " + r.Message).Take(10)));
            }

            UpdatePackageSummary();
            MessageBox.Show(string.Join("\n\n", lines), "Create Workset Package",
                MessageBoxButton.OK, failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>
        /// Creates the ticked worksets and writes the real names back onto the rows they came
        /// from, so the classification step that follows plans against what actually exists.
        /// </summary>
        private List<WorksetCreator.WorksetResult> CreateTickedWorksets(
            WorksetPackageDefinition package, List<WorksetDefinition> ticked,
            bool qualify, out string error)
        {
            // Passes the package title so colliding names can be qualified with it when qualify is
            // true.
            var results = _packageService.CreateWorksets(_doc, ticked, PkgInitiator, PkgDiscipline, package.Title, qualify, out error);
            if (!string.IsNullOrEmpty(error))
            {
                return results;
            }
            foreach (var item in _packageItems)
            {
                // Results are matched to items by description, ordinal. Items whose definition was
                // not ticked get no result and keep their previous name, id and status.
                var result = results.FirstOrDefault(r => string.Equals(r.Description, item.Definition.Description, StringComparison.Ordinal));
                if (result == null)
                {
                    continue;
                }
                item.Name = result.WorksetName;
                item.WorksetIdValue = result.WorksetId;
                item.StatusText = result.Status == WorksetCreator.WorksetStatus.Failed ? "failed: " + result.Message : result.StatusLabel;
            }
            // Reloading lets the naming tab and the Elements tab's dropdowns see the new worksets.
            LoadWorksets();
            return results;
        }

        // -------------------------------------------------------- step 2: preview
        private void PkgBuildPlan_Click(object sender, RoutedEventArgs e)
        {
            if (TickedDefinitions().Count == 0)
            {
                MessageBox.Show("Tick at least one workset first.", "Nothing to do",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Ticked items whose name has no workset in the model yet; they are planned but get no
            // workset id to move onto.
            var missing = _packageItems.Where(i => i.IsSelected && i.WorksetIdValue < 0).Select(i => i.Name).ToList();
            if (missing.Count > 0
                && MessageBox.Show(
                    $"{missing.Count:N0} of the ticked worksets do not exist in this model yet:\n\n"
                    + string.Join("\n", missing.Select(n => "    " + n).Take(15))
                    + "\n\nTheir rows will be planned but cannot be applied until they are created.\n\n"
                    + "Build the plan anyway?",
                    "Build Plan", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                BuildPlanQuiet();
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // An empty plan gets an explanation; a non-empty one is left for the grid and the
            // summary.
            if (_plan.Count == 0)
            {
                MessageBox.Show(
                    "No element in this model matched any ticked rule.\n\n"
                    + "The usual reason is that the pipes and ducts carry no system classification — "
                    + "category alone cannot tell HVAC piping from fire or drainage piping, so the "
                    + "classification rules claim nothing. Check a pipe's System Classification, or "
                    + "use the Assign Elements tab to move things by category instead.",
                    "Build Plan", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The plan itself, without the dialogs.
        /// </summary>
        private void BuildPlanQuiet()
        {
            // Both lookups are read fresh, so worksets created or renamed since the last plan are
            // seen.
            var worksetNames = _packageService.GetWorksetNamesById(_doc);
            var existing = _packageService.GetWorksetIdsByName(_doc);
            // Each row's own name is passed in (a qualified one after Create), so the planner targets
            // the workset the package list shows; NameFor stands in when a row has none.
            var (rows, summary) = _assignService.PlanAssignments(_doc, TickedDefinitions(),
                d => _packageItems.FirstOrDefault(i => i.Definition == d)?.Name is string n && n.Length > 0 ? n : NameFor(d), worksetNames, existing);
            // Replacing the plan and filtering at once keeps the grid, the summary and the Apply
            // and Show in Revit paths on the same row objects.
            _plan = rows;
            _planSummary = summary;
            ApplyPlanFilter();
        }

        /// <summary>
        /// Drops the plan. PlanGrid can be null if this runs while the window is still loading.
        /// </summary>
        private void ClearPlan()
        {
            _plan = new List<WorksetAssignmentRow>();
            _planSummary = new AssignmentPlanSummary();
            if (PlanGrid != null)
            {
                PlanGrid.ItemsSource = null;
            }
            UpdatePackageSummary();
        }

        // -------------------------------------------------------- plan filtering
        private void PkgConfidenceFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_packagesReady) return;
            ApplyPlanFilter();
        }

        private void PkgSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_packagesReady) return;
            ApplyPlanFilter();
        }

        /// <summary>
        /// Confidence is compared against each row's ConfidenceText as an exact string. The search
        /// is a case-insensitive substring over family, type, category, system and target workset.
        /// A null field never matches, because a lifted comparison with null is false.
        /// </summary>
        private void ApplyPlanFilter()
        {
            if (PlanGrid == null) return;

            string conf = PkgConfidenceFilter?.SelectedItem as string ?? AllConfidences;
            string q = PkgSearchBox?.Text?.Trim() ?? "";

            IEnumerable<WorksetAssignmentRow> rows = _plan;
            if (!string.Equals(conf, AllConfidences, StringComparison.Ordinal))
            {
                rows = rows.Where(r => string.Equals(r.ConfidenceText, conf, StringComparison.Ordinal));
            }
            if (!string.IsNullOrEmpty(q))
            {
                rows = rows.Where(r =>
                    (r.FamilyName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (r.TypeName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (r.CategoryName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (r.SystemName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (r.TargetWorkset?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            // The filtered rows are materialised here, and ShownPlanRows reads this same list back
            // from the grid.
            PlanGrid.ItemsSource = rows.ToList();
            UpdatePackageSummary();
        }

        /// <summary>
        /// Returns the rows the grid currently shows, or an empty list when nothing has been built.
        /// </summary>
        private List<WorksetAssignmentRow> ShownPlanRows() =>
            (PlanGrid?.ItemsSource as IEnumerable<WorksetAssignmentRow>)?.ToList()
            ?? new List<WorksetAssignmentRow>();

        private void PkgCheckShown_Click(object sender, RoutedEventArgs e) => SetShownPlanTicked(true);
        private void PkgUncheckShown_Click(object sender, RoutedEventArgs e) => SetShownPlanTicked(false);

        /// <summary>
        /// Unticking clears every shown row. Ticking skips rows that cannot be edited, are already
        /// correct, or whose target has no workset id (-1).
        /// </summary>
        private void SetShownPlanTicked(bool value)
        {
            foreach (var row in ShownPlanRows())
            {
                // Matched-already rows and unresolved-target rows are never ticked —
                // ticking them would only generate no-op actions or skip notes.
                if (value && (!row.IsEditable || row.IsAlreadyCorrect || row.TargetWorksetIdValue < 0))
                {
                    continue;
                }
                row.IsIncluded = value;
            }
            UpdatePackageSummary();
        }

        private void PlanGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Toggle returns true only when it changed a tick; the summary is recomputed only
            // then.
            if (!GridCheckBoxes.Toggle<WorksetAssignmentRow>(PlanGrid, e, r => r.IsIncluded, (r, v) => r.IsIncluded = v, ref _planTickAnchor))
            {
                return;
            }
            UpdatePackageSummary();
        }

        private void PkgShowInRevit_Click(object sender, RoutedEventArgs e)
        {
            // Ticked rows first, else every shown row: ticking a subset is how the user narrows it down.
            var rows = ShownPlanRows().Where(r => r.IsIncluded).ToList();
            if (rows.Count == 0)
            {
                rows = ShownPlanRows();
            }
            if (rows.Count == 0)
            {
                MessageBox.Show("Build the plan first.", "Nothing to show", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            PendingShowIds.Clear();
            // Rows without an element id are dropped.
            PendingShowIds.AddRange(rows.Select(r => r.ElemId).Where(id => id != null));
            MessageBox.Show($"{PendingShowIds.Count:N0} element(s) will be selected in Revit when this window closes.",
                "Show in Revit", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // -------------------------------------------------------- step 3: apply
        private void PkgApplyPlan_Click(object sender, RoutedEventArgs e)
        {
            // Rows come from the whole plan, not only those the filter shows, so a ticked row
            // hidden by the search is moved too. Rows already on their target are left out.
            var rows = _plan.Where(r => r.IsIncluded && !r.IsAlreadyCorrect).ToList();
            if (rows.Count == 0)
            {
                MessageBox.Show(_plan.Count == 0 ? "Build the plan first." : "No ticked row has anything to move.",
                    "Nothing to do", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Rows whose target workset does not exist yet; the prompt warns that they are
            // skipped.
            int toMissing = rows.Count(r => r.TargetWorksetIdValue < 0);
            int keyword = rows.Count(r => r.Confidence == MatchConfidence.Keyword);

            // Groups the moves by target, largest first, at most 20 lines. Each count is
            // right-aligned in seven characters: 1234 rows on one target print "      1,234  →
            // target".
            var groups = rows
                .GroupBy(r => r.TargetWorkset)
                .OrderByDescending(g => g.Count())
                .Select(g => $"    {g.Count(),7:N0}  →  {g.Key}")
                .Take(20)
                .ToList();

            var notes = new List<string>();
            if (toMissing > 0)
            {
                notes.Add($"{toMissing:N0} row(s) target a workset that does not exist yet — they will be skipped. "
                    + "Press Create Worksets first.");
            }
            if (keyword > 0)
            {
                notes.Add($"{keyword:N0} row(s) matched on a family/type NAME rather than a category or "
                    + "system classification. Those are guesses — check them before applying.");
            }

            if (MessageBox.Show(
                    $"Move {rows.Count:N0} element(s) onto their package worksets?\n\n"
                    + string.Join("\n", groups)
                    + (rows.Select(r => r.TargetWorkset).Distinct().Count() > 20 ? "\n    …" : "")
                    + (notes.Count > 0 ? "\n\n" + string.Join("\n\n", notes) : "")
                    + "\n\nRevit's own Undo reverses the whole move in one step.",
                    "Apply Package Assignment",
                    MessageBoxButton.OKCancel,
                    notes.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            int moved;
            List<string> warnings;
            List<long> refusedIds;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                (moved, warnings, refusedIds) = _assignService.BuildReport(_doc, rows);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            if (refusedIds.Count > 0)
            {
                PendingShowIds.Clear();
                PendingShowIds.AddRange(refusedIds.Select(ElementSelection.ToElementId));
                warnings.Add("The refused elements will be selected in Revit when this window closes.");
            }

            // Reloads worksets, reloads elements only if they were already listed, and rebuilds
            // the plan so that moved rows now count as already correct.
            LoadWorksets();
            if (_elementsLoaded)
            {
                LoadElements();
            }
            BuildPlanQuiet();

            string summary = $"Moved {moved:N0} of {rows.Count:N0} element(s).";
            if (warnings.Count > 0)
            {
                summary += "\n\nWarnings:\n" + string.Join("\n", warnings.Take(20));
            }
            MessageBox.Show(summary, "Apply Package Assignment", MessageBoxButton.OK,
                warnings.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        // -------------------------------------------------------- delete old worksets
        // The package's workset names, trimmed; blank names are dropped.
        private List<string> PackageNames() =>
            _packageItems.Select(i => (i.Name ?? "").Trim()).Where(n => n.Length > 0).ToList();

        /// <summary>
        /// Run on its own, so the dialog's undo option does not apply and the out value is not
        /// used.
        /// </summary>
        private void PkgDeleteOld_Click(object sender, RoutedEventArgs e)
        {
            bool undone;
            string error = DeleteOldWorksets(fromRun: false, undoRun: out undone);
            if (error != null)
            {
                MessageBox.Show(error, "Delete Old Worksets", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Deletes every workset that is not in the package. Runs on its own (the Delete Old
        /// Worksets button) and at the end of Create &amp; Assign.
        /// </summary>
        private string DeleteOldWorksets(bool fromRun, out bool undoRun)
        {
            // Stays false on every path except a dialog cancelled with UndoRun set.
            undoRun = false;

            var packageNames = PackageNames();

            var existing = _packageService.GetWorksetIdsByName(_doc);
            // Package names that exist in the model, in package order. At least one is needed,
            // because elements on the deleted worksets must go somewhere; the first is the default
            // destination.
            var leftoverChoices = packageNames.Where(existing.ContainsKey).ToList();
            if (leftoverChoices.Count == 0)
            {
                MessageBox.Show(
                    "None of the package's worksets exist in this model yet - press Create Worksets first. "
                    + "Deleting the old worksets before the new ones exist would leave nowhere for their elements to go.",
                    "Delete Old Worksets", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            List<OldWorksetRow> targets;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Rows for the model's worksets that are not package worksets; these are what the
                // dialog offers to delete.
                targets = WorksetCleaner.GetWorksetRows(_doc, packageNames);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // A returned string is a message for the caller to show. Null means a dialog was
            // already shown or the user cancelled.
            if (targets.Count == 0)
            {
                return "Every workset in this model is in the package - there is nothing old to delete.";
            }

            // The dialog gets the fromRun flag. When it is closed without confirming, its UndoRun
            // tells Create & Assign whether to roll back the whole run.
            var dlg = new WorksetCleanupWindow(targets, leftoverChoices, "", fromRun) { Owner = this };
            if (dlg.ShowDialog() != true)
            {
                undoRun = dlg.UndoRun;
                return null;
            }

            // A blank choice falls back to the first package workset.
            string leftoverName = string.IsNullOrEmpty(dlg.LeftoverName) ? leftoverChoices[0] : dlg.LeftoverName;

            Mouse.OverrideCursor = Cursors.Wait;
            WorksetCleaner.DeletionSummary result;
            try
            {
                // Elements still on the deleted worksets are moved to the leftover workset,
                // identified by its id in the model.
                result = WorksetCleaner.DeleteWorksets(_doc, dlg.Rows, existing[leftoverName]);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            LoadWorksets();
            if (_elementsLoaded)
            {
                LoadElements();
            }

            var lines = new List<string> { $"Deleted {result.DeletedCount:N0} old workset(s)." };
            if (result.ElementCount > 0)
            {
                lines.Add($"{result.ElementCount:N0} element(s) that were still on them are now on {leftoverName}.");
            }
            // Reported separately, because the active workset changes as a side effect of
            // deletion.
            if (result.ActiveWorksetChanged)
            {
                lines.Add("The active workset was one of them, so " + leftoverName + " is now active.");
            }
            if (result.Messages.Count > 0)
            {
                // At most 15 worksets that could not be deleted are listed, each with its message.
                lines.Add("Not deleted:\n" + string.Join("\n", result.Messages.Take(15).Select(r => "    " + r)));
            }

            return string.Join("\n\n", lines);
        }

        // -------------------------------------------------------- everything in one go
        private void PkgRunAll_Click(object sender, RoutedEventArgs e)
        {
            var package = SelectedPackage;
            if (package == null)
            {
                return;
            }
            var ticked = TickedDefinitions();
            if (ticked.Count == 0)
            {
                MessageBox.Show("Tick at least one workset first.", "Nothing to do",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(PkgDiscipline))
            {
                MessageBox.Show("Type a discipline code — ME for mechanical.", "Nothing to do",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var steps = new List<string>();

            // The group collects every transaction made by the steps below. Assimilate merges them
            // into one undo entry, and RollBack reverses them all, including the created worksets.
            using (var group = new TransactionGroup(_doc, "PELBEZA - " + package.Title + " workset package"))
            {
                group.Start();
                try
                {
                    // Create
                    Mouse.OverrideCursor = Cursors.Wait;
                    List<WorksetCreator.WorksetResult> results;
                    string createError;
                    try
                    {
                        results = CreateTickedWorksets(package, ticked, QualifyCollisionsCheck.IsChecked == true,
                            out createError);
                    }
                    finally
                    {
                        Mouse.OverrideCursor = null;
                    }
                    if (!string.IsNullOrEmpty(createError))
                    {
                        // Throwing sends control to the catch below, which rolls the whole group
                        // back.
                        throw new InvalidOperationException(createError);
                    }
                    // Collisions created under a different name count as created.
                    int created = results.Count(r => r.Status == WorksetCreator.WorksetStatus.Created
                        || r.Status == WorksetCreator.WorksetStatus.Renamed);
                    int createFailed = results.Count(r => r.Status == WorksetCreator.WorksetStatus.Failed);
                    steps.Add($"3 · Created {created:N0} workset(s)"
                        + (createFailed > 0 ? $", {createFailed} failed" : "") + ".");

                    // Assign
                    Mouse.OverrideCursor = Cursors.Wait;
                    try
                    {
                        BuildPlanQuiet();
                    }
                    finally
                    {
                        Mouse.OverrideCursor = null;
                    }
                    // Rows matched only on a name that the planner left unticked and that are not
                    // already correct. They are reported in the move step rather than moved.
                    int unticked = _plan.Count(r => r.Confidence == MatchConfidence.Keyword
                        && !r.IsIncluded && !r.IsAlreadyCorrect);
                    steps.Add($"4 · Planned {_planSummary.Matched:N0} move(s)"
                        + (_planSummary.AlreadyCorrect > 0 ? $", {_planSummary.AlreadyCorrect:N0} already on the right workset" : "")
                        + ".");

                    // The same selection rule as Apply: ticked rows not already on their target.
                    var toMove = _plan.Where(r => r.IsIncluded && !r.IsAlreadyCorrect).ToList();
                    int moved = 0;
                    var warnings = new List<string>();
                    var refusedIds = new List<long>();
                    if (toMove.Count > 0)
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                        try
                        {
                            (moved, warnings, refusedIds) = _assignService.BuildReport(_doc, toMove);
                        }
                        finally
                        {
                            Mouse.OverrideCursor = null;
                        }
                    }
                    steps.Add($"5 · Moved {moved:N0} of {toMove.Count:N0} element(s)."
                        + (unticked > 0 ? $" {unticked:N0} matched only on a name are left unticked in the grid for you to review." : ""));
                    steps.AddRange(warnings.Take(8).Select(w => "      " + w));
                    if (refusedIds.Count > 0)
                    {
                        PendingShowIds.Clear();
                        PendingShowIds.AddRange(refusedIds.Select(ElementSelection.ToElementId));
                        steps.Add("      The refused elements will be selected in Revit when this window closes.");
                    }

                    // Delete old worksets - the dialog it opens can undo the whole run instead.
                    string deleteMessage = DeleteOldWorksets(fromRun: true, out bool undone);
                    if (undone)
                    {
                        group.RollBack();
                        steps.Clear();
                        steps.Add("Undone - the model is exactly as it was before Create & Assign.");
                    }
                    else
                    {
                        steps.Add("6 · " + (deleteMessage ?? "Old worksets kept - nothing deleted."));

                        // Any status other than Committed is reported as a full rollback.
                        if (group.Assimilate() != TransactionStatus.Committed)
                        {
                            steps.Add("Revit rolled the whole run back - nothing was changed.");
                        }
                        else
                        {
                            steps.Add("\nOne Ctrl+Z undoes all of this. Check the model before you synchronise.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // RollBack can throw when the group is no longer open, for example after it
                    // was assimilated. That error is ignored so the original message is reported.
                    try { group.RollBack(); } catch { }
                    steps.Add("Stopped: " + ex.Message + "\n\nThe whole run was rolled back - nothing was changed.");
                }
            }

            // Everything is re-read from the model whatever the outcome, since a rollback may have
            // removed worksets the items and the plan still refer to.
            LoadWorksets();
            if (_elementsLoaded)
            {
                LoadElements();
            }
            RefreshPackageStatus();
            BuildPlanQuiet();

            MessageBox.Show(string.Join("\n", steps), "Create & Assign Worksets",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Re-reads which package worksets exist.
        /// </summary>
        private void RefreshPackageStatus()
        {
            var existing = _packageService.GetWorksetIdsByName(_doc);
            foreach (var item in _packageItems)
            {
                bool wasThere = item.WorksetIdValue >= 0;
                int id;
                item.WorksetIdValue = existing.TryGetValue(item.Name ?? "", out id) ? id : -1;
                if (wasThere && item.WorksetIdValue < 0)
                {
                    item.StatusText = "";
                }
            }
            UpdatePackageSummary();
        }

        /// <summary>
        /// Plan counts appear only when a plan exists. Each optional line appears only when its
        /// count is above zero.
        /// </summary>
        private void UpdatePackageSummary()
        {
            if (PkgSummaryText == null) return;

            // Both counts cover ticked items only; "In the model" counts the ticked items that
            // already have a workset id.
            int ticked = _packageItems.Count(i => i.IsSelected);
            int inModel = _packageItems.Count(i => i.IsSelected && i.WorksetIdValue >= 0);

            var shown = new List<string>
            {
                $"Ticked: {ticked:N0} of {_packageItems.Count:N0} workset(s)",
                $"In the model: {inModel:N0}",
            };
            if (_plan.Count > 0)
            {
                var rows = ShownPlanRows();
                shown.Add("");
                shown.Add($"Planned moves: {_planSummary.Matched:N0}");
                shown.Add($"Shown: {rows.Count:N0}   ·   ticked: {rows.Count(r => r.IsIncluded):N0}");
                if (_planSummary.AlreadyCorrect > 0)
                {
                    shown.Add($"Already correct: {_planSummary.AlreadyCorrect:N0}");
                }
                if (_planSummary.Locked > 0)
                {
                    shown.Add($"Owned / read-only: {_planSummary.Locked:N0}");
                }
                if (_planSummary.Ambiguous > 0)
                {
                    shown.Add($"Matched more than one rule: {_planSummary.Ambiguous:N0}");
                }
                if (_planSummary.UnclassifiedInScope > 0)
                {
                    shown.Add($"In a claimed category, no rule matched: {_planSummary.UnclassifiedInScope:N0}"
                        + "  (usually no system classification)");
                }
                if (_planSummary.EmptyWorksets > 0)
                {
                    shown.Add($"Worksets nothing matched: {_planSummary.EmptyWorksets:N0}");
                }
            }
            PkgSummaryText.Text = string.Join("\n", shown);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Dictionaries are synced before the discipline combo reads CurrentSettings. Worksets are
        /// loaded before the package and map tabs are set up, and _isInitialized is set last so
        /// that no handler runs during setup.
        /// </summary>
        public WorksetsWindow(Document doc)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _doc = doc;

            NamingSchemaStore.SyncDictionaries();

            // Each entry reads code, em dash, name, sorted by code ignoring case.
            // SelectedDisciplineCode takes the text before the em dash back out.
            DisciplineCombo.ItemsSource = WorksetService.CurrentSettings
                .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kvp => kvp.Key + " — " + kvp.Value)
                .ToList();
            DisciplineCombo.SelectedIndex = 0;

            // RecomputeWorksetPreview later replaces this sample with one built from the current
            // initiator.
            WsSampleText.Text = "e.g.  ORG-AR-Blockwork        ·        " + NamingSchemaStore.DescribeTarget(SchemaTarget.Worksets);

            LoadWorksets();
            InitPackagesTab();
            InitMapTab();
            _isInitialized = true;
        }

        // ================================================================ workshare naming
        private void LoadWorksets()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                _worksets = _service.GetWorksetRows(_doc);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            SeedDisciplinesFromNames();
            ApplyWorksetFilter();

            // The Elements tab's dropdowns need worksets too.
            RebuildWorksetCombos();
        }

        /// <summary>
        /// Reads the discipline back out of a workset name that already follows the standard
        /// (initiator-discipline-…), so it is not asked for again.
        /// </summary>
        private void SeedDisciplinesFromNames()
        {
            string initiator = InitiatorCode;
            foreach (var row in _worksets)
            {
                if (!string.IsNullOrWhiteSpace(row.Discipline))
                {
                    continue;
                }
                // Needs at least three dash-separated parts, a first part equal to the initiator
                // ignoring case, and a second part that is a known discipline code. With initiator
                // ORG, "org-me-Ducts" seeds ME, but "ORG-ME" has only two parts and is left alone.
                var parts = (row.Name ?? "").Split('-');
                if (parts.Length >= 3 && string.Equals(parts[0].Trim(), initiator, StringComparison.OrdinalIgnoreCase)
                    && WorksetService.CurrentSettings.ContainsKey(parts[1].Trim().ToUpperInvariant()))
                {
                    row.Discipline = parts[1].Trim().ToUpperInvariant();
                }
            }
        }

        private void ApplyWorksetFilter()
        {
            // A case-insensitive substring search on the workset name; a null name never matches.
            string q = WorksetSearchBox?.Text?.Trim() ?? "";
            IEnumerable<WorksetRow> filtered = _worksets;
            if (!string.IsNullOrEmpty(q))
            {
                filtered = filtered.Where(w =>
                    w.Name?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            var list = filtered.ToList();
            WorksetsGrid.ItemsSource = list;
            RecomputeWorksetPreview(list);
            UpdateFooter();
        }

        private void WorksetSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            ApplyWorksetFilter();
        }

        private void RefreshWorksets_Click(object sender, RoutedEventArgs e)
        {
            LoadWorksets();
        }

        /// <summary>
        /// The totals cover all worksets; Checked counts only the rows shown.
        /// </summary>
        private void UpdateFooter()
        {
            var shown = (WorksetsGrid.ItemsSource as IEnumerable<WorksetRow>)?.ToList() ?? new List<WorksetRow>();
            int checkedShown = shown.Count(w => w.IsIncluded);
            int totalElements = _worksets.Sum(w => w.ElementCount);
            FooterText.Text = $"Worksets: {_worksets.Count} | Shown: {shown.Count} | Checked: {checkedShown} | Elements on worksets: {totalElements:N0}";
        }

        /// <summary>
        /// Ticks the highlighted rows. The Selected buttons of the batch tools act on ticked rows,
        /// not highlighted ones.
        /// </summary>
        private void WsCheckSelected_Click(object sender, RoutedEventArgs e)
        {
            foreach (var w in WorksetsGrid.SelectedItems.Cast<object>().OfType<WorksetRow>().ToList()) w.IsIncluded = true;
            UpdateFooter();
        }

        private void WsUncheckSelected_Click(object sender, RoutedEventArgs e)
        {
            foreach (var w in WorksetsGrid.SelectedItems.Cast<object>().OfType<WorksetRow>().ToList()) w.IsIncluded = false;
            UpdateFooter();
        }

        private void WorksetsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Toggle returns true only when it changed a tick; the footer is recomputed only then.
            if (GridCheckBoxes.Toggle<WorksetRow>(WorksetsGrid, e, r => r.IsIncluded, (r, v) => r.IsIncluded = v, ref _wsTickAnchor))
            {
                UpdateFooter();
            }
        }

        // ---------------------------------------------------------- Workset Standard state

        /// <summary>
        /// The initiator, from the standard field above the Worksets grid.
        /// </summary>
        private string InitiatorCode => InitiatorBox?.Text?.Trim() ?? "";

        /// <summary>Just the code, without the English name the dropdown shows after it.</summary>
        private string SelectedDisciplineCode
        {
            // "ME — Mechanical" gives "ME". With no em dash, or one at the start, the whole
            // trimmed text is returned.
            get
            {
                string sel = DisciplineCombo?.SelectedItem as string ?? "";
                int sep = sel.IndexOf('—');
                return (sep > 0 ? sel.Substring(0, sep) : sel).Trim();
            }
        }

        // ---------------------------------------------------------- preview + project standard

        /// <summary>
        /// Recomputes ProposedName for every shown row (or a passed subset).
        /// </summary>
        private void RecomputeWorksetPreview(IEnumerable<WorksetRow> rows = null)
        {
            var list = rows != null
                ? rows.ToList()
                : ((WorksetsGrid?.ItemsSource as IEnumerable<WorksetRow>)?.ToList() ?? new List<WorksetRow>());
            if (list.Count == 0) return;

            string initiator = InitiatorCode;

            foreach (var row in list)
            {
                // Ownership is checked first, so an owned row shows the owned marker even when it
                // has a discipline.
                if (!row.IsEditable)
                { row.ProposedName = PreviewLocked; continue; }

                if (string.IsNullOrWhiteSpace(row.Discipline))
                { row.ProposedName = PreviewNoDisc; continue; }

                // The body is the current name with StripLabelAffixes applied for this initiator.
                // JoinLabelParts then joins initiator, discipline and body into the proposed name.
                string body = CategoryNames.StripLabelAffixes(row.Name, initiator, null);
                row.ProposedName = CategoryNames.JoinLabelParts(initiator, row.Discipline, body, null);
            }

            if (WsSampleText != null)
            {
                WsSampleText.Text = "e.g.  " + CategoryNames.JoinLabelParts(initiator, "AR", "Blockwork", null);
            }
        }

        /// <summary>
        /// Any edit to the standard's inputs refreshes every shown row's proposed name.
        /// </summary>
        private void WsStandardInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            RecomputeWorksetPreview();
        }

        private void WsRefreshPreview_Click(object sender, RoutedEventArgs e)
        {
            RecomputeWorksetPreview();
        }

        /// <summary>
        /// Applies the dropdown's code to the highlighted rows and recomputes the preview only for
        /// them.
        /// </summary>
        private void SetDiscipline_Click(object sender, RoutedEventArgs e)
        {
            var selected = WorksetsGrid.SelectedItems.Cast<object>().OfType<WorksetRow>().ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Select one or more worksets in the grid first.", "Set Discipline",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string code = SelectedDisciplineCode;
            foreach (var row in selected) row.Discipline = code;

            RecomputeWorksetPreview(selected);
        }

        /// <summary>
        /// The column is identified by its header text, so these strings must match the grid's
        /// headers exactly. Cancelled edits are ignored.
        /// </summary>
        private void WorksetsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit) return;
            if (!(e.Row?.Item is WorksetRow row)) return;

            // Dispatcher.BeginInvoke defers the work until after the edit commit has settled.
            string header = e.Column?.Header as string;
            if (header == "Disc")
            {
                // Background priority runs the recompute after the edit has been written into the
                // row, so the row's new discipline is read.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RecomputeWorksetPreview(new[] { row });
                }), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            if (header != "Workset Name") return;

            // The rename runs deferred for the same reason: row.Name must already hold the
            // committed text.
            string oldName = row.Name;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ApplyInlineRename(row, oldName);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// The exact-name rename from the inline grid edit. Records undo state, keeps
        /// OriginalName in step with the real name, and refreshes the proposed name in place;
        /// on refusal the old name is put back and the reason shown.
        /// </summary>
        private void ApplyInlineRename(WorksetRow row, string oldName)
        {
            string newName = row.Name?.Trim() ?? "";
            // The comparison is ordinal, so a change of letter case alone counts as a rename.
            if (string.Equals(newName, row.OriginalName ?? "", StringComparison.Ordinal))
            { return; }
            if (string.IsNullOrEmpty(newName))
            {
                row.Name = row.OriginalName;
                MessageBox.Show("The workset name can't be empty.", "Rename", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A single rename; a count above zero means Revit accepted it.
            var (count, warnings) = _service.RenameWorksets(_doc,
                new List<(int WorksetIdValue, string NewName)> { (row.WorksetIdValue, newName) });
            if (count > 0)
            {
                // The undo snapshot is replaced by this one rename, so an earlier batch can no
                // longer be restored with Undo Last Rename.
                _lastSnapshot = new List<(int WorksetIdValue, string OldName)>
                { (row.WorksetIdValue, row.OriginalName) };
                UndoButton.IsEnabled = true;
                row.OriginalName = newName;
                row.Name = newName;
                RecomputeWorksetPreview(new[] { row });
                RebuildWorksetCombos();
                return;
            }

            // Reverted for display; the reason below explains what actually happened.
            row.Name = row.OriginalName;

            // A clash is any other workset with the same name ignoring case.
            var clash = _worksets.Any(w => w.WorksetIdValue != row.WorksetIdValue &&
                                           string.Equals(w.Name, newName, StringComparison.OrdinalIgnoreCase));
            // The reason is chosen in order: a name clash, then ownership, then the first five
            // warnings from Revit, then a generic line.
            string reason = clash
                ? "'" + newName + "' is already used by another workset."
                : !row.IsEditable
                    ? "'" + row.OriginalName + "' is owned by " + (string.IsNullOrWhiteSpace(row.Owner) ? "another user" : row.Owner) + "."
                    : warnings.Count > 0 ? string.Join(Environment.NewLine, warnings.Take(5)) : "Revit refused the rename and gave no reason.";
            MessageBox.Show("Could not rename — " + reason, "Rename", MessageBoxButton.OK, MessageBoxImage.Warning);
            // A refusal with no reason behind it is a failure mode somebody
            // should be looking at, not merely a surprise.
            if (!clash && !warnings.Any() && row.IsEditable)
            { Notifier.ShowWarning("Worksets", "Rename refused with no reason from Revit.", null, _doc); }
        }

        // ----------------------------------------------------------- batch core

        private List<WorksetRow> WorksetsFor(bool onlySelected)
        {
            var shown = (WorksetsGrid.ItemsSource as IEnumerable<WorksetRow>)?.ToList() ?? new List<WorksetRow>();
            return (onlySelected ? shown.Where(w => w.IsIncluded).ToList() : shown)
                   .Where(w => w.IsEditable)
                   .ToList();
        }

        /// <summary>
        /// Old names are captured before renaming. They are kept as the undo snapshot only when at
        /// least one rename succeeded, and the snapshot covers every row attempted.
        /// </summary>
        private void ApplyWorksetTransform(Func<WorksetRow, string> transform, bool onlySelected, string opLabel,
                                           List<WorksetRow> scope = null)
        {
            var rows = scope ?? WorksetsFor(onlySelected);
            if (rows.Count == 0)
            {
                MessageBox.Show("Nothing editable in that scope — worksets owned by other users can't be renamed.",
                    "Nothing to do", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var snapshot = rows.Select(w => (w.WorksetIdValue, OldName: w.Name)).ToList();
            var renames = rows.Select(w => (w.WorksetIdValue, NewName: transform(w))).ToList();

            var (count, warnings) = _service.RenameWorksets(_doc, renames);
            if (count > 0)
            {
                _lastSnapshot = snapshot;
                UndoButton.IsEnabled = true;
            }
            // Reloading replaces every row object with fresh ones read from the model.
            LoadWorksets();

            string summary = $"{opLabel}: {count} of {rows.Count}";
            if (warnings.Count > 0)
            {
                summary += "\n\nWarnings:\n" + string.Join("\n", warnings.Take(20));
            }
            MessageBox.Show(summary, opLabel, MessageBoxButton.OK,
                warnings.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>
        /// Computes each new name up front, drops rows it would not change, shows three samples,
        /// and then passes only the changing rows as scope, so unchanged rows are neither renamed
        /// nor put in the snapshot.
        /// </summary>
        private void ConfirmAndApply(Func<string, string> transform, bool onlySelected, string opLabel)
        {
            var rows = WorksetsFor(onlySelected);
            if (rows.Count == 0)
            {
                MessageBox.Show("Nothing editable in that scope — worksets owned by other users can't be renamed.",
                    "Nothing to do", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var changed = rows.Select(w => (Row: w, New: transform(w.Name ?? "")))
                              .Where(x => !string.Equals(x.New, x.Row.Name, StringComparison.Ordinal))
                              .ToList();
            if (changed.Count == 0)
            {
                MessageBox.Show("Nothing would change in that scope.", "Nothing to do",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The denominator counts every shown row, owned ones included.
            int totalShown = (WorksetsGrid.ItemsSource as IEnumerable<WorksetRow>)?.Count() ?? rows.Count;
            var sample = string.Join("\n", changed.Take(3).Select(x => "    " + x.Row.Name + "\n      →  " + x.New));
            var msg = $"{opLabel} to {changed.Count} of {totalShown} shown workset(s)?\n\n"
                      + sample + (changed.Count > 3 ? $"\n    … and {changed.Count - 3} more" : "")
                      + "\n\nUndo Last Rename restores the previous names.";

            if (MessageBox.Show(msg, opLabel, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            ApplyWorksetTransform(w => transform(w.Name ?? ""), onlySelected, opLabel, changed.Select(x => x.Row).ToList());
        }

        // ----------------------------------------------------------- button handlers

        private void WsApplyStandardSelected_Click(object sender, RoutedEventArgs e) => ApplyWorksetStandard(true);
        private void WsApplyStandardAll_Click(object sender, RoutedEventArgs e) => ApplyWorksetStandard(false);

        /// <summary>
        /// Uses the ALREADY-COMPUTED ProposedName — so what Apply renames to is identical
        /// to what the user just reviewed in the grid.
        /// </summary>
        private void ApplyWorksetStandard(bool onlySelected)
        {
            // Recomputed first so that ProposedName reflects the current initiator and disciplines
            // before it is read.
            RecomputeWorksetPreview();

            var scope = WorksetsFor(onlySelected);
            int skippedNoDisc = scope.Count(w => w.ProposedName == PreviewNoDisc);
            // Rows with a blank proposal or either marker are left out, so only real names are
            // renamed.
            var rows = scope.Where(w => !string.IsNullOrWhiteSpace(w.ProposedName) && w.ProposedName != PreviewNoDisc && w.ProposedName != PreviewLocked).ToList();

            if (rows.Count == 0)
            {
                MessageBox.Show(
                    skippedNoDisc > 0
                        ? $"All {skippedNoDisc} workset(s) in that scope have no discipline — pick one and press Set, or type it in the Disc cell."
                        : "Nothing editable in that scope.",
                    "Nothing to do", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var sample = string.Join("\n", rows.Take(3).Select(w => "    " + w.Name + "\n      →  " + w.ProposedName));
            var msg = $"Rename {rows.Count} workset(s) to the standard?\n\n"
                      + sample + (rows.Count > 3 ? $"\n    … and {rows.Count - 3} more" : "")
                      + (skippedNoDisc > 0 ? $"\n\n{skippedNoDisc} workset(s) will be skipped — no discipline." : "")
                      + "\n\nUndo Last Rename restores the previous names.";

            if (MessageBox.Show(msg, "Workset Standard", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            ApplyWorksetTransform(w => w.ProposedName, onlySelected, "Workset standard applied", rows);
        }

        private void WsReplaceSelected_Click(object sender, RoutedEventArgs e) => DoWsReplace(true);
        private void WsReplaceAll_Click(object sender, RoutedEventArgs e) => DoWsReplace(false);

        private void DoWsReplace(bool onlySelected)
        {
            // String.Replace is ordinal and case-sensitive and replaces every occurrence: finding
            // "Mech" and replacing it with "ME" turns "ORG-Mech-Mech" into "ORG-ME-ME". An empty
            // replacement deletes the found text.
            string find = WsFindBox.Text ?? "";
            if (string.IsNullOrEmpty(find))
            {
                MessageBox.Show("Type text to find first.", "Nothing to do",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string replace = WsReplaceBox.Text ?? "";
            ConfirmAndApply(name => name.Replace(find, replace), onlySelected, "Find & Replace applied");
        }

        private void WsPrefixSelected_Click(object sender, RoutedEventArgs e) => DoWsPrefix(true);
        private void WsPrefixAll_Click(object sender, RoutedEventArgs e) => DoWsPrefix(false);

        private void DoWsPrefix(bool onlySelected)
        {
            string prefix = WsPrefixBox.Text ?? "";
            if (string.IsNullOrEmpty(prefix))
            {
                MessageBox.Show("Type a prefix first.", "Nothing to do",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The prefix is added with no separator; a name that would not change cannot occur
            // with a non-empty prefix.
            ConfirmAndApply(name => prefix + name, onlySelected, "Prefix applied");
        }

        private void WsSuffixSelected_Click(object sender, RoutedEventArgs e) => DoWsSuffix(true);
        private void WsSuffixAll_Click(object sender, RoutedEventArgs e) => DoWsSuffix(false);

        private void DoWsSuffix(bool onlySelected)
        {
            string suffix = WsSuffixBox.Text ?? "";
            if (string.IsNullOrEmpty(suffix))
            {
                MessageBox.Show("Type a suffix first.", "Nothing to do",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The suffix is appended as typed, with no separator.
            ConfirmAndApply(name => name + suffix, onlySelected, "Suffix applied");
        }

        private void WsClearInputs_Click(object sender, RoutedEventArgs e)
        {
            WsFindBox.Clear();
            WsReplaceBox.Clear();
            WsPrefixBox.Clear();
            WsSuffixBox.Clear();
        }

        // ----------------------------------------------------------- undo + create

        private List<(int WorksetIdValue, string OldName)> _lastSnapshot = new List<(int, string)>();

        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            if (_lastSnapshot.Count == 0)
            {
                MessageBox.Show("Nothing to undo.", "Undo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Restores the old names through the same rename path. The snapshot is cleared
            // whatever the count, so a partial restore cannot be retried.
            var (count, warnings) = _service.RenameWorksets(_doc, _lastSnapshot);

            _lastSnapshot = new List<(int WorksetIdValue, string OldName)>();
            UndoButton.IsEnabled = false;
            LoadWorksets();

            string summary = $"Restored: {count} name(s)";
            if (warnings.Count > 0)
            {
                summary += "\n\nWarnings:\n" + string.Join("\n", warnings.Take(20));
            }
            MessageBox.Show(summary, "Undo", MessageBoxButton.OK,
                warnings.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        private void CreateWorkset_Click(object sender, RoutedEventArgs e)
        {
            // Returns null on failure and sets error. The input box is cleared only on success.
            var created = _service.CreateWorkset(_doc, NewWorksetBox.Text, out var error);
            if (created == null)
            {
                MessageBox.Show(error ?? "Could not create the workset.", "Create Workset",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            NewWorksetBox.Clear();
            LoadWorksets();
            MessageBox.Show($"Created workset '{created.Name}'.", "Create Workset",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ================================================================ elements → workset
        private void RebuildWorksetCombos()
        {
            // The previous target stays selected if that name still exists; otherwise the first
            // workset is selected, or none.
            var names = _worksets.Select(w => w.Name).ToList();

            string previous = TargetWorksetCombo.SelectedItem as string;
            TargetWorksetCombo.ItemsSource = names;
            TargetWorksetCombo.SelectedItem = names.Contains(previous) ? previous : names.FirstOrDefault();

            // Element counts per workset name, ignoring case, for the workset checklist. They are
            // all zero until elements are loaded.
            var counts = _elements.GroupBy(r => r.CurrentWorkset ?? "", StringComparer.OrdinalIgnoreCase)
                                  .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            RebuildChecklist(_worksetFilter, ElemWorksetList,
                _worksets.Select(w => { counts.TryGetValue(w.Name ?? "", out var n); return (w.Name, n); }));

            UpdateFilterSummaries();
        }

        /// <summary>
        /// Keeps each name's tick from before, ticks new names, merges names that differ only in
        /// case by summing their counts, and sorts them. For example, an unticked "Level 1" stays
        /// unticked, while a newly seen "Level 3" arrives ticked.
        /// </summary>
        private void RebuildChecklist(
            ObservableCollection<CheckFilterItem> target,
            System.Windows.Controls.ListBox list,
            IEnumerable<(string Name, int Count)> values)
        {
            var previous = target.ToDictionary(c => c.Name, c => c.IsSelected, StringComparer.OrdinalIgnoreCase);

            var rebuilt = values
                .GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => new CheckFilterItem
                {
                    Name = g.Key,
                    Count = g.Sum(v => v.Count),
                    IsSelected = !previous.TryGetValue(g.Key, out var was) || was
                })
                .ToList();

            // Refilled in place, so the list box and the default view that carries the category
            // search filter stay bound.
            target.Clear();
            foreach (var item in rebuilt) target.Add(item);

            // The items source is assigned once; later rebuilds only change the collection's
            // contents.
            if (list.ItemsSource == null)
            {
                list.ItemsSource = target;
            }
        }

        /// <summary>
        /// The set of ticked names, ignoring case, matching the comparer used when filtering.
        /// </summary>
        private static HashSet<string> Ticked(IEnumerable<CheckFilterItem> items) =>
            new HashSet<string>(items.Where(i => i.IsSelected).Select(i => i.Name), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Ten items with three ticked give "3 of 10". A single ticked item gives its name, and all
        /// ticked gives "All categories (10)".
        /// </summary>
        private static string SummaryFor(ICollection<CheckFilterItem> items, string noun)
        {
            int total = items.Count;
            int on = items.Count(i => i.IsSelected);
            if (total == 0) return "No " + noun;
            if (on == total) return $"All {noun} ({total})";
            if (on == 0) return "None — nothing shown";
            if (on == 1) return items.First(i => i.IsSelected).Name;
            return $"{on} of {total}";
        }

        private void UpdateFilterSummaries()
        {
            ElemCategoryToggle.Content = SummaryFor(_categoryFilter, "categories");
            ElemWorksetToggle.Content = SummaryFor(_worksetFilter, "worksets");
            ElemLevelToggle.Content = SummaryFor(_levelFilter, "levels");
        }

        private void ElemFilterCheck_Click(object sender, RoutedEventArgs e)
        {
            UpdateFilterSummaries();
            ApplyElementFilter();
        }

        /// <summary>
        /// A null item, or an item not containing the popup's search text ignoring case, is hidden;
        /// an empty search shows all.
        /// </summary>
        private bool CategoryMatchesPopupSearch(CheckFilterItem item)
        {
            if (item == null) return false;
            string q = ElemCategoryFilterBox?.Text?.Trim() ?? "";
            return q.Length == 0 || item.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void ElemCategoryFilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            // Re-applies the search filter that LoadElements attached to the category view.
            CollectionViewSource.GetDefaultView(_categoryFilter)?.Refresh();
        }

        /// <summary>
        /// The visible predicate limits All, None and Invert to the items that pass it. Only the
        /// category list passes one, so those buttons act only on categories the popup's search
        /// shows.
        /// </summary>
        private void SetChecklist(
            ObservableCollection<CheckFilterItem> items,
            Func<CheckFilterItem, bool> selector,
            Func<CheckFilterItem, bool> visible = null)
        {
            foreach (var i in items.Where(i => visible == null || visible(i)).ToList())
            {
                i.IsSelected = selector(i);
            }
            UpdateFilterSummaries();
            ApplyElementFilter();
        }

        private void ElemCategoryAll_Click(object sender, RoutedEventArgs e) => SetChecklist(_categoryFilter, _ => true, CategoryMatchesPopupSearch);
        private void ElemCategoryNone_Click(object sender, RoutedEventArgs e) => SetChecklist(_categoryFilter, _ => false, CategoryMatchesPopupSearch);
        private void ElemCategoryInvert_Click(object sender, RoutedEventArgs e) => SetChecklist(_categoryFilter, i => !i.IsSelected, CategoryMatchesPopupSearch);

        private void ElemWorksetAll_Click(object sender, RoutedEventArgs e) => SetChecklist(_worksetFilter, _ => true);
        private void ElemWorksetNone_Click(object sender, RoutedEventArgs e) => SetChecklist(_worksetFilter, _ => false);
        private void ElemWorksetInvert_Click(object sender, RoutedEventArgs e) => SetChecklist(_worksetFilter, i => !i.IsSelected);

        private void ElemLevelAll_Click(object sender, RoutedEventArgs e) => SetChecklist(_levelFilter, _ => true);
        private void ElemLevelNone_Click(object sender, RoutedEventArgs e) => SetChecklist(_levelFilter, _ => false);
        private void ElemLevelInvert_Click(object sender, RoutedEventArgs e) => SetChecklist(_levelFilter, i => !i.IsSelected);

        private void LoadElements_Click(object sender, RoutedEventArgs e)
        {
            LoadElements();
        }

        /// <summary>
        /// Builds the id-to-name map from _worksets, so LoadWorksets must have run first for
        /// element rows to get current workset names.
        /// </summary>
        private void LoadElements()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var worksetNameById = _worksets.ToDictionary(w => w.WorksetIdValue, w => w.Name);
                _elements = _service.GetWorksetElementRows(_doc, worksetNameById);
                _elementsLoaded = true;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // Category and level checklists count one per element. The workset checklist is
            // rebuilt through RebuildWorksetCombos, which needs _elements already set.
            RebuildChecklist(_categoryFilter, ElemCategoryList,
                _elements.Select(r => (r.CategoryName, 1)));
            RebuildChecklist(_levelFilter, ElemLevelList,
                _elements.Select(r => (string.IsNullOrEmpty(r.LevelName) ? NoLevel : r.LevelName, 1)));

            // The search filter is attached once, on the first load, because the default view
            // persists across rebuilds.
            if (CollectionViewSource.GetDefaultView(_categoryFilter).Filter == null)
            {
                CollectionViewSource.GetDefaultView(_categoryFilter).Filter =
                    o => CategoryMatchesPopupSearch(o as CheckFilterItem);
            }

            RebuildWorksetCombos();
            UpdateFilterSummaries();
            ApplyElementFilter();
        }

        private void ElemSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized || !_elementsLoaded) return;
            ApplyElementFilter();
        }

        /// <summary>
        /// An element is shown only if its category, workset and level are all ticked, and, when
        /// search text is given, its family or type name contains it ignoring case.
        /// </summary>
        private void ApplyElementFilter()
        {
            if (!_elementsLoaded) return;

            var cats = Ticked(_categoryFilter);
            var worksets = Ticked(_worksetFilter);
            var levels = Ticked(_levelFilter);
            string q = ElemSearchBox?.Text?.Trim() ?? "";

            IEnumerable<WorksetElementRow> filtered = _elements
                .Where(r => cats.Contains(r.CategoryName ?? ""))
                .Where(r => worksets.Contains(r.CurrentWorkset ?? ""))
                .Where(r => levels.Contains(string.IsNullOrEmpty(r.LevelName) ? NoLevel : r.LevelName));
            if (!string.IsNullOrEmpty(q))
            {
                filtered = filtered.Where(r =>
                    (r.FamilyName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (r.TypeName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            var shown = filtered.ToList();
            ElementsGrid.ItemsSource = shown;
            UpdateElementStats(shown);
        }

        private void UpdateElementStats(List<WorksetElementRow> shown)
        {
            int checkedCount = shown.Count(r => r.IsIncluded);
            ElemStatsText.Text =
                $"Loaded: {_elements.Count:N0} element(s)\n" +
                $"Shown: {shown.Count:N0}\n" +
                $"Checked: {checkedCount:N0}";
        }

        private void ElemCheckShown_Click(object sender, RoutedEventArgs e) => SetShownChecked(true);
        private void ElemUncheckShown_Click(object sender, RoutedEventArgs e) => SetShownChecked(false);

        /// <summary>
        /// Acts on every row the grid shows, whatever is highlighted.
        /// </summary>
        private void SetShownChecked(bool value)
        {
            var shown = (ElementsGrid.ItemsSource as IEnumerable<WorksetElementRow>)?.ToList() ?? new List<WorksetElementRow>();
            foreach (var row in shown)
            {
                row.IsIncluded = value;
            }
            UpdateElementStats(shown);
        }

        private void ElementsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Toggle returns true only when it changed a tick; the stats are recomputed only then.
            if (!GridCheckBoxes.Toggle<WorksetElementRow>(ElementsGrid, e, r => r.IsIncluded, (r, v) => r.IsIncluded = v, ref _elemTickAnchor))
            {
                return;
            }
            var shown = (ElementsGrid.ItemsSource as IEnumerable<WorksetElementRow>)?.ToList() ?? new List<WorksetElementRow>();
            UpdateElementStats(shown);
        }

        private void AssignChecked_Click(object sender, RoutedEventArgs e)
        {
            Assign(onlyChecked: true);
        }

        private void AssignAllShown_Click(object sender, RoutedEventArgs e)
        {
            Assign(onlyChecked: false);
        }

        /// <summary>
        /// Needs loaded elements, a target found by exact name, and a target not owned by another
        /// user. onlyChecked chooses between the ticked shown rows and all shown rows.
        /// </summary>
        private void Assign(bool onlyChecked)
        {
            if (!_elementsLoaded)
            {
                MessageBox.Show("Press \"Load / Refresh\" first.", "Nothing to do",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var targetName = TargetWorksetCombo.SelectedItem as string;
            var target = _worksets.FirstOrDefault(w => string.Equals(w.Name, targetName, StringComparison.Ordinal));
            if (target == null)
            {
                MessageBox.Show("Pick the workset to assign to.", "Nothing to do", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!target.IsEditable)
            {
                MessageBox.Show("'" + target.Name + "' is owned by " + (string.IsNullOrWhiteSpace(target.Owner) ? "another user" : target.Owner)
                    + " — elements can't be moved onto it.", "Workset not editable", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var shown = (ElementsGrid.ItemsSource as IEnumerable<WorksetElementRow>)?.ToList() ?? new List<WorksetElementRow>();
            var candidates = (onlyChecked ? shown.Where(r => r.IsIncluded) : shown).ToList();

            // Elements already on the target are left out.
            var toMove = candidates.Where(r => r.CurrentWorksetIdValue != target.WorksetIdValue).ToList();
            if (toMove.Count == 0)
            {
                MessageBox.Show(onlyChecked
                    ? "No checked elements that aren't already on that workset."
                    : "No shown elements that aren't already on that workset.",
                    "Nothing to do", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var msg = $"Move {toMove.Count:N0} element(s) onto workset '{target.Name}'?\n\n"
                      + "Revit's own Undo reverses the whole move in one step.";
            if (MessageBox.Show(msg, "Assign to Workset", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            int moved;
            List<string> warnings;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                (moved, warnings) = _service.MoveElementsToWorkset(_doc, toMove.Select(r => r.ElemId).ToList(), target.WorksetIdValue);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // Both lists are reloaded because element counts and current worksets changed. The
            // checklists keep their ticks across the reload.
            LoadWorksets();
            LoadElements();

            string summary = $"Moved {moved:N0} of {toMove.Count:N0} element(s) onto '{target.Name}'.";
            if (warnings.Count > 0)
            {
                summary += "\n\nWarnings:\n" + string.Join("\n", warnings.Take(20));
            }
            MessageBox.Show(summary, "Assign to Workset", MessageBoxButton.OK,
                warnings.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
    }
}
