/*
 * A Revit window that works out where fixtures should be re-hosted and then hands that plan on.
 * The user chooses a scope (current selection or whole model), a mode, a search distance, a link
 * and categories, and Analyse_Click passes these to RehostScanner to build a RehostPlan. The
 * plan's groups and refused items are shown in two grids, and their rows can be selected in the
 * model. Changing the scope, mode, link, distance or target checkbox calls Invalidate, which drops
 * the plan and disables Start. Start then either closes the window with StartWalkthroughRequested
 * set, or deletes and rebuilds the fixtures through FixturePlacer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PELBEZA.Models;
using ElementPlacement;
using Alignment;

namespace PELBEZA.UI
{
    public partial class RehostWindow : Window
    {
        /// <summary>
        /// UserSettings keys. The ceiling key holds the distance for every mode except Walls,
        /// including Auto and NearestAny.
        /// </summary>
        private const string KeyMode = "rehostMode";
        private const string KeyCeilingMm = "rehostMaxCeilingMm";
        private const string KeyWallMm = "rehostMaxWallMm";
        private const string Tool = "Rehost";

        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly List<ElementId> _selection;
        /// <summary>
        /// Set to true only at the end of the constructor. Every handler returns early while it is
        /// false, so filling the pickers and text boxes during construction never triggers
        /// Invalidate or a reload.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Category rows bound to CategoryList. Their IsSelected ticks become the category filter
        /// in Analyse_Click. The list is always replaced as a whole, never edited in place.
        /// </summary>
        private List<RehostCategoryItem> _categories = new List<RehostCategoryItem>();
        /// <summary>
        /// Parallel to LinkPicker's items, so a picker index reads straight from this list. Entry 0
        /// is always the "Any link" placeholder.
        /// </summary>
        private readonly List<KeyValuePair<string, ElementId>> _links = new List<KeyValuePair<string, ElementId>>();
        /// <summary>
        /// Elements the Highlight button selects in the model. Grid selection replaces it, and so
        /// does the result of a rebuild.
        /// </summary>
        private List<ElementId> _highlight = new List<ElementId>();
        private readonly RehostDiscipline _discipline;

        public bool StartWalkthroughRequested { get; private set; }
        public RehostPlan Plan { get; private set; }
        public ReportSettings StageOptions { get; private set; }

        /// <summary>
        /// Uses RehostDiscipline.All, so ApplyDiscipline ticks every category.
        /// </summary>
        public RehostWindow(UIDocument uidoc, IList<ElementId> selection)
            : this(uidoc, selection, RehostDiscipline.All)
        {
        }

        public RehostWindow(UIDocument uidoc, IList<ElementId> selection, RehostDiscipline discipline)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _discipline = discipline;

            _uidoc = uidoc;
            // A null uidoc is tolerated. LoadLinks then offers only "Any link", LoadCategories
            // empties the list, and Analyse reports "No document.".
            _doc = uidoc != null ? uidoc.Document : null;
            _selection = selection != null ? selection.ToList() : new List<ElementId>();

            StageOptions = new ReportSettings();

            // Scope index 0 is the selection and index 1 is the whole model; ScanWholeModel
            // depends on this order. With nothing selected, the picker starts on the whole-model
            // scan.
            ScopePicker.Items.Add(_selection.Count > 0
                ? "My selection (" + _selection.Count.ToString("N0") + ")"
                : "My selection (nothing selected)");
            ScopePicker.Items.Add("Scan whole model for unhosted");
            ScopePicker.SelectedIndex = _selection.Count > 0 ? 0 : 1;

            // The item order must match both Mode and IndexOf: 0 ceilings, 1 walls, 2 auto, 3
            // nearest.
            ModePicker.Items.Add("Architectural ceilings");
            ModePicker.Items.Add("Architectural walls");
            ModePicker.Items.Add("Auto — per fixture");
            ModePicker.Items.Add("Nearest surface of any kind");

            LoadLinks();

            // Remember the last choice, but only trust it if it is still a known mode.
            RehostMode mode = _doc != null
                ? RehostScanner.DetectMajorityMode(_doc, _selection)
                : default(RehostMode);

            // A valid remembered mode overrides the majority mode detected from the selection. The
            // case-insensitive parse also accepts numeric strings, and IsDefined rejects a number
            // with no matching member, leaving the detected mode.
            RehostMode remembered;
            if (Enum.TryParse(UserSettings.GetValue(KeyMode, ""), true, out remembered)
                && Enum.IsDefined(typeof(RehostMode), remembered))
            {
                mode = remembered;
            }

            // Any SelectionChanged raised here is ignored because _isInitialized is still false,
            // so the distance box is filled explicitly on the next line.
            ModePicker.SelectedIndex = IndexOf(mode);
            // The "0" format rounds to whole millimetres, and the invariant culture makes
            // CurrentDistanceMm parse the text back the same way.
            DistanceBox.Text = RememberedDistance(mode).ToString("0",
                System.Globalization.CultureInfo.InvariantCulture);

            SubtitleText.Text = "Finds which architectural face every fixture belongs on, then lets "
                              + "Revit's own Pick New Host do the re-hosting.";

            // Must run after ModePicker is set, because the category summary is built for the
            // current Mode.
            LoadCategories();
            UpdateScopeHint();

            _isInitialized = true;
        }

        private bool ScanWholeModel
        {
            get { return ScopePicker.SelectedIndex == 1; }
        }

        private void UpdateScopeHint()
        {
            ScopeHint.Text = ScanWholeModel
                ? "Every fixture with no host, or on a level, grid or reference plane — here or in a link."
                : "Only the elements you have selected. Nothing else is read or touched.";
        }

        private void ScopePicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            UpdateScopeHint();
            // With a whole-model scope there is no selection to summarise, so the list is emptied.
            // Analyse_Click refills it from Plan.Categories after the first analysis.
            if (ScanWholeModel)
            {
                _categories = new List<RehostCategoryItem>();
                CategoryList.ItemsSource = null;
            }
            else
            {
                LoadCategories();
            }
            Invalidate("Scope changed — press Analyse again.");
        }

        /// <summary>
        /// Any index outside 1–3, including -1 for no selection, maps to Ceilings.
        /// </summary>
        private RehostMode Mode
        {
            get
            {
                switch (ModePicker.SelectedIndex)
                {
                    case 1: return RehostMode.Walls;
                    case 2: return RehostMode.Auto;
                    case 3: return RehostMode.NearestAny;
                    default: return RehostMode.Ceilings;
                }
            }
        }

        /// <summary>
        /// Inverse of Mode. Ceilings and any other value map to index 0.
        /// </summary>
        private static int IndexOf(RehostMode mode)
        {
            switch (mode)
            {
                case RehostMode.Walls: return 1;
                case RehostMode.Auto: return 2;
                case RehostMode.NearestAny: return 3;
                default: return 0;
            }
        }

        private void LoadLinks()
        {
            _links.Clear();
            // RestrictedLink turns index 0 into InvalidElementId, which is passed to the scanner
            // when no particular link is chosen.
            _links.Add(new KeyValuePair<string, ElementId>("Any link", ElementId.InvalidElementId));

            if (_doc != null)
            {
                try
                {
                    // Only links whose document is loaded are kept. A link that throws while its
                    // document is read counts as not loaded.
                    List<RevitLinkInstance> instances = new FilteredElementCollector(_doc)
                        .OfClass(typeof(RevitLinkInstance))
                        .Cast<RevitLinkInstance>()
                        .Where(li => { try { return li.GetLinkDocument() != null; } catch { return false; } })
                        .ToList();

                    // Sorted case-insensitively by the same label that is displayed. LinkLabel
                    // runs once for sorting and again for each entry.
                    foreach (RevitLinkInstance li in instances.OrderBy(LinkLabel, StringComparer.OrdinalIgnoreCase))
                    {
                        _links.Add(new KeyValuePair<string, ElementId>(LinkLabel(li), li.Id));
                    }
                }
                catch
                {
                }
            }

            // Only labels reach the picker. Index i here matches _links[i], so a collector failure
            // leaves just "Any link" selectable.
            LinkPicker.ItemsSource = _links.Select(p => p.Key).ToList();
            LinkPicker.SelectedIndex = 0;
        }

        /// <summary>
        /// Prefers the link type's name, then falls back to the instance Name, then to the literal
        /// "link" if both throw.
        /// </summary>
        private static string LinkLabel(RevitLinkInstance li)
        {
            try
            {
                RevitLinkType type = li.Document.GetElement(li.GetTypeId()) as RevitLinkType;
                if (type != null) return type.Name;
            }
            catch { }
            try { return li.Name; } catch { return "link"; }
        }

        private ElementId RestrictedLink
        {
            get
            {
                int i = LinkPicker.SelectedIndex;
                // An index of -1 (nothing selected), 0 ("Any link") or one out of range all mean
                // no restriction.
                if (i <= 0 || i >= _links.Count) return ElementId.InvalidElementId;
                return _links[i].Value;
            }
        }

        private void LinkPicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            Invalidate("Link changed — press Analyse again.");
        }

        /// <summary>
        /// Walls reads the wall key with a 1500 mm fallback; every other mode reads the ceiling key
        /// with 3000 mm. Stored text that is blank, unparseable, zero or negative is ignored, so a
        /// stored "0" gives 3000 for Ceilings.
        /// </summary>
        private double RememberedDistance(RehostMode mode)
        {
            string key = mode == RehostMode.Walls ? KeyWallMm : KeyCeilingMm;
            double fallback = mode == RehostMode.Walls ? 1500 : 3000;

            string s = UserSettings.GetValue(key, "");
            double v;
            if (!string.IsNullOrWhiteSpace(s)
                && double.TryParse(s, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out v)
                && v > 0)
            {
                return v;
            }
            return fallback;
        }

        /// <summary>
        /// NumberStyles.Any allows thousands separators, so "2,500" reads as 2500. Blank, zero,
        /// negative or unparseable text falls back to the remembered value for the current mode.
        /// </summary>
        private double CurrentDistanceMm()
        {
            double v;
            if (double.TryParse(DistanceBox.Text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0)
            {
                return v;
            }
            return RememberedDistance(Mode);
        }

        private void LoadCategories()
        {
            if (_doc == null)
            {
                _categories = new List<RehostCategoryItem>();
                CategoryList.ItemsSource = null;
                return;
            }

            // The summary depends on the mode, which is why a mode change reloads it when the
            // scope is the selection.
            _categories = RehostScanner.SummarizeCategoriesByMode(_doc, _selection, Mode);
            ApplyDiscipline(_categories);
            CategoryList.ItemsSource = _categories;
        }

        /// <summary>
        /// Ticks only the categories that belong to this run, per the caller's discipline.
        /// </summary>
        private void ApplyDiscipline(List<RehostCategoryItem> items)
        {
            if (items == null || items.Count == 0) return;

            if (_discipline == RehostDiscipline.All)
            {
                foreach (RehostCategoryItem i in items) i.IsSelected = true;
                return;
            }

            // If any listed category is in the discipline's set, only those are ticked. With a
            // wanted set {A, B} and rows A and C, only A is ticked; with rows C and D, both stay
            // ticked.
            HashSet<long> wanted = RehostDisciplines.Categories(_discipline);
            int ticked = items.Count(i => wanted.Contains(i.CategoryId));

            foreach (RehostCategoryItem i in items)
            {
                // If none of this discipline's categories are present, leave everything ticked.
                i.IsSelected = ticked == 0 || wanted.Contains(i.CategoryId);
            }
        }

        private void ModePicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;

            // Switching mode replaces whatever was typed with that mode's remembered distance. The
            // TextChanged this raises only repeats the invalidation.
            DistanceBox.Text = RememberedDistance(Mode)
                .ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            if (!ScanWholeModel) LoadCategories();
            Invalidate("Mode changed — press Analyse again.");
        }

        private void DistanceBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            Invalidate("Search distance changed — press Analyse again.");
        }

        private void WiderTargetsCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            Invalidate("Target categories changed — press Analyse again.");
        }

        /// <summary>
        /// Does not invalidate: choosing between rebuild and walkthrough changes only the Start
        /// button, and the plan stays valid.
        /// </summary>
        private void RebuildCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            StartButton.Content = RebuildCheck.IsChecked == true ? "Rebuild now" : "Start picking";
        }

        /// <summary>
        /// Start_Click returns while Plan is null, so this forces a new analysis. _highlight and
        /// the Highlight button are left as they were.
        /// </summary>
        private void Invalidate(string why)
        {
            Plan = null;
            StartButton.IsEnabled = false;
            GroupGrid.ItemsSource = null;
            RefusalGrid.ItemsSource = null;
            StatusText.Text = why;
        }

        private void Analyse_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            if (_doc == null)
            {
                StatusText.Text = "No document.";
                return;
            }

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                // If no category is ticked the filter passed on is null rather than an empty set.
                List<long> categoryFilter = _categories
                    .Where(c => c.IsSelected)
                    .Select(c => c.CategoryId)
                    .ToList();

                HashSet<long> filter = categoryFilter.Count > 0
                    ? new HashSet<long>(categoryFilter)
                    : null;

                double maxMm = CurrentDistanceMm();
                // The whole-model scope passes an empty list; the selection scope passes the
                // stored selection.
                List<ElementId> scope = ScanWholeModel ? new List<ElementId>() : _selection;

                // The scanner receives InvalidElementId as the link argument when "Any link" is
                // chosen.
                Plan = RehostScanner.BuildRehostReportFull(_doc, scope, Mode, maxMm, filter,
                    WiderTargetsCheck.IsChecked == true, RestrictedLink);

                // Remember the choices, even if the analysis found nothing to do.
                UserSettings.SetValue(KeyMode, Mode.ToString());
                // The distance is stored under the key for its mode, even when it came from the
                // fallback rather than the box.
                UserSettings.SetValue(Mode == RehostMode.Walls ? KeyWallMm : KeyCeilingMm,
                    maxMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture));

                // A non-empty Title is treated as a message that stops the run. It is shown, and
                // Start stays disabled although Plan remains set.
                if (!string.IsNullOrEmpty(Plan.Title))
                {
                    StatusText.Text = Plan.Title;
                    StartButton.IsEnabled = false;
                    return;
                }

                // The category picker should reflect what the scope actually contains.
                if (_categories.Count == 0 && Plan.Categories.Count > 0)
                {
                    // Only an empty list is replaced, which happens for a whole-model scope. That
                    // run used no filter, and the ticks set here apply from the next Analyse.
                    _categories = Plan.Categories;
                    ApplyDiscipline(_categories);
                    CategoryList.ItemsSource = _categories;
                }

                FillGrids(Plan);

                StatusText.Text = Plan.Describe();
                if (!string.IsNullOrEmpty(Plan.Notes)) StatusText.Text += Environment.NewLine + "⚠  " + Plan.Notes;

                if (Plan.Options != null)
                {
                    StatusText.Text += Environment.NewLine + Plan.Options.BuildReport();
                }

                // Start is enabled only when the plan has at least one record.
                StartButton.IsEnabled = Plan.Records.Count > 0;
                StartButton.Content = RebuildCheck.IsChecked == true ? "Rebuild now" : "Start picking";
            }
            catch (Exception ex)
            {
                // Resetting the cursor before the error dialog keeps the wait cursor off it. The
                // finally block resets it again in every case.
                Mouse.OverrideCursor = null;
                Notifier.ShowError(Tool, "Could not work out where the fixtures should go.", ex, _doc);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Plain-English reason for one group. Several fixtures collapse into a single group
        /// but can each fail for a different reason, so the first reason given is shown.
        /// </summary>
        private static string NoteFor(ElementSet2 g)
        {
            // Returns the first non-empty Tag among the group's items. If there is none, a valid
            // group gets the 10 mm note and any other group gets an empty string.
            string wall = g.Items
                .Select(f => f.Tag)
                .FirstOrDefault(n => !string.IsNullOrEmpty(n));

            if (!string.IsNullOrEmpty(wall)) return wall;
            if (g.IsValid) return "Another face was within 10 mm";
            return "";
        }

        private void FillGrids(RehostPlan plan)
        {
            // One row per plan record. Distance is the mean Offset in N0 format, so offsets of 100
            // and 150 show as "125 mm", and an empty group shows "".
            List<RehostGroupRow> groups = plan.Records.Select(g => new RehostGroupRow
            {
                Step = g.Number,
                Target = string.IsNullOrEmpty(g.Description)
                    ? g.Code
                    : g.Description + "  →  " + g.Code,
                Fixtures = g.ItemCount,
                Source = g.Note,
                Distance = g.Items.Count > 0
                    ? g.Items.Average(f => f.Offset).ToString("N0") + " mm" : "",
                Status = "Waiting",
                Note = NoteFor(g),
            }).ToList();

            // Plan sections fill the refusal grid. Only Target, Source and Status are set, because
            // there is no step or count for them.
            List<RehostGroupRow> hand = plan.Sections.Select(r => new RehostGroupRow
            {
                Target = r.Name,
                Source = r.Label,
                Status = r.Category + " — " + r.Kind,
            }).ToList();

            GroupGrid.ItemsSource = groups;
            RefusalGrid.ItemsSource = hand;
        }

        private void GroupGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isInitialized || Plan == null) return;
            List<RehostGroupRow> rows = GroupGrid.SelectedItems.Cast<object>().OfType<RehostGroupRow>().ToList();
            // Rows are matched back to records by Step equal to Number, so records sharing a
            // Number are all highlighted together.
            _highlight = Plan.Records.Where(g => rows.Any(r => r.Step == g.Number))
                .SelectMany(g => g.GetElementIds).ToList();
            HighlightButton.IsEnabled = _highlight.Count > 0;
        }

        private void RefusalGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isInitialized || Plan == null) return;
            List<RehostGroupRow> rows = RefusalGrid.SelectedItems.Cast<object>().OfType<RehostGroupRow>().ToList();
            // Matched by Name alone, so every section sharing the selected name is highlighted.
            _highlight = Plan.Sections.Where(r => rows.Any(row => row.Target == r.Name))
                .Select(r => r.ElementId).ToList();
            HighlightButton.IsEnabled = _highlight.Count > 0;
        }

        private void Highlight_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized || _uidoc == null || _highlight.Count == 0) return;
            try
            {
                // If selection fails, the catch swallows the error and the status text is left
                // unchanged.
                _uidoc.Selection.SetElementIds(_highlight);
                StatusText.Text = "Selected " + _highlight.Count.ToString("N0") + " element(s) in the model.";
            }
            catch
            {
            }
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized || Plan == null) return;
            if (_doc == null) return;

            // Walkthrough path: the window closes with the flag set and Plan left in place.
            if (RebuildCheck.IsChecked != true)
            {
                StartWalkthroughRequested = true;
                Close();
                return;
            }

            // Counts distinct source/target pairs using the solver's group key, to show the number
            // of faces in the confirmation message.
            int linkCount = Plan.Records
                .Select(g => RehostSolver.GroupKey(ElementSelection.ToIdValue(g.SourceId),
                    ElementSelection.ToIdValue(g.TargetId)))
                .Distinct().Count();

            MessageBoxResult confirm = MessageBox.Show(
                "Rebuild " + Plan.GetTotalSize.ToString("N0") + " fixture(s) onto " + linkCount.ToString("N0") + " face(s)?"
                + Environment.NewLine + Environment.NewLine
                + "Each one is deleted and rebuilt, so every rebuilt fixture gets a new Element ID and any tag aimed "
                + "at the old one is orphaned. Parameters and circuits are copied, read back, and anything that does "
                + "not carry is undone.",
                "PELBEZA — Rehost", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.OK) return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                // The placer receives a default NameFilter.
                NameFilter options = new NameFilter();

                BuildingSummary report = FixturePlacer.PlaceFamilyInstances(_doc, Plan, options);

                Mouse.OverrideCursor = null;

                StatusText.Text = report.Summarize();
                // When report.Windows is positive the FloorIds are highlighted, otherwise the
                // LevelIds.
                _highlight = report.Windows > 0 ? report.FloorIds : report.LevelIds;
                HighlightButton.IsEnabled = _highlight.Count > 0;
                // The rebuild deleted the planned fixtures, so Start is disabled to stop the same
                // plan from running twice.
                StartButton.IsEnabled = false;

                Notifier.ShowInfo(Tool, report.Summarize(), _doc);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                Notifier.ShowError(Tool, "The rebuild failed.", ex, _doc);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
    }
}
