/*
 * Runs a window that copies elements from a loaded Revit link into the open document, then reports
 * on and repairs the result. Choosing a link fills the category list, and any change to the link,
 * the ticks or keep-network drops the cached network walk and family collisions. Copy_Click
 * resolves the scope from ticks or pasted ids, may widen it along networks, isolates or drops
 * clashing families and remembered failures, and calls RunCopy. FetchMissing then tries a second
 * pass, and the dialog, report file and sheets are built last. Other buttons reuse that scope
 * through SelectionIds, or work from stored records and the ids kept in _lastCopied, _misplaced
 * and _orphans.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Alignment;
using CadWallImport;
using ElementPlacement;
using WallSplitting;
using PELBEZA.Models;
using ComboBox = System.Windows.Controls.ComboBox;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace PELBEZA.UI
{
    public partial class CopyFromLinkWindow : Window
    {
        /// <summary>
        /// Source of the current selection in FromSelection_Click, and the document every
        /// ElementSelection.SelectElements call highlights ids in. It is only read, never replaced
        /// after construction.
        /// </summary>
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Null when the constructor is given a null UIDocument. In that case the constructor skips
        /// reading the host worksets and the links.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Element count at or above which the confirmation dialog in Copy_Click adds a paragraph
        /// warning that the copy is large and will make the model heavier.
        /// </summary>
        private const int LoudThreshold = 5000;
        /// <summary>
        /// Instance service for the link operations that are not static: listing links and
        /// categories, resolving and expanding ids, planning worksets, the run itself, placing from
        /// geometry, joint repair, and the (count, failure) calls used for deletion.
        /// </summary>
        private readonly LinkedElementCopier _service = new LinkedElementCopier();
        /// <summary>
        /// Bound once as CategoryList's ItemsSource in the constructor, then cleared and refilled
        /// in place rather than replaced, so the binding keeps seeing the same collection. Each
        /// item's IsSelected tick and Count drive the scope, the footer and the workset status.
        /// </summary>
        private readonly ObservableCollection<CheckFilterItem> _categories = new ObservableCollection<CheckFilterItem>();
        /// <summary>
        /// Links found in the host by the last LoadLinks. The list is replaced wholesale on every
        /// rescan and used as the link combo's item source.
        /// </summary>
        private List<LinkedModelInfo> _links = new List<LinkedModelInfo>();
        /// <summary>
        /// Ids of what the last valid run created, extended by FetchMissing with second-pass and
        /// rebuilt ids. Show and Undo act on this list; it is emptied after a successful Undo and
        /// replaced by the next run.
        /// </summary>
        private List<ElementId> _lastCopied = new List<ElementId>();
        /// <summary>
        /// The user's wish for workset matching, kept apart from the checkbox itself.
        /// UpdateWorksetStatus unticks and disables that box when matching cannot apply, and it
        /// later rebuilds IsChecked from this value, so the wish survives a disabled spell.
        /// </summary>
        private bool _wantWorksets = true;
        /// <summary>
        /// Cached result of the last network walk. It is null when no walk ran or after
        /// InvalidateNetwork; its Ids replace the scope, and its counts feed NetworkNote and
        /// UpdateNetworkStatus.
        /// </summary>
        private NetworkExpansion _expansion;
        /// <summary>
        /// Same-named families found in both models for the current scope. Null means nothing was
        /// computed for this scope, which makes CollisionNote return an empty string and the status
        /// line skip its family part.
        /// </summary>
        private List<TypeCollision> _collisions;
        /// <summary>
        /// For each category name, the link worksets its elements sit on. It is filled in the same
        /// pass as the category counts and read by TickedWorksets; a category without a key adds
        /// nothing.
        /// </summary>
        private Dictionary<string, List<string>> _worksetsByCategory = new Dictionary<string, List<string>>();
        /// <summary>
        /// Workset names already in the host. They are compared with the ticked worksets to tell
        /// 'already here' from 'to create', and refreshed after every run because a run can create
        /// worksets.
        /// </summary>
        private HashSet<string> _hostWorksets = new HashSet<string>();
        /// <summary>
        /// Compares same-named families between host and link and, for a chosen set of collisions,
        /// finds the element instances in the scope that belong to them.
        /// </summary>
        private readonly TypeCollisionFinder _collisionService = new TypeCollisionFinder();
        /// <summary>
        /// Whether the current scope touches network categories. It is set by Resolve and again in
        /// Copy_Click from the final ids, and read by NetworkNote and StanceNote so that copies
        /// with no network element get neither note.
        /// </summary>
        private bool _mepInvolved;
        /// <summary>
        /// True only while FetchMissing runs its second pass. A call into FetchMissing during that
        /// time returns at once instead of starting a further pass.
        /// </summary>
        private bool _retrying;
        /// <summary>
        /// Ids the last run returned as PendingIds. The Show misplaced button is enabled only when
        /// this list is non-empty.
        /// </summary>
        private List<ElementId> _misplaced = new List<ElementId>();
        /// <summary>
        /// Ids selected by the last orphan scan; these are exactly the ones deleted if the user
        /// confirms in Orphans_Click.
        /// </summary>
        private List<ElementId> _orphans = new List<ElementId>();
        /// <summary>
        /// Path of the last written run report, null or empty when none was written. OpenLog opens
        /// the report folder instead in that case.
        /// </summary>
        private string _lastLog;
        // Elements left out because their family failed on the last run.
        private int _skippedByFamily;
        /// <summary>
        /// The four keys under which UserSettings keeps the batch tag, chunk tag, flag list and hop
        /// count between sessions. RestoreSettings and RememberSettings must use the same keys for
        /// a saved choice to come back.
        /// </summary>
        private const string KeyBatch = "copyFromLinkBatch";
        private const string KeyChunk = "copyFromLinkChunk";
        private const string KeyFlags = "copyFromLinkFlags";
        private const string KeyHops = "copyFromLinkHops";
        /// <summary>
        /// False while the constructor is still building the window. Handlers that check it do
        /// nothing during construction, so setting defaults and restoring settings does not trigger
        /// hints, saves or status updates on a half-set-up window.
        /// </summary>
        private bool _isInitialized;

        public CopyFromLinkWindow(UIDocument uidoc)
        {
            // InitializeComponent must come first, because every control referenced below is
            // created by it.
            InitializeComponent();
            Icon = AppIcon.Source;
            _uidoc = uidoc;
            _doc = uidoc?.Document;
            // Bound before anything is added, so Link_Changed can fill the collection later and
            // the list updates without rebinding.
            CategoryList.ItemsSource = _categories;
            if (_doc != null) _hostWorksets = LinkedElementCopier.GetWorksetNameSet(_doc);

            // The hop choices are plain ints. 6 is selected as the default, and NetworkHops also
            // falls back to 6, so both places agree when nothing is selected.
            NetworkHopsCombo.ItemsSource = new[] { 2, 4, 6, 10 };
            NetworkHopsCombo.SelectedItem = 6;
            // Defaults are selected before RestoreSettings runs. SelectByTag ignores empty or
            // unknown tags, so a missing or unmatched saved value simply leaves these defaults in
            // place.
            SelectByTag(BatchSizeCombo, "500");
            SelectByTag(ChunkSizeCombo, "25");
            RestoreSettings();

            // Runs while _isInitialized is still false, so any guarded handler raised by the
            // selection LoadLinks makes does nothing yet.
            if (_doc != null) LoadLinks();
            ShowOffenders();
            // Set only after the restore and the link load. The three summaries are then drawn
            // once explicitly, because their change handlers were held back until now.
            _isInitialized = true;
            ShowBatchHint();
            ShowChunkHint();
            ShowSettingsSummary();
        }

        // -----------------------------------------------------------------
        // Standard pane behaviour
        // -----------------------------------------------------------------

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Saving only from a fully built window keeps the stored flags from being overwritten
            // with whatever state the controls had before RestoreSettings finished.
            if (_isInitialized) RememberSettings();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing raises Window_Closing, so settings are saved on this path too.
            Close();
        }

        // -----------------------------------------------------------------
        // Settings memory
        // -----------------------------------------------------------------

        private int SelectedBatchSize()
        {
            // Reads the batch size from the selected item's Tag string. For example, Tag "500"
            // gives 500, and Tag "0" gives 0, which the hints and summary treat as one single
            // call. No selection or an unparsable tag gives the 500 default.
            var item = BatchSizeCombo?.SelectedItem as ComboBoxItem;
            if (item == null) return 500;
            int n;
            return int.TryParse(Convert.ToString(item.Tag), out n) ? n : 500;
        }

        private void BatchSize_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Also raised while the constructor selects defaults; the guard stops hints from being
            // drawn before construction has finished.
            if (!_isInitialized) return;
            ShowBatchHint();
            ShowSettingsSummary();
        }

        private void ShowBatchHint()
        {
            // Guards against a call before the hint control exists.
            if (BatchHintText == null) return;
            int n = SelectedBatchSize();
            // Zero or negative means no batching at all, which gets the warning text. Any positive
            // size gets the note about what is never split across calls.
            BatchHintText.Text = n <= 0
                ? "Everything in one call — this is what damaged the last four runs. Only for a small selection."
                : "Hosts, nested families and groups are never split across calls.";
        }

        /// <summary>
        /// Same parsing as SelectedBatchSize, with a default of 25. A value of 0 or less means
        /// networks are copied whole, 1 means every element alone, and anything larger is the chunk
        /// length passed to RunCopy.
        /// </summary>
        private int SelectedChunkSize()
        {
            var item = ChunkSizeCombo?.SelectedItem as ComboBoxItem;
            if (item == null) return 25;
            int n;
            return int.TryParse(Convert.ToString(item.Tag), out n) ? n : 25;
        }

        private void ChunkSize_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            ShowChunkHint();
            ShowSettingsSummary();
        }

        /// <summary>
        /// Brings back saved choices. Combo tags go through SelectByTag, and the hop count is
        /// applied only if it is one of the offered values. Each checkbox changes only if the flag
        /// list names it, either plain (ticked) or with a leading '!' (unticked).
        /// </summary>
        private void RestoreSettings()
        {
            // Any exception ends the restore silently. Whatever was applied before the exception
            // stays, and the remaining controls keep their defaults.
            try
            {
                SelectByTag(BatchSizeCombo, UserSettings.GetValue(KeyBatch, ""));
                SelectByTag(ChunkSizeCombo, UserSettings.GetValue(KeyChunk, ""));

                int hops;
                // A saved hop value that is not in the list, for example 8, is ignored and the
                // default 6 stays selected.
                if (int.TryParse(UserSettings.GetValue(KeyHops, ""), out hops)
                    && NetworkHopsCombo.Items.Contains(hops))
                    NetworkHopsCombo.SelectedItem = hops;

                string flags = UserSettings.GetValue(KeyFlags, "");
                // No flags saved yet: the checkboxes keep their designer state and _wantWorksets
                // keeps its initial true.
                if (string.IsNullOrEmpty(flags)) return;
                // Case-insensitive, so 'Worksets' and 'worksets' match. For example,
                // "worksets,!rehost" ticks the workset box, unticks the rehost box and leaves
                // every box whose name is absent untouched.
                var set = new HashSet<string>(flags.Split(','), StringComparer.OrdinalIgnoreCase);

                // Changes a box only when its name appears in either form, so a box with no saved
                // flag keeps its designer default.
                void Apply(ToggleButton box, string name)
                { if (box != null && (set.Contains(name) || set.Contains("!" + name))) box.IsChecked = set.Contains(name); }

                Apply(MatchWorksetsCheck, "worksets");
                Apply(RehostCheck, "rehost");
                Apply(KeepNetworkCheck, "network");
                Apply(AllowDisconnectCheck, "disconnect");
                Apply(RestoreGeometryCheck, "restore");
                Apply(RemoveMisplacedCheck, "misplaced");
                Apply(CarryParametersCheck, "parameters");
                Apply(CoordinateSheetCheck, "sheet");
                Apply(RestoreSizeCheck, "size");
                Apply(RetypeCheck, "retype");
                Apply(RetryMissingCheck, "fetch");
                Apply(SkipOffendersCheck, "skipfamilies");
                // Only the negative form is acted on. '!atlink' selects origin-to-origin, while a
                // plain 'atlink' leaves the radios as designed.
                if (set.Contains("!atlink")) AtOriginRadio.IsChecked = true;
                // Keeps the stored wish in step with the restored box, since UpdateWorksetStatus
                // later rebuilds IsChecked from _wantWorksets.
                _wantWorksets = MatchWorksetsCheck.IsChecked == true;
            }
            catch { }
        }

        /// <summary>
        /// Writes every choice back. Each checkbox is stored explicitly as name or '!name', so
        /// RestoreSettings can tell an unticked box from one never saved. Failures are swallowed so
        /// that closing the window is never blocked by a settings error.
        /// </summary>
        private void RememberSettings()
        {
            try
            {
                UserSettings.SetValue(KeyBatch, TagOf(BatchSizeCombo));
                UserSettings.SetValue(KeyChunk, TagOf(ChunkSizeCombo));
                // Stored as the int's text, for example "6", which RestoreSettings parses back.
                // When nothing is selected an empty string is stored, and that fails the parse on
                // restore.
                UserSettings.SetValue(KeyHops, Convert.ToString(NetworkHopsCombo?.SelectedItem ?? ""));

                var flags = new List<string>();
                void Note(ToggleButton box, string name)
                { if (box != null) flags.Add(box.IsChecked == true ? name : "!" + name); }

                Note(MatchWorksetsCheck, "worksets");
                Note(RehostCheck, "rehost");
                Note(KeepNetworkCheck, "network");
                Note(AllowDisconnectCheck, "disconnect");
                Note(RestoreGeometryCheck, "restore");
                Note(RemoveMisplacedCheck, "misplaced");
                Note(CarryParametersCheck, "parameters");
                Note(CoordinateSheetCheck, "sheet");
                Note(RestoreSizeCheck, "size");
                Note(RetypeCheck, "retype");
                Note(RetryMissingCheck, "fetch");
                Note(SkipOffendersCheck, "skipfamilies");
                // The position choice is always written, as 'atlink' or '!atlink', and depends
                // only on the at-link radio.
                flags.Add(AtLinkPositionRadio.IsChecked == true ? "atlink" : "!atlink");
                // The flags are comma-joined, so a flag name must never contain a comma or it
                // would split into two on restore.
                UserSettings.SetValue(KeyFlags, string.Join(",", flags));
            }
            catch { }
        }

        /// <summary>
        /// Returns an empty string when nothing is selected or the item has no Tag, and SelectByTag
        /// later ignores that value.
        /// </summary>
        private static string TagOf(ComboBox combo)
        {
            var item = (combo?.SelectedItem as ComboBoxItem);
            return Convert.ToString(item?.Tag ?? "");
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose Tag text equals tag exactly, using an ordinal,
        /// case-sensitive comparison. An empty tag or no match leaves the selection unchanged.
        /// </summary>
        private static void SelectByTag(ComboBox combo, string tag)
        {
            if (combo == null || string.IsNullOrEmpty(tag)) return;
            foreach (var item in combo.Items.OfType<ComboBoxItem>())
                if (string.Equals(Convert.ToString(item.Tag), tag, StringComparison.Ordinal))
                { combo.SelectedItem = item; return; }
        }

        // -----------------------------------------------------------------
        // Settings summary
        // -----------------------------------------------------------------

        private void SettingsToggle_Click(object sender, RoutedEventArgs e)
        {
            // The toggle only works after construction. It flips the panel and the caption, whose
            // arrow marks the open state.
            if (!_isInitialized) return;
            bool wasOpen = SettingsPanel.Visibility == Visibility.Visible;
            SettingsPanel.Visibility = wasOpen ? Visibility.Collapsed : Visibility.Visible;
            SettingsToggle.Content = wasOpen ? "⚙ Settings" : "⚙ Settings ▴";
            if (wasOpen) RememberSettings();   // CLOSING is the point at which they are taken
            ShowSettingsSummary();
        }

        /// <summary>
        /// Builds the one-line summary shown with the settings. For example, at-link placement,
        /// batch 500, chunk 25, exact coordinates ticked and 12 remembered ids gives 'at the link ·
        /// batches of 500 · chunks of 25 · exact coordinates · 12 to isolate'.
        /// </summary>
        private void ShowSettingsSummary()
        {
            if (SettingsSummary == null) return;
            var parts = new List<string>();
            parts.Add(AtLinkPositionRadio.IsChecked == true ? "at the link" : "origin to origin");

            int batch = SelectedBatchSize();
            parts.Add(batch <= 0 ? "ONE CALL" : string.Format("batches of {0:N0}", batch));

            int chunk = SelectedChunkSize();
            parts.Add(chunk <= 0 ? "networks whole"
                : chunk == 1 ? "every element alone"
                : string.Format("chunks of {0}", chunk));

            if (RestoreGeometryCheck.IsChecked == true) parts.Add("exact coordinates");
            int queued = 0;
            // Reading the remembered ids can fail; the count then stays 0 and the 'to isolate'
            // part is left out.
            try { queued = LinkedElementCopier.LoadMissingIds().Count; } catch { }
            if (queued > 0) parts.Add(string.Format("{0:N0} to isolate", queued));

            SettingsSummary.Text = string.Join(" · ", parts);
        }

        private void ShowChunkHint()
        {
            if (ChunkHintText == null) return;
            int n = SelectedChunkSize();
            // Three cases on the chunk size: 0 or less copies networks whole, exactly 1 copies
            // each element alone, and anything else is named as the cut length.
            ChunkHintText.Text = n <= 0
                ? "A riser copies whole, so it takes the full cascade whatever the batch size is."
                : n == 1 ? "Nothing can fail against a network, because no call contains one. Expect a long run."
                         : string.Format("Long runs are cut every {0} elements and the severed joints are re-made afterwards.", n);
        }

        // -----------------------------------------------------------------
        // Link discovery
        // -----------------------------------------------------------------

        private void ReloadLinks_Click(object sender, RoutedEventArgs e)
        {
            LoadLinks();
        }

        /// <summary>
        /// Lists the host's links and picks one. With no links, the category hint explains how to
        /// add one and the category list is emptied. Otherwise the first loaded link is chosen, or
        /// the first link if none is loaded.
        /// </summary>
        private void LoadLinks()
        {
            _links = _service.GetLinkedModels(_doc);
            // Clearing ItemsSource first makes the combo rebind even when the same list object
            // comes back.
            LinkCombo.ItemsSource = null;
            LinkCombo.ItemsSource = _links;

            if (_links.Count == 0)
            {
                LinkStatusText.Text = "no Revit links in this model";
                CategoryHint.Text = "This model has no Revit links. Insert one first "
                    + "(Insert ▸ Link Revit), then reopen this window.";
                CategoryHint.Visibility = Visibility.Visible;
                // Without this, categories of a previously chosen link would stay visible and
                // tickable after its link disappeared.
                _categories.Clear();
                UpdateFooter();
                return;
            }

            // Prefer a link that is actually loadable.
            var pick = _links.FirstOrDefault(l => l.IsLoaded) ?? _links[0];
            LinkCombo.SelectedItem = pick;
        }

        /// <summary>
        /// Null when nothing is selected. Every action starts from this value and checks IsLoaded
        /// before it touches LinkDocument.
        /// </summary>
        private LinkedModelInfo SelectedLink => LinkCombo.SelectedItem as LinkedModelInfo;

        /// <summary>
        /// Resets all link-dependent state first (categories, workset map, cached expansion and
        /// collisions), so nothing from the previous link carries over. It then reads categories
        /// and worksets from the new link's document.
        /// </summary>
        private void Link_Changed(object sender, SelectionChangedEventArgs e)
        {
            _categories.Clear();
            _worksetsByCategory = new Dictionary<string, List<string>>();
            InvalidateNetwork();

            var link = SelectedLink;
            if (link == null)
            {
                LinkStatusText.Text = "no link selected";
                UpdateFooter();
                return;
            }
            // An unloaded link has no document to read, so this stops with an explanation, and
            // UpdateFooter disables Copy.
            if (!link.IsLoaded)
            {
                LinkStatusText.Text = "not loaded";
                CategoryHint.Text = "'" + link.Name + "' is not loaded, so its elements can't be read.\n\n"
                    + "Load it in Manage ▸ Manage Links, then press Rescan links.";
                CategoryHint.Visibility = Visibility.Visible;
                UpdateFooter();
                return;
            }

            // The wait cursor is cleared in finally, even when reading the link throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Categories are added one by one into the bound collection. A failure partway
                // leaves the ones already added in place and shows the error.
                foreach (var item in _service.GetCategoryCounts(link.LinkDocument))
                    _categories.Add(item);
                // Same pass, so the workset column is ready before anyone opens the panel.
                _worksetsByCategory = _service.GetWorksetCategoryNames(link.LinkDocument);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not read that link:\n\n" + ex.Message,
                    "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // The status shows the number of categories and the sum of their counts. For example,
            // 3 categories of 100, 40 and 5 elements reads '3 categor(ies) · 145 element(s)'.
            int visible = _categories.Sum(c => c.Count);
            LinkStatusText.Text = _categories.Count + " categor(ies) · " + visible.ToString("N0") + " element(s)";
            // The hint becomes visible only when nothing was found, whether because the link has
            // no elements or because reading it failed.
            CategoryHint.Visibility = _categories.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_categories.Count == 0)
                CategoryHint.Text = "That link has no model elements to copy.";

            UpdateFooter();
        }

        /// <summary>
        /// A tick change changes the scope, so any expansion or collision result computed for the
        /// old scope is dropped.
        /// </summary>
        private void CategoryCheck_Click(object sender, RoutedEventArgs e)
        {
            InvalidateNetwork();
            UpdateFooter();
        }

        /// <summary>
        /// Applies the selector to every category, then drops the cached scope results and
        /// refreshes the footer once, rather than once per item.
        /// </summary>
        private void SetAll(Func<CheckFilterItem, bool> selector)
        {
            foreach (var c in _categories) c.IsSelected = selector(c);
            InvalidateNetwork();
            UpdateFooter();
        }

        /// <summary>
        /// Called whenever a scope input changes (link, ticks or the keep-network option), so the
        /// next action recomputes the expansion and collisions instead of reusing results for an
        /// older scope.
        /// </summary>
        private void InvalidateNetwork()
        {
            _expansion = null;
            _collisions = null;
            // The status text is only cleared once construction has finished.
            if (_isInitialized) NetworkStatusText.Text = "";
        }

        private void CategoriesAll_Click(object sender, RoutedEventArgs e) => SetAll(_ => true);
        private void CategoriesNone_Click(object sender, RoutedEventArgs e) => SetAll(_ => false);
        /// <summary>
        /// Invert flips each category on its own, so ticked ones become unticked and the rest
        /// become ticked.
        /// </summary>
        private void CategoriesInvert_Click(object sender, RoutedEventArgs e) => SetAll(c => !c.IsSelected);

        /// <summary>
        /// Names of the ticked categories in a case-insensitive set. Resolve, Preflight_Click and
        /// the network walk all receive this set.
        /// </summary>
        private HashSet<string> TickedCategories()
        {
            return new HashSet<string>(_categories.Where(c => c.IsSelected).Select(c => c.Name),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sum of the counts of the ticked categories. This is the figure the footer shows, taken
        /// before any network expansion or exclusion.
        /// </summary>
        private int TickedCount()
        {
            return _categories.Where(c => c.IsSelected).Sum(c => c.Count);
        }

        // -----------------------------------------------------------------
        // Workset matching
        // -----------------------------------------------------------------

        private void MatchWorksets_Click(object sender, RoutedEventArgs e)
        {
            // Records the wish only; at copy time MatchWorksets reads the checkbox itself.
            _wantWorksets = MatchWorksetsCheck.IsChecked == true;
        }

        // -----------------------------------------------------------------
        // Network expansion
        // -----------------------------------------------------------------

        private void KeepNetwork_Click(object sender, RoutedEventArgs e)
        {
            // Turning network expansion on or off changes the scope, so the cached results are
            // dropped.
            if (!_isInitialized) return;
            InvalidateNetwork();
        }

        private int NetworkHops()
        {
            // Falls back to 6 when nothing is selected or the selected item is not an int.
            return NetworkHopsCombo?.SelectedItem is int n ? n : 6;
        }

        private bool KeepNetwork => KeepNetworkCheck.IsChecked == true;

        // -----------------------------------------------------------------
        // Family compatibility
        // -----------------------------------------------------------------

        private void Preflight_Click(object sender, RoutedEventArgs e)
        {
            // Checks, before copying, whether families in scope share names with this model's and
            // disagree. It stops early when nothing is ticked or no ticked category is a network
            // one. Otherwise it resolves the scope, which also runs the network walk, and stores
            // the collisions so the status line can use them.
            if (!_isInitialized) return;
            var link = SelectedLink;
            if (link == null || !link.IsLoaded) { return; }
            HashSet<string> ticked = TickedCategories();
            if (ticked.Count == 0) { NetworkStatusText.Text = "— tick some categories first"; return; }

            // The check only means something for network categories. Without them no collision is
            // computed, and _collisions keeps whatever value it had before.
            if (!MepInvolved(link, ticked))
            {
                NetworkStatusText.Text = "— nothing ticked lives on an MEP network, so there is no system to lose";
                MessageBox.Show(
                    "Nothing you have ticked lives on an MEP network, so no family can fail to match a system."
                    + " There is nothing to check.",
                    "Check families", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Resolve also updates _expansion and _mepInvolved, so the check runs against the
                // same widened scope the copy would use.
                List<ElementId> ids = Resolve(link, ticked);
                _collisions = _collisionService.FindTypeCollisions(_doc, link.LinkDocument, ids);
            }
            catch (Exception ex)
            {
                // On failure _collisions keeps whatever it held before, and finally still resets
                // the cursor.
                NetworkStatusText.Text = "— the families could not be compared: " + ex.Message;
                return;
            }
            finally { Mouse.OverrideCursor = null; }

            UpdateNetworkStatus();
            // Three tallies decide the outcome: families whose connectors disagree, families with
            // differing type values (counted as 'unknown' here), and families whose type values
            // could not be compared. All three at zero gives the information box; any non-zero
            // tally gives the full CollisionNote as a warning.
            var bad = _collisions.Where(c => c.Disagrees).ToList();
            int unknown = _collisions.Count(c => c.DifferingTypeValues.Count > 0);
            int untyped = _collisions.Count(c => c.TypeValuesUnchecked);
            if (bad.Count == 0 && unknown == 0 && untyped == 0)
            {
                MessageBox.Show(
                    _collisions.Count == 0
                        ? "None of the families you are copying share a name with a family in this model, "
                          + "so nothing will be substituted."
                        : _collisions.Count.ToString("N0") + " famil(ies) share a name with this model's. Their connectors "
                          + "agree as far as they could be read, and no type parameter values differ.\n\n"
                          + "Families this model has but has not placed anywhere could not have their "
                          + "CONNECTORS checked — that is not the same as safe. Their type values were "
                          + "still compared.",
                    "Check families", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // CollisionNote starts with blank lines meant for appending to another message.
            // Trimming them makes the note read as a message of its own.
            MessageBox.Show(CollisionNote().TrimStart('\n'), "Check families",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// True when HasCategoryNamed finds any of the ticked names in the link. A null link passes
        /// a null document through.
        /// </summary>
        private bool MepInvolved(LinkedModelInfo link, HashSet<string> ticked)
        {
            return LinkedElementCopier.HasCategoryNamed(link?.LinkDocument, ticked);
        }

        /// <summary>
        /// Turns ticked categories into link element ids. When keep-network is on and the scope
        /// touches network categories, the ids are widened by the network walk with the chosen hop
        /// count and a cap of 60000. The method updates _mepInvolved and _expansion as side
        /// effects, so callers that read those afterwards see this scope's values.
        /// </summary>
        private List<ElementId> Resolve(LinkedModelInfo link, HashSet<string> ticked)
        {
            var ids = _service.GetIdsByCategoryName(link.LinkDocument, ticked);
            _mepInvolved = MepInvolved(link, ticked);
            // No expansion when the option is off, nothing resolved or no network category is
            // ticked. _expansion is cleared so that NetworkNote does not report an earlier walk.
            if (!KeepNetwork || ids.Count == 0 || !_mepInvolved)
            {
                _expansion = null;
                return ids;
            }

            // The 60000 cap also appears in Copy_Click, in SelectionIds and in the text of
            // NetworkNote. Changing one without the others makes the note name a different cap
            // from the one used.
            _expansion = _service.ExpandNetwork(link.LinkDocument, ticked, ids, NetworkHops(), 60000);
            return _expansion.Ids;
        }

        /// <summary>
        /// Writes the network line from the cached expansion and collisions. For example, a walk
        /// that added 40 elements plus 2 disagreeing families gives the expansion summary followed
        /// by '· 2 famil(ies) collide with this model and their connectors DISAGREE'.
        /// </summary>
        private void UpdateNetworkStatus()
        {
            if (!_isInitialized) return;
            var parts = new List<string>();
            if (_expansion != null && _expansion.Added > 0)
                parts.Add("— keeping the network whole: " + _expansion.Summary);
            if (_collisions != null)
            {
                int disagree = _collisions.Count(c => c.Disagrees);
                int unknown = _collisions.Count(c => c.Severity == CollisionSeverity.Unknown);
                // Disagreement takes precedence. Only when none disagree is the colliding count
                // shown as agreeing, with the count that could not be checked in brackets when
                // there is any.
                if (disagree > 0)
                    parts.Add("· " + disagree.ToString("N0") + " famil(ies) collide with this model and their connectors DISAGREE");
                else if (_collisions.Count > 0)
                    parts.Add("· " + _collisions.Count.ToString("N0") + " famil(ies) collide, connectors agree"
                        + (unknown > 0 ? " (" + unknown.ToString("N0") + " could not be checked)" : ""));
            }
            NetworkStatusText.Text = string.Join("  ", parts);
        }

        /// <summary>
        /// Matching needs the box to be both enabled (the models allow it) and ticked. A disabled
        /// box counts as off, whatever it shows.
        /// </summary>
        private bool MatchWorksets =>
            MatchWorksetsCheck.IsEnabled && MatchWorksetsCheck.IsChecked == true;

        /// <summary>
        /// Union of the link worksets of every ticked category, de-duplicated case-insensitively
        /// and sorted by name. Categories without an entry add nothing.
        /// </summary>
        private List<string> TickedWorksets()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in _categories.Where(c => c.IsSelected))
            {
                List<string> names;
                if (_worksetsByCategory.TryGetValue(item.Name, out names)) set.UnionWith(names);
            }
            return set.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Enables or disables workset matching from CheckWorkshared, which returns whether
        /// matching applies and a note to show when it does not. It then says which worksets come
        /// with the ticks and which would have to be created here.
        /// </summary>
        private void UpdateWorksetStatus()
        {
            var link = SelectedLink;
            // A missing or unloaded link is passed as null, so CheckWorkshared decides without a
            // link document.
            var mode = LinkedElementCopier.CheckWorkshared(_doc, link != null && link.IsLoaded ? link.LinkDocument : null);
            bool applies = mode.Item1;
            string note = mode.Item2;

            MatchWorksetsCheck.IsEnabled = applies;
            // The box shows ticked only when matching applies and the user wants it; the wish in
            // _wantWorksets is not changed here.
            MatchWorksetsCheck.IsChecked = applies && _wantWorksets;

            if (!applies)
            {
                WorksetStatusText.Text = string.IsNullOrEmpty(note) ? "" : "— " + note;
                return;
            }

            var ticked = TickedWorksets();
            // An empty list can mean either that nothing is ticked or that the ticked categories
            // sit on no user workset; the text says which of the two it is.
            if (ticked.Count == 0)
            {
                WorksetStatusText.Text = _categories.Any(c => c.IsSelected)
                    ? "— nothing ticked sits on a user workset in the link"
                    : "— tick some categories to see which worksets come with them";
                return;
            }

            // For example, ticked worksets A, B and C with A already in the host gives '3
            // workset(s) … · 1 already here · 2 to create: B, C'. With more than six to create,
            // the first six are named followed by '(+N more)'.
            var toCreate = ticked.Where(n => !_hostWorksets.Contains(n)).ToList();
            string existing = (ticked.Count - toCreate.Count) + " already here";
            string text = "— " + ticked.Count + " workset(s) come with what you've ticked · " + existing;
            if (toCreate.Count == 0)
                text += " · none to create";
            else
                text += " · " + toCreate.Count + " to create: "
                    + string.Join(", ", toCreate.Take(6))
                    + (toCreate.Count > 6 ? " (+" + (toCreate.Count - 6) + " more)" : "");
            WorksetStatusText.Text = text;
        }

        /// <summary>
        /// Refreshes the workset status first, then the Copy button and the footer. Copy is enabled
        /// for a loaded link with either ticked elements or a non-empty id box, so a pasted list
        /// alone can start a copy even while the footer says nothing is ticked.
        /// </summary>
        private void UpdateFooter()
        {
            UpdateWorksetStatus();
            var link = SelectedLink;
            int ticked = TickedCount();
            int tickedCategories = _categories.Count(c => c.IsSelected);
            bool hasIds = !string.IsNullOrWhiteSpace(OnlyIdsBox.Text);
            CopyButton.IsEnabled = link != null && link.IsLoaded && (ticked > 0 || hasIds);

            if (link == null || !link.IsLoaded)
                FooterText.Text = "Choose a loaded link.";
            else if (ticked == 0)
                FooterText.Text = "Nothing ticked — nothing to copy.";
            else
                FooterText.Text = ticked.ToString("N0") + " element(s) across " + tickedCategories
                    + " categor(ies) will be copied into " + _doc.Title + ".";
        }

        // -----------------------------------------------------------------
        // The copy itself
        // -----------------------------------------------------------------

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Runs the whole copy. It resolves the scope, optionally widens and filters it, and
            // handles clashing families and remembered failures. After confirmation it runs the
            // copy, then builds the result dialog, the second pass, the report file and the
            // sheets. Every return before RunCopy leaves the model unchanged.
            var link = SelectedLink;
            if (link == null || !link.IsLoaded) return;
            var ticked = TickedCategories();
            // Scope comes from the categories OR, if typed, the pasted id list.
            if (ticked.Count == 0 && string.IsNullOrWhiteSpace(OnlyIdsBox.Text)) return;

            Mouse.OverrideCursor = Cursors.Wait;
            List<ElementId> ids;
            try
            {
                // A pasted id list narrows the whole run to exactly those elements, so a
                // bad one can be tried on its own.
                var onlyIds = OnlyIdsBox.Text;
                // A non-empty id box overrides the ticks entirely. Ticked categories are then only
                // passed on to the network walk.
                if (!string.IsNullOrWhiteSpace(onlyIds))
                {
                    int notInLink;
                    // Ids that are not copyable elements of this link are counted in notInLink and
                    // dropped.
                    ids = LinkedElementCopier.SelectIdsFromText(link.LinkDocument, onlyIds, out notInLink);
                    // The cached scope results belong to the category scope, so they are cleared
                    // for the id-list scope.
                    _expansion = null;
                    _collisions = null;
                    // This return happens inside try, so finally still clears the wait cursor.
                    if (ids.Count == 0)
                    {
                        MessageBox.Show("None of those ids name an element this tool can copy out of '"
                            + link.DocumentTitle + "'.\n\nThey must be ids from the LINK, which is what "
                            + "the report lists.", "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    if (notInLink > 0)
                        FooterText.Text = notInLink.ToString("N0")
                            + " of the ids given are not copyable elements in that link and were ignored.";
                    // Pasted ids are widened only when keep-network is on and the list contains
                    // network categories. The walk uses the same hop count and cap as Resolve.
                    if (KeepNetwork && LinkedElementCopier.ContainsBuiltInCategory(link.LinkDocument, ids))
                    {
                        _expansion = _service.ExpandNetwork(link.LinkDocument, ticked, ids, NetworkHops(), 60000);
                        ids = _expansion.Ids;
                    }
                }
                else
                {
                    ids = Resolve(link, ticked);
                }

                // Reset on every run so that the confirmation note counts only this run's
                // exclusion.
                _skippedByFamily = 0;
                // Drops elements whose family is on the saved list of families that failed last
                // run. How many were dropped comes back in _skippedByFamily.
                if (SkipOffendersCheck.IsChecked == true)
                {
                    ids = LinkedElementCopier.ExcludeFamilies(link.LinkDocument,
                        ids, LinkedElementCopier.LoadFailureNames(), out _skippedByFamily);
                }

                // Recomputed from the final ids, after the exclusion, so the notes and the
                // collision check match what will actually be copied.
                _mepInvolved = LinkedElementCopier.ContainsBuiltInCategory(link.LinkDocument, ids);
                // Collisions only matter when network elements are copied. Otherwise the value is
                // null, which makes CollisionNote return nothing.
                _collisions = _mepInvolved ? _collisionService.FindTypeCollisions(_doc, link.LinkDocument, ids) : null;
            }
            finally { Mouse.OverrideCursor = null; }

            // Any of the steps above may have emptied the scope, for example when skipping failed
            // families removed all of it.
            if (ids.Count == 0)
            {
                MessageBox.Show("Nothing matched those categories.", "Copy from Link",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Redrawn now so the status line describes the scope just resolved.
            UpdateNetworkStatus();

            // The options are read once here, and the same values go to RunCopy, FetchMissing and
            // DescribeOptions, so the report describes exactly what ran.
            bool atLink = AtLinkPositionRadio.IsChecked == true;
            bool matchWorksets = MatchWorksets;
            bool allowDisconnect = AllowDisconnectCheck.IsChecked == true;
            bool rehostToLevel = RehostCheck.IsChecked == true;
            bool carryParameters = CarryParametersCheck.IsChecked == true;
            bool removeMisplaced = RemoveMisplacedCheck.IsChecked == true;
            bool restoreGeometry = RestoreGeometryCheck.IsChecked == true;
            // Only disagreeing collisions are acted on; agreeing and unknown ones are only
            // described in the notes.
            var mismatched = (_collisions?.Where(c => c.Disagrees).ToList()) ?? new List<TypeCollision>();

            // Null means no isolation. RunCopy receives this as the set of ids to land on their
            // own.
            HashSet<ElementId> alone = null;
            var inLink = new HashSet<ElementId>(ids);
            // Remembered failing ids are kept only if they are in this scope, so ids from another
            // selection never trigger the question.
            var remembered = new HashSet<ElementId>(LinkedElementCopier.LoadMissingIds().Where(inLink.Contains));

            // The three-way question appears only when something in scope is known, or likely, to
            // break the network.
            if (mismatched.Count > 0 || remembered.Count > 0)
            {
                // The cost text depends on the disconnect option, because that option decides what
                // happens to such families inside a normal batch.
                string costNote = allowDisconnect
                    ? "Revit detaches these families and re-solves the surrounding network to close the hole "
                      + "— that re-trims and shifts whatever they were touching."
                    : "With \"Disconnect if forced\" off, Revit refuses the WHOLE call these families are in "
                      + "rather than detach them — so nothing in that batch is created, disconnected or not.";

                string learnedNote = remembered.Count == 0 ? "" :
                    "\n\n" + remembered.Count.ToString("N0") + " element(s) in this selection are ones "
                    + "Revit raised an ERROR over on the last run — it detached or deleted them, and "
                    + "re-trimmed their neighbours to close the hole. That cascade is where the flying "
                    + "pipes come from: the fitting fails first, and the pipe it was holding gets "
                    + "stretched to reach whatever is left.\nThese are named individually, not by "
                    + "family, so isolating them costs you only the handful that actually fail — not "
                    + "every instance of the same family.";

                var choice = MessageBox.Show(
                    CollisionNote().TrimStart('\n') + learnedNote
                    + "\n\n----------------------------------------\n\n"
                    + "If they stay inside the normal copy: " + costNote
                    + "\n\nYES — land them ON THEIR OWN instead, in their exact place, disconnected. (Recommended.)"
                    + "\n        Each one is copied in a call of its own, so it has no network to be "
                    + "invalid against: no error, no rollback, and nothing around it is touched."
                    + "\n\nNO — leave them behind entirely and copy everything else, fully connected."
                    + "\n\nCANCEL — stop and go fix the families first.",
                    "Copy from Link — elements that will break the network",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

                if (choice == MessageBoxResult.Cancel) return;

                // Yes isolates: the instances of the disagreeing families plus the remembered ids
                // become the 'alone' set that RunCopy copies separately.
                if (choice == MessageBoxResult.Yes)
                {
                    alone = _collisionService.FindInstancesOfCollisions(link.LinkDocument, ids, mismatched);
                    foreach (var id in remembered) alone.Add(id);
                    // If neither source yields an id, isolation is dropped and the run goes ahead
                    // as a normal copy.
                    if (alone.Count == 0)
                    {
                        MessageBox.Show("None of the ticked elements actually belong to those families, "
                            + "so there is nothing to isolate. Copying normally.", "Copy from Link",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        alone = null;
                    }
                    else
                        FooterText.Text = "Landing " + alone.Count.ToString("N0")
                            + " element(s) on their own, detached, in place — so they cannot take "
                            + "their neighbours with them.";
                }
                else
                {
                    // No leaves these elements out: the same set is removed from the scope instead
                    // of being isolated.
                    var excluded = _collisionService.FindInstancesOfCollisions(link.LinkDocument, ids, mismatched);
                    foreach (var id in remembered) excluded.Add(id);
                    ids = ids.Where(id => !excluded.Contains(id)).ToList();
                    // Everything in scope belonged to those families, so there is nothing left to
                    // run.
                    if (ids.Count == 0)
                    {
                        MessageBox.Show("Everything you ticked belongs to one of those families, "
                            + "so there would be nothing left to copy.", "Copy from Link",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    FooterText.Text = "Leaving " + excluded.Count.ToString("N0")
                        + " element(s) behind from " + mismatched.Count.ToString("N0") + " mismatched famil(ies).";
                    // Removing the mismatched collisions stops CollisionNote from warning about
                    // families that are no longer in the copy. Except matches here because
                    // mismatched holds the same objects taken from _collisions.
                    if (_collisions != null)
                        _collisions = _collisions.Except(mismatched).ToList();
                }
            }

            // The confirmation text is assembled from the notes below. Each note returns an empty
            // string when it has nothing to say, so absent sections leave no blank lines.
            string msg =
                "Copy " + ids.Count.ToString("N0") + " element(s) from\n    " + link.DocumentTitle
                + "\ninto\n    " + _doc.Title + "?\n\n"
                + (atLink ? "They will land exactly where the link shows them."
                          : "They will be copied origin to origin, ignoring where the link is placed.")
                + "\n\nTypes this model already has will be reused, not duplicated."
                + WorksetNote(link, ids, matchWorksets)
                + NetworkNote()
                + CollisionNote()
                + StanceNote(allowDisconnect, alone != null)
                + (ids.Count >= LoudThreshold
                    ? "\n\nThat is a large copy — " + ids.Count.ToString("N0")
                        + " elements. It may take a while, and it will make this model "
                        + "considerably heavier."
                    : "")
                + (_skippedByFamily > 0
                    ? "\n\n" + _skippedByFamily.ToString("N0")
                        + " element(s) are being LEFT OUT because their family failed on the last run. "
                        + "That is what stops Revit deleting elements and re-trimming their neighbours."
                    : "")
                + "\n\n\"Undo (delete copied)\" removes them again afterwards.";

            // Anything other than OK cancels with nothing changed. Settings are saved only once
            // the user commits.
            if (MessageBox.Show(msg, "Confirm — Copy from Link", MessageBoxButton.OKCancel,
                    MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            // Saved before running, so the choices survive even if the run throws.
            RememberSettings();

            // The start time is taken in UTC and converted to local time for the file stamps. The
            // stopwatch's elapsed time goes into the report.
            var started = DateTime.UtcNow;
            var watch = Stopwatch.StartNew();
            FooterText.Text = "Copying " + ids.Count.ToString("N0") + " element(s)… "
                + "Revit will be busy until this finishes.";
            Mouse.OverrideCursor = Cursors.Wait;
            // Copy is disabled during the run and re-enabled in finally, whatever the outcome.
            CopyButton.IsEnabled = false;

            ReportState result;
            try
            {
                // Argument order matters here. Batch size, the alone set and the chunk size sit
                // between the booleans, and the last three booleans are the coordinate sheet, size
                // restore and retype options.
                result = _service.RunCopy(_doc, link, ids, atLink, matchWorksets,
                    allowDisconnect, rehostToLevel, carryParameters, removeMisplaced, restoreGeometry,
                    SelectedBatchSize(), alone, SelectedChunkSize(),
                    CoordinateSheetCheck.IsChecked == true,
                    RestoreSizeCheck.IsChecked == true,
                    RetypeCheck.IsChecked == true);
            }
            catch (Exception ex)
            {
                // A throw from RunCopy is reported as a full rollback. The method stops before any
                // report or second pass.
                Notifier.ShowError("Copy from Link",
                    "The copy was rolled back — nothing was created in this model.", ex, _doc);
                FooterText.Text = "Failed: " + ErrorMessages.SummarizeException(ex);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
                CopyButton.IsEnabled = true;
            }

            // Only a valid run's ids are kept for Undo and Show. An invalid run leaves an empty
            // list, so neither button acts on ids that were rolled back.
            _lastCopied = result.IsValid
                ? result.ElementIds.ToList()
                : new List<ElementId>();
            UndoButton.IsEnabled = _lastCopied.Count > 0;
            ShowButton.IsEnabled = _lastCopied.Count > 0;
            // Refreshed because the run may have created worksets in the host.
            _hostWorksets = LinkedElementCopier.GetWorksetNameSet(_doc);
            // Refreshed because the run may have recorded new failing families.
            ShowOffenders();

            // For an invalid result, the footer uses the pending failures to tell a rollback made
            // to protect connectivity from one Revit made on its own.
            if (!result.IsValid)
            {
                FooterText.Text = result.PendingFailures.Count > 0
                    ? "Nothing was copied — the run was rolled back to protect connectivity."
                    : "Nothing was copied — Revit rolled the run back.";
            }
            else
            {
                // For example, RetryCount 950 and ScanIndex 1000 reads 'Copied 950 of 1,000'. The
                // workset counts are added only when the result is complete.
                FooterText.Text = "Copied " + result.RetryCount.ToString("N0") + " of "
                    + result.ScanIndex.ToString("N0") + " element(s) into " + _doc.Title + "."
                    + (result.IsComplete
                        ? " " + result.WorksetsKept.ToString("N0") + " kept their workset"
                          + (result.WorksetsCreated > 0 ? ", " + result.WorksetsCreated.ToString("N0")
                             + " workset(s) created" : "") + "."
                        : "");
            }

            // The dialog starts with the copied and requested counts. The isolation section
            // appears only when SkippedCount exceeds 1. It shows FailCount isolated elements
            // landed, PassCount minus FailCount that did not land, and the refused batches with
            // the elements they held.
            string report =
                (!result.IsValid
                    ? "NOTHING WAS COPIED — the run was rolled back."
                        + "\nRequested: " + result.ScanIndex.ToString("N0")
                    : "Copied: " + result.RetryCount.ToString("N0")
                        + "\nRequested: " + result.ScanIndex.ToString("N0"))
                + (result.SkippedCount > 1
                    ? "\n" + result.SourcePath
                        + (result.FailCount > 0 ? "\n" + result.FailCount.ToString("N0")
                           + " element(s) from mismatched families landed on their "
                           + "own, in place, DISCONNECTED — Revit would have detached them anyway, and "
                           + "this stopped that from re-trimming their neighbours." : "")
                        + (result.PassCount > result.FailCount
                           ? "\n" + (result.PassCount - result.FailCount).ToString("N0")
                             + " of those did not land — their own single-element batch was refused. "
                             + "See the failures below for why." : "")
                        + (result.ErrorCount > 0
                           ? "\n" + result.ErrorCount.ToString("N0") + " batch(es) were refused, holding "
                             + result.WarningCount.ToString("N0") + " element(s). The rest committed."
                           : "")
                    : "");

            // Added only when shared coordinates were read and the link is out of position,
            // meaning IsAligned is true and IsDistanceOnly false. BottomLine uses the same test.
            if (result.Parameters != null && result.Parameters.IsAligned
                && !result.Parameters.IsDistanceOnly)
                report += "\n\n⚠ " + result.Parameters.BuildDescription;

            // The audit compares originals with their copies. It is reported only for a valid run
            // that processed at least one element.
            var audit = result.Options;
            if (result.IsValid && audit != null && audit.ProcessedCount > 0)
            {
                // Unchanged means every original has a copy in place. The wording about values is
                // added only when SignFlipped is set.
                if (audit.IsUnchanged)
                    report += "\n\n✓ VERIFIED: all " + audit.ProcessedCount.ToString("N0")
                        + " originals have a copy here, standing "
                        + "within 0.5 mm of where the link has them" + (audit.SignFlipped
                            ? ", carrying the same values." : ".");
                else
                {
                    // Otherwise the worst displacement is listed. The vertical figure is added
                    // only when it exceeds the displacement by more than 1, and in that case the
                    // text names how many runs arrived reversed.
                    report += "\n\n⚠ CHECK: " + audit.UnchangedCount.ToString("N0") + " of "
                        + audit.ProcessedCount.ToString("N0") + " are exactly in place."
                        + "\n  WORST DISPLACEMENT ANYWHERE: " + audit.MaxMoveDistance.ToString("N1") + " mm"
                        + (audit.MaxVerticalShift > audit.MaxMoveDistance + 1
                            ? " — " + audit.MaxVerticalShift.ToString("N1") + " mm with the ends taken as stored, "
                              + "because " + audit.SlopeChangedCount.ToString("N0") + " run(s) arrived pointing the other way"
                            : "");
                    // The fall error is shown when it is above 1 or when any run's slope sign
                    // changed.
                    if (audit.MaxSlopeDifference > 1 || audit.SlopeSignCount > 0)
                        report += "\n  WORST FALL ERROR: " + audit.MaxSlopeDifference.ToString("N1") + " mm"
                            + (audit.SlopeSignCount > 0
                                ? " — " + audit.SlopeSignCount.ToString("N0")
                                  + " run(s) now drain THE OTHER WAY"
                                : "");

                    // Each breakdown in this block lists at most six keys, largest count first.
                    if (audit.LargeMoveCount > 0)
                        report += "\n  " + audit.LargeMoveCount.ToString("N0")
                            + " are present but STRETCHED OR TRIMMED — worst "
                            + audit.MaxLargeMove.ToString("N0") + " mm of length change:"
                            + "\n    " + string.Join("\n    ",
                                audit.LargeMoveCategoryCounts.OrderByDescending(kv => kv.Value)
                                    .Take(6).Select(kv => kv.Key + " — " + kv.Value.ToString("N0")));
                    if (audit.MovedCount > 0)
                        report += "\n  " + audit.MovedCount.ToString("N0")
                            + " are present but SHIFTED — worst " + audit.MaxAlongRun.ToString("N1") + " mm:"
                            + "\n    " + string.Join("\n    ",
                                audit.MovedCategoryCounts.OrderByDescending(kv => kv.Value)
                                    .Take(6).Select(kv => kv.Key + " — " + kv.Value.ToString("N0")));
                    // Copies with no counterpart are broken down by ParameterNameCounts, top six.
                    if (audit.AddedCount > 0)
                        report += "\n  " + audit.AddedCount.ToString("N0") + " have NO copy here at all:"
                            + "\n    " + string.Join("\n    ",
                                audit.ParameterNameCounts.OrderByDescending(kv => kv.Value)
                                    .Take(6).Select(kv => kv.Key + " — " + kv.Value.ToString("N0")));
                    // Size and type differences share one section. Each advice line appears only
                    // for the kind of difference that occurred, and up to four lines of the
                    // parameter log follow.
                    if (audit.ParamChangedCount > 0 || audit.LabelChangedCount > 0)
                        report += "\n  " + audit.ParamChangedCount.ToString("N0") + " arrived at a DIFFERENT SIZE — worst "
                            + audit.MaxParamDifference.ToString("N0") + " mm of difference"
                            + (audit.LabelChangedCount > 0 ? ", and " + audit.LabelChangedCount.ToString("N0")
                                + " were built from another type" : "")
                            + (audit.ParamChangedCount > 0
                                ? "\n    A same-named PIPE type disagreeing on bore is fixed by "
                                  + "\"Put runs back on their exact size\"." : "")
                            + (audit.LabelChangedCount > 0
                                ? "\n    A FITTING built from another family — Revit has no same-named "
                                  + "family to reuse, so it substitutes one of this model's own."
                                  + "\n    Press \"🚚 Bring the link's families across\", then tick "
                                  + "\"Put copies back on the link's own type\". Measured on this model: "
                                  + "that took it from 9,329 to 74, and the retype cleared 73 of those."
                                : "")
                            + (audit.ParameterLog.Count > 0
                                ? "\n    " + string.Join("\n    ", audit.ParameterLog.Take(4)) : "");
                    // At most five named worst cases are shown here.
                    if (audit.TopMessages.Count > 0)
                        report += "\n  The worst, named — the report lists 20:"
                            + "\n    " + string.Join("\n    ", audit.TopMessages.Take(5));

                    if (audit.ParameterLogCount > 0)
                        report += "\n  " + audit.ParameterLogCount.ToString("N0")
                            + " parameter value(s) differ from the link,"
                            + "on " + audit.ElementsWithParamChanges.ToString("N0") + " element(s):"
                            + "\n    " + string.Join("\n    ",
                                audit.ParameterChangeTallies.OrderByDescending(kv => kv.Value)
                                    .Take(6).Select(kv => kv.Key + " — " + kv.Value.ToString("N0")));
                    report += "\n  The report lists every one with its link element id.";
                }
                // These two notes are added whether or not the audit found any change.
                if (audit.NoLocationCount > 0)
                    report += "\n  " + audit.NoLocationCount.ToString("N0")
                        + " sit exactly on top of each other in the link, so "
                        + "they were confirmed as a group rather than one by one.";
                if (audit.UnmatchedCount > 0)
                    report += "\n  " + audit.UnmatchedCount.ToString("N0")
                        + " extra element(s) arrived that no original accounts for — "
                        + "hosted content Revit brings along. Expected, not a fault.";
            }

            if (result.IsValid)
            {
                // System naming counts appear only when something was named or joined an existing
                // system.
                if (result.Column > 0 || result.Width > 0)
                    report += "\n\nSystems named from the link: " + result.Column.ToString("N0")
                        + (result.Width > 0
                            ? "\nJoined a system this model already had, left alone: " + result.Width.ToString("N0")
                            : "");

                // Joint accounting shows only when the link had joints between copied elements,
                // and each sub-line appears only when its own count is non-zero.
                if (result.Level > 0)
                    report += "\n\nConnections in the link between copied elements: " + result.Level.ToString("N0")
                        + "\nSurvived the copy untouched: " + result.Offset.ToString("N0")
                        + (result.Stride > 0 || result.Padding > 0
                            ? "\nSevered by Revit and RE-JOINED afterwards: " + result.Stride.ToString("N0")
                              + (result.Padding > 0
                                 ? "\nSevered and could NOT be re-joined: " + result.Padding.ToString("N0")
                                 : "")
                            : "")
                        + (result.Margin > 0
                            ? "\nNot attempted or not found: " + result.Margin.ToString("N0")
                              + "   (a MID-RUN snapshot — see below for the finished model)"
                            : "")
                        + (result.SettledJoints > 0 || result.BridgedJoints > 0
                            ? "\nMade once geometry settled onto exact coordinates: " + result.SettledJoints.ToString("N0")
                              + (result.BridgedJoints > 0
                                 ? "  (+" + result.BridgedJoints.ToString("N0") + " bridged)"
                                 : "")
                            : "");

                var values = result.Job;
                // Parameter carrying is reported when anything was copied or the step was aborted.
                // Aborted takes precedence and replaces the whole breakdown.
                if (values != null && (values.CopiedCount > 0 || values.Aborted))
                {
                    if (values.Aborted)
                        report += "\n\nParameter values were NOT carried — Revit rolled that step back. "
                            + "The copies keep the values they arrived with.";
                    else
                        report += "\n\nParameter values written onto the copies: " + values.TotalMatched.ToString("N0")
                            + "\n  matched by built-in parameter: " + values.BuiltInMatched.ToString("N0")
                            + "\n  matched by shared-parameter GUID: " + values.SharedMatched.ToString("N0")
                            + "\n  matched by NAME only (project parameters — a guess, not a fact): " + values.NameMatched.ToString("N0")
                            + (values.CopiedParameterNames.Count > 0
                                ? "\n    " + string.Join(", ", values.CopiedParameterNames.OrderBy(n => n).Take(10))
                                : "")
                            + (values.UnsupportedBuiltIn > 0
                                ? "\n  built-in parameters left alone (they travel with the copy "
                                  + "already): " + values.UnsupportedBuiltIn.ToString("N0") : "")
                            + (values.ExcludedCount > 0
                                ? "\n  refused because the value positions the element "
                                  + "(offset, elevation): " + values.ExcludedCount.ToString("N0") : "")
                            + (values.ElementIdSkipped > 0
                                ? "\n  refused because the value names another element "
                                  + "(level, material, phase): " + values.ElementIdSkipped.ToString("N0") : "")
                            + (values.TypeMismatch > 0
                                ? "\n  same name here but a different data type "
                                  + "(Length vs Number): " + values.TypeMismatch.ToString("N0") : "")
                            + (values.ConditionalSkipped > 0
                                ? "\n  refused because the name matched a BUILT-IN parameter here: "
                                  + values.ConditionalSkipped.ToString("N0") : "")
                            + (values.AmbiguousMatches > 0
                                ? "\n  two parameters here share that name and type: "
                                  + values.AmbiguousMatches.ToString("N0") : "")
                            + (values.ReadOnlySkipped > 0
                                ? "\n  read-only on the copy: " + values.ReadOnlySkipped.ToString("N0") : "")
                            + (values.NotFound > 0
                                ? "\n  no such parameter on the copy: " + values.NotFound.ToString("N0") : "")
                            + (values.Failed > 0
                                ? "\n  Revit refused the write: " + values.Failed.ToString("N0") : "")
                            + (values.BatchFailures > 0
                                ? "\n  batches Revit rolled back: " + values.BatchFailures.ToString("N0") : "")
                            + (values.UnmatchedNames.Count > 0
                                ? "\n  in the link but nowhere to put them here: "
                                  + string.Join(", ", values.UnmatchedNames.OrderBy(n => n).Take(8))
                                  + (values.UnmatchedNames.Count > 8
                                     ? " (+" + (values.UnmatchedNames.Count - 8) + " more)" : "")
                                : "")
                            + (values.AmbiguousKeyCount > 0
                                ? "\n  originals whose copy could not be identified: "
                                  + values.AmbiguousKeyCount.ToString("N0") : "");
                }

                // Re-hosting: how many arrived without a level, how many were put on the level
                // below, and up to eight of the largest per-key counts.
                if (result.Updated > 0)
                    report += "\n\nArrived with no level: " + result.Updated.ToString("N0")
                        + "\nPut on the level below them: " + result.Created.ToString("N0")
                        + (result.ColumnAliases.Count > 0
                            ? "\n  " + string.Join("\n  ", result.ColumnAliases.OrderByDescending(kv => kv.Value)
                                .Take(8).Select(kv => kv.Key + " — " + kv.Value.ToString("N0")))
                            : "");

                // Coordinate restoring: runs found off their original coordinates, the worst
                // distance, how many were put back, and how many became too short to build once
                // corrected.
                if (result.Step > 0)
                    report += "\n\nRuns that arrived on the WRONG coordinates: " + result.Step.ToString("N0")
                        + "\n  worst was " + result.Scale.ToString("N0") + " mm out"
                        + "\n  put back on their original's exact start/end: " + result.Batch.ToString("N0")
                        + (result.Chunk > 0
                            ? "\n  too short for Revit to build once corrected: " + result.Chunk.ToString("N0") : "");

                if (result.LoadedCount > 0)
                    report += "\n\nDetached from their system during the copy: " + result.LoadedCount.ToString("N0");
                // Copies deleted while failures were resolved; the originals stay in the link and
                // the report names them.
                if (result.FirstRow > 0)
                    report += "\n\nCopies Revit DELETED while resolving failures: " + result.FirstRow.ToString("N0")
                        + "\n  (several failures offer only \"Delete\" — a pipe too short to exist, or one "
                        + "whose direction was inverted. The originals are untouched in the link, and the "
                        + "report names them.)";

                // When nothing moved, every copy passed the position check. Otherwise the moved,
                // put-back and re-shaped counts follow, with up to eight keys.
                if (result.Deleted == 0)
                    report += "\n\nPosition check: all " + result.Inserted.ToString("N0")
                        + " copies are exactly " + "where the copy put them.";
                else
                {
                    report += "\n\nPosition check: " + result.Deleted.ToString("N0")
                        + " of " + result.Inserted.ToString("N0") + " "
                        + "copies had MOVED after the copy — " + result.Merged.ToString("N0") + " put back";
                    if (result.Renamed > 0)
                        report += ", " + result.Renamed.ToString("N0") + " re-shaped rather than shifted and left "
                            + "alone (putting a re-routed run back would leave it the wrong length)";
                    if (result.TypeCodes.Count > 0)
                        report += "\n  " + string.Join("\n  ", result.TypeCodes.OrderByDescending(kv => kv.Value)
                            .Take(8).Select(kv => kv.Key + " — " + kv.Value.ToString("N0")));
                }

                // Arrivals that matched no original and lay far from all of them; these were
                // removed.
                if (result.MaxDepth > 0)
                    report += "\n\n" + result.MaxDepth.ToString("N0")
                        + " arrival(s) belonged to no original and sat "
                        + "nowhere near one — the worst " + result.Tolerance.ToString("N1")
                        + " m from every element "
                        + "in the request. Removed. This is the flying geometry a bounding-box check "
                        + "cannot see, because it is still inside the building.";

                // Copies outside the originals' extent: how many were removed, how many went with
                // them, the worst distance and the extent of the link content. The closing advice
                // depends on whether any were removed.
                if (result.Mismatched > 0)
                {
                    report += "\n\nLanded OUTSIDE the area the originals occupy: " + result.Mismatched.ToString("N0")
                        + (result.Flags > 0
                            ? " — " + result.Flags.ToString("N0") + " element(s) removed again"
                              + (result.Version > 0
                                 ? "\n  (" + result.Version.ToString("N0")
                                   + " of those went with them — "
                                   + "deleting a pipe takes the fittings and insulation it carries)"
                                 : "")
                            : "")
                        + "\n  the worst was " + result.Ratio.ToString("N1") + " m outside it"
                        + "\n  the link's own content spans " + result.Elapsed.ToString("N1") + " m";
                    if (result.Keywords.Count > 0)
                        report += "\n  " + string.Join("\n  ", result.Keywords
                            .OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key + " — " + kv.Value.ToString("N0")));
                    report += result.Flags > 0
                        ? "\n  They matched no original, so they were geometry Revit stretched while "
                          + "resolving a connector failure — not copies of anything. Every one is named "
                          + "in the report. Untick \"Remove copies that land in the wrong place\" to keep them."
                        : "\n  \"Show misplaced\" selects them in the model.";
                }
                else
                    report += "\n\nEvery copy landed within the area its original occupied. The link's own "
                        + "content spans " + result.Elapsed.ToString("N1") + " m — if things still look "
                        + "wrong, the stray geometry is in the LINK and the copy reproduced it faithfully.";

                // Always shown for a valid run, even when the count is zero.
                report += "\n\nCopies left with an open connector: " + result.Height.ToString("N0");
            }

            // The workset summary needs a run that is both complete and valid.
            if (result.IsComplete && result.IsValid)
                report += "\n\nWorksets kept: " + result.WorksetsKept.ToString("N0")
                    + "\nWorksets created here: " + result.WorksetsCreated.ToString("N0")
                    + (result.LeftOnActiveWorkset > 0
                        ? "\nLeft on the active workset: " + result.LeftOnActiveWorkset.ToString("N0")
                        : "");

            // At most ten notes go into the dialog.
            if (result.Labels.Count > 0)
                report += "\n\nNotes:\n" + string.Join("\n\n", result.Labels.Take(10));

            // The misplaced list is replaced on every run, so Show misplaced never selects ids
            // from an earlier run.
            _misplaced = result.PendingIds.ToList();
            MisplacedButton.IsEnabled = _misplaced.Count > 0;

            // The fetch runs before the sheets and the report file are written, so second-pass
            // figures (Epoch, Mark, Tag, ArrivedAfterAll) and the extra copied ids appear in both.
            FetchMissing(result, link, ids, atLink, matchWorksets, allowDisconnect,
                rehostToLevel, carryParameters, removeMisplaced, restoreGeometry,
                ref report);

            // The connections sheet is written only when the sheet option is on and the run
            // produced records. The timestamp is the run's start in local time.
            if (CoordinateSheetCheck.IsChecked == true && result.Project != null
                && result.Project.Records.Count > 0)
            {
                string wrote2;
                result.ProjectName = LedgerExcelExporter.ExportLedgerToExcel(result.Project,
                    ReportWriter.ReportFolder(), started.ToLocalTime().ToString("yyyy-MM-dd_HHmmss"),
                    out wrote2);
                // A failed sheet is noted in result.Labels. The dialog's notes were already taken
                // from Labels above, so this note reaches WriteReport through result rather than
                // the dialog.
                if (string.IsNullOrEmpty(result.ProjectName) && !string.IsNullOrEmpty(wrote2))
                    result.Labels.Add("The connections sheet could not be written: " + wrote2);
            }

            // The report file gets the whole result, including the second-pass figures set by
            // FetchMissing, plus a one-line description of the options.
            _lastLog = ReportWriter.WriteReport(result, link.DocumentTitle, _doc.Title, started,
                watch.Elapsed, DescribeOptions(atLink, matchWorksets, allowDisconnect,
                    rehostToLevel, carryParameters, removeMisplaced, restoreGeometry));
            // The log button is enabled only when a path came back; otherwise OpenLog falls back
            // to the folder.
            LogButton.IsEnabled = !string.IsNullOrEmpty(_lastLog);
            if (!string.IsNullOrEmpty(_lastLog))
                report += "\n\nFull report written to:\n" + _lastLog;

            // The coordinate sheet uses the audit records and the same timestamp as the
            // connections sheet. Its path is stored on result after WriteReport has already run,
            // so here it reaches only the dialog text.
            if (CoordinateSheetCheck.IsChecked == true && result.Options != null && result.Options.Records.Count > 0)
            {
                string wrote;
                string csv = TradeExcelExporter.ExportToExcel(result.Options.Records,
                    ReportWriter.ReportFolder(),
                    started.ToLocalTime().ToString("yyyy-MM-dd_HHmmss"), out wrote);
                result.OutputPath = csv;
                report += string.IsNullOrEmpty(csv)
                    ? "\n\nThe coordinate sheet could not be written: " + wrote
                    : "\n\nCoordinate sheet:\n" + csv;
            }

            if (!string.IsNullOrEmpty(result.ProjectName))
                report += "\n\nConnections sheet (what met what, with sizes and systems):\n" + result.ProjectName;

            // Only the detailed part is trimmed to 60 lines. The bottom line is appended after
            // trimming, so it is always shown in full.
            report = Trim(report, 60) + BottomLine(result);
            // The information icon is used only for a valid run that copied at least one element;
            // anything else shows a warning.
            MessageBox.Show(report, "Copy from Link", MessageBoxButton.OK,
                result.IsValid && result.RetryCount > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        // -----------------------------------------------------------------

        private string WorksetNote(LinkedModelInfo link, List<ElementId> ids, bool matchWorksets)
        {
            // With matching off, a line is added only when matching would have applied, so
            // non-workshared copies get no workset note at all.
            if (!matchWorksets)
            {
                // Only worth saying when it was actually switched off by choice.
                var mode = LinkedElementCopier.CheckWorkshared(_doc, link.LinkDocument);
                return mode.Item1 ? "\n\nWorksets: NOT matched — every copy lands on your active workset." : "";
            }

            ScanOptions plan;
            // A failing plan drops the workset note silently rather than blocking the copy.
            try { plan = _service.BuildWorksetPlan(_doc, link.LinkDocument, ids); }
            catch { return ""; }
            if (!plan.IsEnabled) return "";
            // Nothing in scope sits on a user workset, so every copy goes to the active workset.
            if (plan.OnUserWorkset == 0)
                return "\n\nWorksets: nothing ticked is on a user workset in the link, so the copies land "
                    + "on your active workset.";

            // For example, 30 elements on user worksets with 2 worksets existing and 3 to create
            // gives 'Worksets: 30 element(s) keep theirs (2 already here, 3 to create).', followed
            // by up to fifteen names to create.
            var parts = new List<string>();
            if (plan.ExistingWorksets > 0) parts.Add(plan.ExistingWorksets + " already here");
            if (plan.WorksetsToCreate.Count > 0) parts.Add(plan.WorksetsToCreate.Count + " to create");

            var lines = "\n\nWorksets: " + plan.OnUserWorkset.ToString("N0") + " element(s) keep theirs "
                + "(" + string.Join(", ", parts) + ").";

            if (plan.WorksetsToCreate.Count > 0)
                lines += "\nOnly these worksets will be CREATED in " + _doc.Title
                    + " — the ones the categories you ticked sit on, and nothing else from the link:"
                    + "\n  " + string.Join("\n  ", plan.WorksetsToCreate.Take(15))
                    + (plan.WorksetsToCreate.Count > 15 ? "\n  … and " + (plan.WorksetsToCreate.Count - 15) + " more" : "");

            if (plan.NotOnUserWorkset > 0)
                lines += "\n" + plan.NotOnUserWorkset.ToString("N0") + " element(s) aren't on a user workset in "
                    + "the link and land on your active workset.";

            return lines;
        }

        /// <summary>
        /// Empty unless the scope touches network categories. With keep-network off, it warns that
        /// connections outside the copy are lost; after a walk that added elements, it lists what
        /// came along.
        /// </summary>
        private string NetworkNote()
        {
            if (!_mepInvolved) return "";
            if (!KeepNetwork)
                return "\n\nConnected elements are NOT being brought along, so anything joined to what you "
                    + "ticked stays behind and the copies arrive with open ends. Revit only keeps a "
                    + "connection when both ends are in the same copy.";

            // An expansion that added nothing needs no note.
            if (_expansion == null || _expansion.Added == 0) return "";

            // The top six added categories by count, for example 'Pipe Fittings 120, Pipes 80'.
            string extras = string.Join(", ",
                _expansion.AddedByCategory.OrderByDescending(kv => kv.Value).Take(6)
                    .Select(kv => kv.Key + " " + kv.Value.ToString("N0")));

            string note = "\n\n+" + _expansion.Added.ToString("N0")
                + " connected element(s) come too, so the runs stay whole — " + extras + ".";
            if (_expansion.UntickedCategories.Count > 0)
                note += "\nThey are copied even though these categories are not ticked, because that is "
                    + "what keeps the runs joined: "
                    + string.Join(", ", _expansion.UntickedCategories.Take(8)) + ".";
            // HitCap means the walk stopped at the cap, so the scope may still cut through a
            // network.
            if (_expansion.HitCap)
                note += "\nThe walk stopped at its " + 60000.ToString("N0")
                    + "-element cap, so the network "
                    + "is still cut somewhere. Copy in smaller pieces if that matters.";
            return note;
        }

        // Families that exist in both models under the same name; the copy is bound to
        // this model's type, so this is where the run is told about them.
        private string CollisionNote()
        {
            // Empty when no collision check ran for this scope. Otherwise the note has sections
            // for disagreeing connectors (up to eight named), unchecked connectors, and differing
            // type values (up to six named). The last section's wording depends on the
            // carry-parameters box, and the note ends with uncompared type values.
            if (_collisions == null) return "";
            var mismatched = _collisions.Where(c => c.Disagrees).ToList();
            var unknown = _collisions.Where(c => c.Severity == CollisionSeverity.Unknown).ToList();

            string note = "";
            if (mismatched.Count > 0)
                note += "\n\n" + mismatched.Count.ToString("N0") + " famil(ies) exist in BOTH models under the same name and "
                    + "their connectors DISAGREE. Revit has no option to bring the link's version "
                    + "across under a new name, so every copy is rebuilt from THIS model's type:\n"
                    + string.Join("\n", mismatched.Take(8).Select(c => c.DisplayText))
                    + (mismatched.Count > 8 ? "\n    … and " + (mismatched.Count - 8) + " more" : "")
                    + "\n\nThat mismatch is what raises "
                    + "\"The family no longer matches the properties for the System.\"";

            if (unknown.Count > 0)
                note += "\n\n" + unknown.Count.ToString("N0") + " famil(ies) share a name with this model's but have nothing "
                    + "placed here, so their connectors could not be checked. That is not the same as safe.";

            // TYPE parameters do not pass through the copy — the copy is bound to this
            // model's own type.
            var typed = _collisions.Where(c => c.DifferingTypeValues.Count > 0).ToList();
            if (typed.Count > 0)
            {
                // Total of differing values across the affected families. For example, two
                // families with 3 and 4 differing values give 7.
                int values = typed.Sum(c => c.DifferingTypeValues.Count);
                note += "\n\n" + typed.Count.ToString("N0") + " famil(ies) will use THIS model's type values instead of the "
                    + "link's — " + values.ToString("N0") + " value(s) differ. TYPE parameters cannot be carried across: the "
                    + "copy is bound to your type, and overwriting it would change every element already "
                    + "using it. What your standard overrides:\n"
                    + string.Join("\n", typed.Take(6).Select(c => c.DisplayText))
                    + (typed.Count > 6 ? "\n    … and " + (typed.Count - 6) + " more" : "")
                    + (CarryParametersCheck.IsChecked == true
                        ? "\n\nInstance values (Mark, Comments, shared and project parameters) are carried "
                          + "separately and are not affected by this."
                        : "\n\nInstance values are NOT being carried in this run either — "
                          + "\"Carry instance parameter values\" is unticked, so non-shared project parameter "
                          + "values will not arrive.");
            }

            int untyped = _collisions.Count(c => c.TypeValuesUnchecked);
            if (untyped > 0)
                note += "\n\n" + untyped.ToString("N0") + " famil(ies) could not have their type values compared at all — "
                    + "treat that as unknown, not as agreement.";

            return note;
        }

        /// <summary>
        /// Explains what happens to failing families during the run, and only network scopes get
        /// text. With disconnect off, it says refusal applies per batch, worded differently when
        /// ids are being isolated. With disconnect on, it says joints are re-made afterwards.
        /// </summary>
        private string StanceNote(bool allowDisconnect, bool isolating)
        {
            if (_mepInvolved)
            {
                if (!allowDisconnect)
                {
                    return isolating
                        ? "\n\nWith \"Disconnect if forced\" off, any OTHER family that turns out to disagree "
                          + "still refuses the batch it is in — that batch only, not the whole run — and creates nothing from it. "
                          + "The families you just chose to isolate are not affected: they are not going through this check at all."
                        : "\n\nIf a copy cannot keep its system connection, the BATCH it is in is refused and "
                          + "creates nothing — not the whole run. Tick \"Disconnect if forced, then re-join\" to "
                          + "bring such families in and repair the joints instead, or isolate them by name above.";
                }
                return "\n\nIf a family cannot satisfy the system it arrives with, Revit detaches it — the "
                    + "geometry still lands correctly — and every joint is then re-made afterwards from the "
                    + "pairs recorded in the link. The report says how many actually held, measured rather "
                    + "than assumed.";
            }
            return "";
        }

        /// <summary>
        /// One line for the report file. Keep-network and the hop count are read from the controls
        /// at this moment, while the other options are passed in.
        /// </summary>
        private string DescribeOptions(bool atLinkPosition, bool matchWorksets, bool allowDisconnect,
            bool rehostToLevel, bool carryParameters, bool removeMisplaced, bool restoreGeometry)
        {
            var parts = new List<string>
            {
                atLinkPosition ? "at the link's position" : "origin to origin",
                matchWorksets ? "keep worksets" : "no workset matching",
                KeepNetwork ? "bring connected (reach " + NetworkHops() + ")" : "no network expansion",
                allowDisconnect ? "disconnect then re-join" : "roll back rather than disconnect",
                rehostToLevel ? "re-host unlevelled" : "no re-hosting",
                carryParameters ? "carry parameters" : "no parameter carry",
                removeMisplaced ? "remove misplaced" : "keep misplaced",
                restoreGeometry ? "restore exact coordinates" : "leave coordinates as copied",
            };
            return string.Join(" · ", parts);
        }

        // -----------------------------------------------------------------
        // Leftovers from a bad run
        // -----------------------------------------------------------------

        private void ShowOffenders()
        {
            // Loads the saved list of families that failed last run. The skip option is enabled
            // only when the list is non-empty, and the text names up to three.
            var names = LinkedElementCopier.LoadFailureNames();
            SkipOffendersCheck.IsEnabled = names.Count > 0;
            OffendersText.Text = names.Count == 0
                ? "— nothing recorded yet; run a copy and the families that fail will be listed here"
                : "— " + names.Count.ToString("N0") + " famil(ies) failed last run: "
                    + string.Join(", ", names.Take(3))
                    + (names.Count > 3 ? " (+" + (names.Count - 3) + " more)" : "");
        }

        /// <summary>
        /// Only informs: the list is shown when the box is ticked, and the exclusion itself happens
        /// in Copy_Click.
        /// </summary>
        private void SkipOffenders_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            if (SkipOffendersCheck.IsChecked != true) return;
            var names = LinkedElementCopier.LoadFailureNames();
            if (names.Count == 0) return;
            MessageBox.Show(
                "These families will be left out of the copy entirely:\n\n  " + string.Join("\n  ", names)
                + "\n\nThey are the ones Revit refused last run. The elements it deletes to resolve those "
                + "refusals are what make it re-trim their neighbours, which is where the shifted and "
                + "missing elements come from.\n\nCopy them separately afterwards, or fix their connectors "
                + "in the link so they stop failing.", "Skip failing families", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // Traces the elements selected in this model back to their originals in the link
        // and fills the id box with them.
        private void FromSelection_Click(object sender, RoutedEventArgs e)
        {
            // Maps elements selected in the host back to link element ids, writes them into the id
            // box and reports each match distance.
            if (!_isInitialized) return;
            LinkedModelInfo link = SelectedLink;
            if (link == null || !link.IsLoaded) return;

            ICollection<ElementId> picked;
            // A failed read of the selection is treated like an empty selection.
            try { picked = _uidoc.Selection.GetElementIds(); }
            catch { picked = null; }

            if (picked == null || picked.Count == 0)
            {
                MessageBox.Show(
                    "Nothing is selected in this model.\n\nClose this window, click the elements you want to "
                    + "trace \u2014 the broken pipe and its fitting \u2014 then open Copy from Link again and press this "
                    + "button.\n\nThe selection has to be made first because this window is modal: Revit will "
                    + "not accept a pick while it is open.",
                    "From my selection", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            List<KeyValuePair<ElementId, double>> found;
            int unmatched;
            double worst;
            try
            {
                // The link transform and a tolerance of 5.0 are passed. Each pair in found holds a
                // link id and its match distance, and unmatched counts picked elements with no
                // match.
                found = LinkedElementCopier.MatchToLinkElements(_doc, picked, link.LinkDocument,
                    link.Transform, 5.0, out unmatched);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Those elements could not be traced back to the link:\n\n" + ex.Message,
                    "From my selection", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally { Mouse.OverrideCursor = null; }

            if (found.Count == 0)
            {
                // Say what each selected element is, because the usual cause is being pointed at
                // something that did not come from the link.
                Mouse.OverrideCursor = Cursors.Wait;
                string answered;
                try
                {
                    // Only the first five picked elements are described. The description depends
                    // on the position choice, since that decides where a copy would have landed.
                    answered = string.Join("\n\n", picked.Take(5).Select(id =>
                        LinkedElementCopier.DescribeElement(_doc, id, link, AtLinkPositionRadio.IsChecked == true)));
                }
                finally { Mouse.OverrideCursor = null; }
                MessageBox.Show(
                    "None of the " + picked.Count.ToString("N0") + " selected element(s) came from "
                    + "'" + link.DocumentTitle + "'.\n\n" + answered
                    + (picked.Count > 5 ? "\n\n… and " + (picked.Count - 5) + " more." : ""),
                    "From my selection", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The ids replace whatever was in the box, so the next Copy fetches exactly these.
            OnlyIdsBox.Text = string.Join(", ", found.Select(o => ElementSelection.ToIdText(o.Key)));
            // found is non-empty here, so Max always has a value to return.
            worst = found.Max(o => o.Value);

            FooterText.Text = "Traced " + found.Count.ToString("N0") + " of "
                + picked.Count.ToString("N0") + " back to the link"
                + " (worst match " + worst.ToString("N0") + " mm away)"
                + (unmatched > 0 ? " · " + unmatched.ToString("N0") + " could not be matched" : "")
                + ". Press Copy to fetch just those.";

            MessageBox.Show(
                "Traced " + found.Count.ToString("N0") + " element(s) back to the link:\n\n  "
                + string.Join("\n  ", found.Take(20).Select(o =>
                    "link id " + ElementSelection.ToIdText(o.Key) + " — matched " + o.Value.ToString("N0") + " mm away"))
                + (found.Count > 20 ? "\n  … and " + (found.Count - 20) + " more" : "")
                + (unmatched > 0
                    ? "\n\n" + unmatched.ToString("N0") + " could not be matched to anything in the link."
                    : "")
                + "\n\nThe ids are now in the box. Press Copy to fetch ONLY these — a small copy does "
                + "not cascade, so it is the clean way to test one bad element or replace it.",
                "From my selection", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Keeps the first lines and the last eight. For example, 100 lines with maxLines 60 keeps
        /// 51 head lines, one line saying 41 more and 8 tail lines, 60 in all. Text of 60 lines or
        /// fewer comes back unchanged.
        /// </summary>
        private static string Trim(string text, int maxLines)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var lines = text.Replace("\r\n", "\n").Split('\n');
            if (lines.Length <= maxLines) return text;

            int keepTail = 8;
            // At least one head line is kept even for a very small maxLines.
            int keepHead = Math.Max(1, maxLines - keepTail - 1);
            var shown = new List<string>(maxLines + 1);
            for (int i = 0; i < keepHead; i++) shown.Add(lines[i]);
            shown.Add("    … " + (lines.Length - keepHead - keepTail).ToString("N0")
                + " more line(s) — all of it is in the report below.");
            for (int i = lines.Length - keepTail; i < lines.Length; i++) shown.Add(lines[i]);
            return string.Join("\n", shown);
        }

        /// <summary>
        /// Clears the remembered failing ids after confirmation; the next copy then stops offering
        /// to isolate them.
        /// </summary>
        private void ForgetFailures_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            int count = LinkedElementCopier.LoadMissingIds().Count;
            if (count == 0)
            {
                MessageBox.Show("Nothing is remembered — no element is being isolated.", "Copy from Link",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show(
                    "Forget all " + count.ToString("N0") + " remembered element(s)?\n\n"
                    + "The next Copy will stop isolating them, so they go back to being copied connected "
                    + "— and back to detaching their neighbours if they still fail.\n\n"
                    + "Re-learning costs a full run.",
                    "Copy from Link", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            LinkedElementCopier.ClearSavedIds();
            LearnedText.Text = "Remembered elements cleared — nothing will be isolated.";
        }

        /// <summary>
        /// Reads the last run report, traces the elements Revit errored over back to the link and
        /// adds them to the remembered list. learned is the number new this time, and total is the
        /// size of the whole list.
        /// </summary>
        private void LearnFailures_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            var link = SelectedLink;
            if (link == null || !link.IsLoaded)
            {
                MessageBox.Show("Pick a loaded link first — the elements in the report have to be traced "
                    + "back to their originals in it.", "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            int learned, total;
            string report;
            try { learned = LinkedElementCopier.AddMissingFromReport(_doc, link, AtLinkPositionRadio.IsChecked == true, out report, out total); }
            finally { Mouse.OverrideCursor = null; }

            // Nothing new. The message tells apart three cases: no report, a report whose elements
            // are all already remembered, and a report that names nothing traceable.
            if (learned == 0)
            {
                LearnedText.Text = total > 0
                    ? total.ToString("N0") + " offending element(s) remembered. The next Copy will offer to isolate them."
                    : "";
                MessageBox.Show(
                    string.IsNullOrEmpty(report)
                        ? "There is no run report to learn from yet. Run a copy first, then press this."
                        : total > 0
                            ? "Nothing new in '" + report + "' — every element it names is already remembered."
                              + "\n\n" + total.ToString("N0") + " element(s) are on the list and the next Copy will offer to isolate them."
                            : "'" + report + "' records no elements Revit errored over, or none of them are still "
                              + "in this model to trace back.\n\nIf the run was undone, the elements are gone and "
                              + "there is nothing to find.",
                    "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            LearnedText.Text = learned.ToString("N0") + " new offending element(s) from " + report
                + " — " + total.ToString("N0") + " remembered in total. The next Copy will offer to isolate them.";

            MessageBox.Show(
                learned.ToString("N0") + " element(s) that Revit errored over in '" + report + "' were traced back "
                + "to the link and remembered."
                + "\n\nThese are the ones it detached or deleted — and then re-trimmed their neighbours around, "
                + "which is what pulls a pipe out of place when the fitting holding it fails."
                + "\n\nPress \"⧉ Copy into this model\" now. You will be offered the choice to land exactly "
                + "these on their own, in their exact place, so they cannot take anything else with them.",
                "Learned from the last report", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // Fills the ids box with exactly what the last run said was missing, so it can be
        // fetched on its own rather than by re-running everything else.
        private void LoadMissing_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            // Ids the last audited run recorded as missing. They replace the id box contents, so
            // Copy fetches only them.
            var miss = LinkedElementCopier.LoadSelectionIds();
            if (miss.Count == 0)
            {
                MessageBox.Show("The last run left nothing missing — or no run has been audited yet.",
                    "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            OnlyIdsBox.Text = string.Join(", ", miss.Select(id => ElementSelection.ToIdText(id)));
            FooterText.Text = miss.Count.ToString("N0")
                + " element(s) from the last run had no copy. Press Copy to fetch just those.";
        }

        /// <summary>
        /// Emptying the box returns the scope to the ticked categories, and the footer is redrawn
        /// so the Copy button follows.
        /// </summary>
        private void ClearIds_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            OnlyIdsBox.Text = "";
            UpdateFooter();
        }

        // -----------------------------------------------------------------
        // Second pass for anything that did not arrive
        // -----------------------------------------------------------------

        // Fetches, by id, the elements the audit found absent after the first pass; what a
        // second copy still cannot bring is built from the original's geometry.
        private void FetchMissing(ReportState result, LinkedModelInfo link,
            List<ElementId> ids, bool atLinkPosition, bool matchWorksets, bool allowDisconnect,
            bool rehostToLevel, bool carryParameters, bool removeMisplaced, bool restoreGeometry,
            ref string report)
        {
            // A second pass runs only when it is enabled, when no pass is already in progress, and
            // when the first pass was valid with an audit that found missing ids.
            if (_retrying || RetryMissingCheck.IsChecked != true) return;
            if (!result.IsValid || result.Options == null || result.Options.AddedElementIds.Count == 0) return;

            // Null and duplicate ids are dropped.
            var retry = result.Options.AddedElementIds.Where(id => id != null).Distinct().ToList();
            // If as many ids are missing as were requested, nothing is retried, because a second
            // pass would just rerun the same scope.
            if (retry.Count == 0 || retry.Count >= ids.Count) return;

            // Where the copies are expected: the link transform for at-link placement (identity if
            // the link has none), and identity for origin-to-origin.
            Transform expected = atLinkPosition ? (link.Transform ?? Transform.Identity) : Transform.Identity;

            // An element that has in fact arrived is never fetched again — doing so puts a
            // second copy on top of the first.
            int deferred;
            // Ids whose copy is found near the expected place are removed from retry and counted
            // in deferred.
            retry = LinkedElementCopier.FilterAlreadyPresent(_doc, link.LinkDocument, retry,
                result.ElementIds, expected, out deferred);
            if (deferred > 0)
            {
                // BottomLine reports ArrivedAfterAll as "had arrived after all".
                result.ArrivedAfterAll = deferred;
                report += "\n\n" + deferred.ToString("N0") + " element(s) counted as MISSING had in fact "
                    + "arrived — they landed too far from the original for the audit to match them. "
                    + "They were NOT fetched again; doing so is what put a second pipe on top of the first.";
            }

            // Everything counted as missing had arrived, so no second copy is made.
            if (retry.Count == 0) return;

            _retrying = true;
            try
            {
                FooterText.Text = "Fetching the " + retry.Count.ToString("N0") + " element(s) that did not arrive…";
                Mouse.OverrideCursor = Cursors.Wait;
                ReportState second;
                try
                {
                    // The second copy uses the same options, but with no isolation set, chunk size
                    // 0 and no coordinate sheet.
                    second = _service.RunCopy(_doc, link, retry, atLinkPosition, matchWorksets,
                        allowDisconnect, rehostToLevel, carryParameters, removeMisplaced, restoreGeometry,
                        SelectedBatchSize(), null, 0, false,
                        RestoreSizeCheck.IsChecked == true,
                        RetypeCheck.IsChecked == true);
                }
                finally { Mouse.OverrideCursor = null; }
                // A null result ends the pass with none of the counts below recorded.
                if (second == null) return;

                // Epoch records how many ids went into the second pass. Once Epoch is set,
                // BottomLine reads Mark instead of the audit's count.
                result.Epoch = retry.Count;

                // A refused second pass leaves every retried id still missing.
                if (!second.IsValid)
                {
                    report += "\n\nSECOND PASS — the " + retry.Count.ToString("N0") + " missing element(s) were "
                        + "tried on their own and Revit refused them too.";
                    result.Mark = retry.Count;
                    return;
                }

                // Second-pass copies join the Undo list but are not added to result.ElementIds.
                _lastCopied.AddRange(second.ElementIds);
                UndoButton.IsEnabled = _lastCopied.Count > 0;
                ShowButton.IsEnabled = _lastCopied.Count > 0;

                // For example, 20 retried with 5 still missing gives Anchor 15 and Mark 5.
                int stillMissing = second.Options?.AddedCount ?? 0;
                result.Anchor = retry.Count - stillMissing;
                result.Mark = stillMissing;
                report += "\n\nSECOND PASS — " + retry.Count.ToString("N0") + " element(s) had no copy, so they were fetched on "
                    + "their own: " + result.Anchor.ToString("N0") + " arrived, " + stillMissing.ToString("N0") + " still did not.";

                // Building from geometry is tried only for ids that are still missing and named by
                // the second audit.
                if (stillMissing > 0 && second.Options != null && second.Options.AddedElementIds.Count > 0)
                {
                    var rebuild = second.Options.AddedElementIds.Where(id => id != null).Distinct().ToList();
                    // Copies from both passes count as present when checking whether an id had in
                    // fact arrived.
                    var present = new List<ElementId>(result.ElementIds);
                    present.AddRange(second.ElementIds);
                    int arrived;
                    rebuild = LinkedElementCopier.FilterAlreadyPresent(_doc, link.LinkDocument, rebuild,
                        present, expected, out arrived);
                    if (arrived > 0)
                    {
                        result.ArrivedAfterAll = result.ArrivedAfterAll + arrived;
                        report += "\n  " + arrived.ToString("N0") + " more had arrived on the second pass and were not "
                            + "rebuilt on top of themselves.";
                    }
                    if (rebuild.Count == 0) return;

                    FooterText.Text = "Building the last " + rebuild.Count.ToString("N0") + " element(s) from their geometry…";
                    Mouse.OverrideCursor = Cursors.Wait;
                    try
                    {
                        // PlaceFromLink writes its counts into the first pass's result and appends
                        // the ids it built to result.ElementIds.
                        _service.PlaceFromLink(_doc, link, rebuild, atLinkPosition, matchWorksets,
                            carryParameters, result);
                    }
                    finally { Mouse.OverrideCursor = null; }

                    if (result.Tag > 0)
                    {
                        // The built ids are the last Tag entries of result.ElementIds. For
                        // example, 1,000 ids with Tag 3 skips 997 and adds the last three to the
                        // Undo list.
                        _lastCopied.AddRange(result.ElementIds.Skip(Math.Max(0, result.ElementIds.Count - result.Tag)));
                        UndoButton.IsEnabled = _lastCopied.Count > 0;
                        ShowButton.IsEnabled = _lastCopied.Count > 0;
                        // Mark drops by the number built, never below zero: 5 still missing with 3
                        // built leaves 2.
                        result.Mark = Math.Max(0, stillMissing - result.Tag);
                        report += "\n\nBUILT FROM GEOMETRY — Revit would not copy " + rebuild.Count.ToString("N0")
                            + " of them, so they were built directly from their original's coordinates "
                            + "instead: " + result.Tag.ToString("N0")
                            + " built (" + result.Code.ToString("N0") + " run(s), "
                            + result.Mode.ToString("N0") + " fitting(s)), "
                            + result.Marker.ToString("N0") + " joined ";
                        report += "back onto their neighbours.";
                        report += "\n  These are BUILT, not copied — made from this model's type, on the "
                            + "original's exact coordinates and bore. Their instance values were written "
                            + "across; anything driven by the link's own type was not.";
                    }
                    if (result.Bits > 0)
                        report += "\n  " + result.Bits.ToString("N0")
                            + " could not be built either — these are the real floor. Press "
                            + "\"Why are these still missing?\" for the reason on each one.";
                }

                // This advice appears only when something is still missing and nothing was built
                // from geometry.
                if (result.Mark > 0 && result.Tag == 0)
                    report += "\n  Those are normally broken in the SOURCE model — an inverted pipe, or one "
                        + "too short to exist. Revit offers only to delete them, and no setting here can "
                        + "change that; they have to be repaired in the link.";
            }
            catch (Exception ex)
            {
                // Any failure in the second pass is reported inside the first pass's text rather
                // than cutting the dialog short.
                report += "\n\nThe missing elements could not be fetched: " + ex.Message;
            }
            finally
            {
                // Cleared in finally, so a failed pass does not block later ones.
                _retrying = false;
            }
        }

        // -----------------------------------------------------------------
        // The ledger — what this tool created, per document
        // -----------------------------------------------------------------

        private void Ledger_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            // Reads the runs recorded in the document, selects those of their elements that still
            // exist and, after confirmation, deletes them.
            var runs = LinkStorage.LoadLinkRecords(_doc);
            if (runs.Count == 0)
            {
                MessageBox.Show(
                    "This document holds no record of a copy."
                    + "\n\nRuns made before this version were not recorded — that is exactly why their leftovers "
                    + "became impossible to identify. From now on every run writes down what it created, and it "
                    + "survives closing the file.",
                    "What PELBEZA has copied here", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int pending, total;
            // present holds the recorded elements still in the document. pending is shown as the
            // number of runs and total as the number of recorded elements.
            var present = LinkStorage.CollectLinkedElements(_doc, out pending, out total);
            // Up to twelve runs are listed, one per line.
            var listing = string.Join("\n    ", runs.Take(12).Select(r => r.ToString()));

            if (present.Count == 0)
            {
                MessageBox.Show(
                    pending.ToString("N0") + " run(s) recorded, " + total.ToString("N0") + " element(s) between "
                    + "them — none of them are still in this document.\n\n    " + listing,
                    "What PELBEZA has copied here", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Selected before the delete question, so the user can see what would go.
            ElementSelection.SelectElements(_uidoc, present);
            FooterText.Text = present.Count.ToString("N0") + " element(s) from "
                + pending.ToString("N0") + " recorded run(s) are selected.";

            if (MessageBox.Show(
                    present.Count.ToString("N0") + " element(s) created by Copy from Link are still in this "
                    + "document, from " + pending.ToString("N0") + " recorded run(s). They are selected now.\n\n    "
                    + listing + "\n\n"
                    + "Nothing you modelled yourself is in this list — the ledger only ever recorded what this "
                    + "tool created, so your ground floor cannot appear here.\n\nDelete all of them?",
                    "What PELBEZA has copied here", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            string failed;
            // DeleteElements returns a count and, on failure, a non-empty message that replaces
            // the success text.
            int deleted = ClearanceResolver.DeleteElements(_doc, present, out failed);
            FooterText.Text = string.IsNullOrEmpty(failed)
                ? deleted.ToString("N0") + " copied element(s) deleted. Revit's own Undo reverses it."
                : "They could not be deleted: " + failed;
            MessageBox.Show(FooterText.Text, "What PELBEZA has copied here", MessageBoxButton.OK,
                string.IsNullOrEmpty(failed) ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        // -----------------------------------------------------------------
        // Why a missing element will not arrive
        // -----------------------------------------------------------------

        private void DiagnoseMissing_Click(object sender, RoutedEventArgs e)
        {
            // Probes each id recorded as missing on its own, writes a sheet and groups the results
            // by how each status text begins.
            if (!_isInitialized) return;
            var link = SelectedLink;
            if (link == null || !link.IsLoaded)
            {
                MessageBox.Show("Pick a loaded link first — the missing elements have to be read from it.",
                    "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var missing = LinkedElementCopier.LoadSelectionIds();
            if (missing.Count == 0)
            {
                MessageBox.Show("Nothing is recorded as missing.\n\nRun a copy first — the last run's "
                    + "remaining missing elements are what this reads.",
                    "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            List<ElementReport.ElementInfo> found;
            string report, wrote;
            int toShort, refused, gone, neighbour;
            StringBuilder detail;
            try
            {
                // Uses the same expected-transform rule as FetchMissing, taken from the current
                // position choice.
                Transform expected = AtLinkPositionRadio.IsChecked == true ? (link.Transform ?? Transform.Identity) : Transform.Identity;
                found = ElementReport.BuildElementInfos(_doc, link.LinkDocument, missing, expected);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The missing elements could not be diagnosed: " + ex.Message,
                    "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            finally { Mouse.OverrideCursor = null; }

            // The sheet holds every row, while the dialog lists only twelve. wrote carries the
            // reason when no path comes back.
            report = ExcelExporter.SaveReport(found,
                ReportWriter.ReportFolder(), DateTime.Now.ToString("yyyy-MM-dd_HHmmss"), out wrote);

            // Classification is by status prefix, case-insensitive, and anything matching none of
            // the three prefixes counts as blocked by a neighbour. For example, 10 found with 3
            // too short, 2 refused and 1 gone leaves 4 counted as neighbour.
            toShort = found.Count(f => f.Status.StartsWith("too short", StringComparison.OrdinalIgnoreCase) || f.Status.StartsWith("zero-length", StringComparison.OrdinalIgnoreCase));
            refused = found.Count(f => f.Status.StartsWith("Revit refuses", StringComparison.OrdinalIgnoreCase));
            gone = found.Count(f => f.Status.StartsWith("no longer exists", StringComparison.OrdinalIgnoreCase));
            neighbour = found.Count - toShort - refused - gone;

            detail = new StringBuilder();
            detail.AppendLine(found.Count.ToString("N0") + " element(s) that did not arrive, each probed on its own:");
            detail.AppendLine();
            if (toShort > 0) detail.AppendLine("  BROKEN IN THE LINK (too short / zero-length) : " + toShort.ToString("N0"));
            if (refused > 0) detail.AppendLine("  REVIT REFUSES IT, even alone                 : " + refused.ToString("N0"));
            if (gone > 0) detail.AppendLine("  No longer exists in the link                 : " + gone.ToString("N0"));
            if (neighbour > 0) detail.AppendLine("  Copies fine alone - a NEIGHBOUR is the cause : " + neighbour.ToString("N0"));
            detail.AppendLine();
            foreach (var f in found.Take(12))
                detail.AppendLine("    " + f.Category + " · link id " + f.Id + " — " + f.Status);
            if (found.Count > 12)
                detail.AppendLine("    … " + (found.Count - 12).ToString("N0") + " more — all of them are in the sheet.");
            if (toShort > 0)
            {
                detail.AppendLine();
                detail.AppendLine("The broken ones have to be lengthened or removed IN THE LINK. No setting here "
                    + "can copy a pipe Revit will not build, and they will fail every run until the source is repaired.");
            }
            if (neighbour > 0)
            {
                detail.AppendLine();
                detail.AppendLine("The ones that copy fine alone are NOT the problem — do not repair them. They "
                    + "fail only inside the full network, so a neighbour is the cause. Press \"Learn from the last "
                    + "report\" and copy again.");
            }
            detail.AppendLine();
            detail.AppendLine(string.IsNullOrEmpty(report) ? "The sheet could not be written: " + wrote : "Full list:\n" + report);

            FooterText.Text = found.Count.ToString("N0") + " missing element(s) diagnosed — " + toShort.ToString("N0")
                + " broken in the link, " + neighbour.ToString("N0") + " blocked by a neighbour.";
            MessageBox.Show(detail.ToString(), "Why are these still missing?", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // -----------------------------------------------------------------
        // Which fittings each pipe type routes with, here and in the link
        // -----------------------------------------------------------------

        // Reads both models and says, per shared curve type, whether it routes through the
        // same fittings as the link. Read-only.
        private void Routing_Click(object sender, RoutedEventArgs e)
        {
            // Compares routing tables for the curve types the scope uses and lists them, differing
            // ones first and then by element count. Neither model is changed.
            if (!_isInitialized) return;
            LinkedModelInfo link = SelectedLink;
            if (link == null || !link.IsLoaded)
            {
                MessageBox.Show("Pick a loaded link first — this compares its routing tables against this model's.", "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Null means SelectionIds has already told the user why there is no scope.
            List<ElementId> ids = SelectionIds(link);
            if (ids == null) return;

            Mouse.OverrideCursor = Cursors.Wait;
            RoutingComparison.ComparisonResult res;
            try { res = RoutingComparison.CompareDocuments(_doc, link.LinkDocument, ids); }
            finally { Mouse.OverrideCursor = null; }
            // A non-empty error message means the comparison could not be made.
            if (!string.IsNullOrEmpty(res.ErrorMessage))
            {
                MessageBox.Show("The routing tables could not be read: " + res.ErrorMessage, "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var detail = new StringBuilder();
            detail.AppendLine(res.Summary);
            detail.AppendLine();
            // The counts are shown as labelled here: MatchedCount as differing, UnmatchedCount as
            // agreeing and MismatchedCount as only in the link.
            detail.AppendLine("  shared by name, routing DIFFERS : " + res.MatchedCount.ToString("N0")
                + (res.TotalInstances > 0 ? "   (" + res.TotalInstances.ToString("N0") + " element(s))" : ""));
            detail.AppendLine("  shared by name, routing agrees  : " + res.UnmatchedCount.ToString("N0"));
            detail.AppendLine("  only in the link                : " + res.MismatchedCount.ToString("N0")
                + "   (nothing here to be matched against)");

            foreach (var c in res.Entries.OrderByDescending(x => x.HasWarnings).ThenByDescending(x => x.InstanceCount))
            {
                detail.AppendLine();
                detail.AppendLine(c.TypeName + "   [" + c.CategoryName + "]   " + c.InstanceCount.ToString("N0")
                    + " element(s)   " + (c.IsMatched ? (c.HasWarnings ? "ROUTING DIFFERS" : "routing agrees") : "not in this model"));
                // A matched type with warnings lists every warning; an unmatched type lists up to
                // six of the link's rules.
                if (c.IsMatched && c.HasWarnings)
                {
                    foreach (string l in c.Warnings) detail.AppendLine("    " + l);
                }
                else if (!c.IsMatched)
                {
                    foreach (var r in c.SourceRules.Take(6)) detail.AppendLine("    link " + r.GroupType + ": " + r.PartSummary);
                }
            }
            detail.AppendLine();
            detail.AppendLine("Nothing was changed — this only read both models.");

            FooterText.Text = res.MatchedCount > 0
                ? res.MatchedCount.ToString("N0") + " curve type(s) route differently here than in the link."
                : "Every shared curve type routes to the same fittings.";
            // Trimmed to 60 lines because the list can be long. The icon is a warning only when at
            // least one type differs.
            MessageBox.Show(Trim(detail.ToString(), 60), "What each pipe type routes with",
                MessageBoxButton.OK, res.MatchedCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        // -----------------------------------------------------------------
        // Does the link measure from the coordinates the project AGREED on?
        // -----------------------------------------------------------------

        // Both models are read the same way — where Revit places a few known points in
        // shared coordinates. Read-only.
        private void Placement_Click(object sender, RoutedEventArgs e)
        {
            // Compares where both models place known points in shared coordinates. IsAligned is
            // read as 'could be read' and IsDistanceOnly as 'in position', and the footer and icon
            // follow those two flags.
            if (!_isInitialized) return;
            var link = SelectedLink;
            if (link == null || !link.IsLoaded)
            {
                MessageBox.Show("Pick a loaded link first — this compares its shared coordinates against this model's.",
                    "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            LocationTransforms.CoordinateComparison res;
            // A link without its own transform is compared using identity.
            try { res = LocationTransforms.CompareDocumentPlacement(_doc, link.LinkDocument, link.Transform ?? Transform.Identity, null); }
            finally { Mouse.OverrideCursor = null; }

            var detail = new StringBuilder();
            detail.AppendLine(res.BuildDescription);
            if (res.IsAligned)
            {
                detail.AppendLine();
                detail.AppendLine("  out of position : " + res.DistanceMm.ToString("N2") + " mm      "
                    + "(over " + 1d.ToString("N1") + " mm is reported)");
                detail.AppendLine("  out of rotation : " + res.AngleDegrees.ToString("N4") + "°     "
                    + "(over " + 0.001.ToString("N3") + "° is reported)");
                detail.AppendLine();
                detail.AppendLine("Both models were read independently, by asking Revit where four known points");
                detail.AppendLine("land in shared coordinates — the same answer its own Report Shared Coordinates");
                detail.AppendLine("command gives. Nothing was changed.");
                if (!res.IsDistanceOnly)
                {
                    detail.AppendLine();
                    detail.AppendLine("Copying anyway is not wrong in itself — the copies will land exactly on the");
                    detail.AppendLine("link, which is what you can see on screen. What you cannot see is that the");
                    detail.AppendLine("link is not where the project puts it, and no number this tool reports");
                    detail.AppendLine("afterwards will say so, because every one of them is measured against it.");
                }
            }

            FooterText.Text = !res.IsAligned ? "Shared coordinates could not be read — see the message."
                : res.IsDistanceOnly ? "The link sits where the project's shared coordinates put it."
                : "THE LINK IS " + res.DistanceMm.ToString("N0") + " mm / "
                    + res.AngleDegrees.ToString("N3") + "° OUT of its shared-coordinate position.";
            MessageBox.Show(detail.ToString(), "Is the link where the project says?",
                MessageBoxButton.OK,
                res.IsAligned && res.IsDistanceOnly ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        // -----------------------------------------------------------------
        // Pull the families a fitting needs across from the link
        // -----------------------------------------------------------------

        // What is ticked or named — the same scope the copy itself uses.
        private List<ElementId> SelectionIds(LinkedModelInfo link)
        {
            // Resolves the scope for the read-only tools and for the family and joint actions: the
            // id box if filled, otherwise the ticked categories through Resolve. Pasted ids are
            // used as given, and no failed-family exclusion or isolation applies. Returns null,
            // after telling the user, when there is no scope.
            var ticked = TickedCategories();
            string pasted = OnlyIdsBox.Text;
            List<ElementId> ids;
            if (!string.IsNullOrWhiteSpace(pasted))
            {
                int notInLink;
                ids = LinkedElementCopier.SelectIdsFromText(link.LinkDocument, pasted, out notInLink);
            }
            else if (ticked.Count > 0)
            {
                // Resolve can leave _expansion null even with keep-network on, when by category
                // name it finds no network category ticked. This line then checks the ids
                // themselves and widens them without caching the walk.
                ids = Resolve(link, ticked);
                if (_expansion == null && KeepNetwork && LinkedElementCopier.ContainsBuiltInCategory(link.LinkDocument, ids))
                    ids = _service.ExpandNetwork(link.LinkDocument, ticked, ids, NetworkHops(), 60000).Ids;
            }
            else
            {
                MessageBox.Show("Tick categories, or give an id list, so this knows what selection to read.",
                    "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            if (ids.Count == 0)
            {
                MessageBox.Show("Nothing resolved from the current selection.", "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            return ids;
        }

        private void TransferFamilies_Click(object sender, RoutedEventArgs e)
        {
            // Shows the routing comparison for the scope, asks for confirmation, then loads the
            // families the scope uses from the link into the host.
            if (!_isInitialized) return;
            var link = SelectedLink;
            if (link == null || !link.IsLoaded)
            {
                MessageBox.Show("Pick a loaded link first — the families have to come from it.", "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            List<ElementId> ids = SelectionIds(link);
            if (ids == null) return;

            Mouse.OverrideCursor = Cursors.Wait;
            RoutingComparison.ComparisonResult check;
            try { check = RoutingComparison.CompareDocuments(_doc, link.LinkDocument, ids); }
            finally { Mouse.OverrideCursor = null; }

            string routingNote = "";
            // Only matched types whose routing differs are listed, at most four, with up to four
            // warnings each.
            if (check.Entries.Count > 0)
            {
                routingNote = "\n\nROUTING TABLES — read from both models, nothing was changed:\n  " + check.Summary + "\n";
                foreach (var c in check.Entries.Where(x => x.IsMatched && x.HasWarnings).Take(4))
                {
                    routingNote += "\n  " + c.TypeName + "  (" + c.InstanceCount.ToString("N0") + " element(s))\n";
                    foreach (string l in c.Warnings.Take(4)) routingNote += "      " + l + "\n";
                }
            }

            // The routing note is part of this confirmation, so differing routing is visible
            // before any family is loaded.
            var answer = MessageBox.Show(
                "Load the families the ticked selection needs, out of the link and into THIS model?\n\n"
                + "This ADDS families. It never replaces one you already have, creates no element, and changes "
                + "nothing already in the model.\n\nBut it is PERMANENT: Undo does not remove a loaded family. "
                + "They can be purged afterwards, not undone. On a workshared central everyone sees them on the next sync."
                + routingNote + "\nContinue?",
                "Bring the link's families across", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.OK) return;

            Mouse.OverrideCursor = Cursors.Wait;
            FamilyLoader.LoadReport res;
            try { res = new FamilyLoader().LoadFamilies(_doc, link.LinkDocument, ids); }
            finally { Mouse.OverrideCursor = null; }

            // A non-empty ErrorText ends the action with only that message.
            if (!string.IsNullOrEmpty(res.ErrorText))
            {
                MessageBox.Show(res.ErrorText, "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var detail = new StringBuilder();
            detail.AppendLine(res.Found.ToString("N0") + " distinct loadable famil(ies) used by what is ticked:");
            detail.AppendLine();
            if (res.Loaded > 0)
            {
                detail.AppendLine("  BROUGHT ACROSS         : " + res.Loaded.ToString("N0"));
                foreach (var kv in res.LoadedCounts.OrderByDescending(kv => kv.Value))
                    detail.AppendLine("    " + kv.Key + " — " + kv.Value.ToString("N0"));
            }
            if (res.NameConflicts > 0) detail.AppendLine("  already in this model  : " + res.NameConflicts.ToString("N0") + "  (nothing to do)");
            if (res.InvalidSymbols > 0)
                detail.AppendLine("  pipe/duct system types : " + res.InvalidSymbols.ToString("N0") + "  (matched by name already, not a family to transfer)");
            if (res.NotEditable > 0) detail.AppendLine("  could not be extracted : " + res.NotEditable.ToString("N0"));
            if (res.LoadFailed > 0) detail.AppendLine("  Revit refused to load  : " + res.LoadFailed.ToString("N0"));
            if (res.Messages.Count > 0)
            {
                detail.AppendLine();
                detail.AppendLine("Named:");
                foreach (string n in res.Messages) detail.AppendLine("    " + n);
            }
            // Loaded families get next-step advice. Otherwise, when every family found already
            // exists here by name, the text explains that nothing needed bringing across.
            if (res.Loaded > 0)
            {
                detail.AppendLine();
                detail.AppendLine("This loaded families only — nothing already in this model was changed, and nothing was copied. "
                    + "Press \"⧉ Copy into this model\" now: a fitting whose family just arrived has an exact name match and will not be substituted.");
                detail.AppendLine();
                detail.AppendLine("PERMANENT — Undo does not remove these. Purge them if a run is abandoned.");
                detail.AppendLine();
                detail.AppendLine("If fittings STILL arrive as this model's own families after copying, then the substitution "
                    + "is not a missing family — it is the host pipe type's routing preferences choosing them, and loading "
                    + "families cannot cure that. Say so and I will read the routing table.");
            }
            else if (res.Found > 0 && res.NameConflicts == res.Found)
            {
                detail.AppendLine();
                detail.AppendLine("Every family this selection needs is already in this model by name — there is nothing "
                    + "to bring across. If fittings still substitute after copying, the two models disagree about what "
                    + "that NAME means, which is a different problem (see \"Put runs back on their exact size\").");
            }

            FooterText.Text = res.Loaded > 0
                ? res.Loaded.ToString("N0") + " famil(ies) brought across from the link."
                : "No new families were brought across.";
            MessageBox.Show(detail.ToString(), "Bring the link's families across",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // -----------------------------------------------------------------
        // Re-assert the joints the link has, once the copies can be joined
        // -----------------------------------------------------------------

        // On demand and only on the selection in scope — never over the whole model.
        private void RepairJoints_Click(object sender, RoutedEventArgs e)
        {
            // Re-makes the joints the link has between copies in scope and reports how many held.
            // The elements at unresolved joints are selected afterwards.
            if (!_isInitialized) return;
            var link = SelectedLink;
            // A link counts as usable here when it has a LinkDocument.
            if (link?.LinkDocument == null)
            {
                MessageBox.Show("Pick a loaded link first — the joints are read from it.", "Re-join the copies",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var ids = SelectionIds(link);
            if (ids == null) return;

            Mouse.OverrideCursor = Cursors.Wait;
            LinkedElementCopier.CopyResult res;
            try { res = _service.CopyFromLink(_doc, link, ids, link.Transform); }
            finally { Mouse.OverrideCursor = null; }

            // A non-empty Message means nothing was changed, and it is shown on its own.
            if (!string.IsNullOrEmpty(res.Message))
            {
                MessageBox.Show("Nothing was changed.\n\n" + res.Message, "Re-join the copies", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var detail = new StringBuilder();
            detail.AppendLine("Copies found in this model : " + res.LinkedElementCount.ToString("N0"));
            detail.AppendLine("Paired to their originals  : " + res.MappedPairCount.ToString("N0"));
            detail.AppendLine("Joints the link has        : " + res.ConnectionCount.ToString("N0"));
            detail.AppendLine();
            detail.AppendLine("Joined now                 : " + res.ConnectedCount.ToString("N0") + " of " + res.ConnectionCount.ToString("N0"));
            // Joints made now are the joined total minus those already joined. For example, 80
            // joined of 100, with 60 already joined, reports 20 made by this pass.
            detail.AppendLine("  made by this pass        : " + (res.ConnectedCount - res.AlreadyConnectedCount).ToString("N0")
                + (res.ExtendedCount > 0 ? "   (" + res.ExtendedCount.ToString("N0") + " needed a port pulled into place first)" : ""));
            detail.AppendLine("  still not joined         : " + res.UnresolvedCount.ToString("N0"));

            if (res.Plan != null)
            {
                var b = res.Plan;
                detail.AppendLine("    no copy at all         : " + b.NotFoundCount.ToString("N0"));
                detail.AppendLine("    ports differ           : " + b.AmbiguousCount.ToString("N0"));
                detail.AppendLine("    too alike to pick      : " + b.BlockedCount.ToString("N0"));
                if (b.FailureCounts.Count > 0) detail.AppendLine("    why: " + string.Join("  ·  ", b.FailureCounts.OrderByDescending(kv => kv.Value).Take(4).Select(kv => kv.Value.ToString("N0") + " " + kv.Key)));
            }

            if (res.CopiedIds.Count > 0)
            {
                detail.AppendLine();
                detail.AppendLine("The " + res.CopiedIds.Count.ToString("N0") + " element(s) standing at those joints are SELECTED in "
                    + "the view when you press OK — that is the hand-fix list.");
            }

            detail.AppendLine();
            detail.AppendLine("Systems named from the link: " + res.RenamedSystemCount.ToString("N0") + " of " + res.RenameRowCount.ToString("N0"));
            // Systems left without a new name are grouped by reason, with null treated as empty,
            // and the five most common reasons are shown.
            foreach (var g in res.RenameRows.Where(x => !x.Renamed).GroupBy(x => x.Reason ?? "").OrderByDescending(g => g.Count()).Take(5))
                detail.AppendLine("  left alone — " + g.Key + " : " + g.Count().ToString("N0"));

            FooterText.Text = "Re-join: " + res.ConnectedCount.ToString("N0") + " of " + res.ConnectionCount.ToString("N0") + " joined, "
                + res.UnresolvedCount.ToString("N0") + " not.";
            MessageBox.Show(detail.ToString(), "Re-join the copies", MessageBoxButton.OK, MessageBoxImage.Information);

            // Selection happens after the dialog closes, and a failure there is ignored.
            if (res.CopiedIds.Count > 0)
            {
                try { ElementSelection.SelectElements(_uidoc, res.CopiedIds); } catch { }
            }
        }

        // -----------------------------------------------------------------
        // Duplicates among what this tool created
        // -----------------------------------------------------------------

        // Every element this tool made is recorded, so anything that is BOTH recorded and a
        // duplicate of another recorded element is one of its own.
        private void Duplicates_Click(object sender, RoutedEventArgs e)
        {
            // Looks only at elements the document records as made by this tool. It finds those
            // that duplicate another recorded element in place and category, and deletes them on
            // confirmation.
            if (!_isInitialized) return;
            Mouse.OverrideCursor = Cursors.Wait;
            List<ElementId> present;
            int runs, total;
            try { present = LinkStorage.CollectLinkedElements(_doc, out runs, out total); }
            finally { Mouse.OverrideCursor = null; }

            if (present.Count == 0)
            {
                MessageBox.Show("This document holds no record of anything PELBEZA created, so there is "
                    + "nothing to check.\n\nRuns made before the ledger existed were not recorded.",
                    "Find duplicates", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            List<ElementId> dupes;
            var byCategory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // DeduplicateElements also fills byCategory with the per-category count of the extras
            // it returns.
            try { dupes = LinkedElementCopier.DeduplicateElements(_doc, present, byCategory); }
            finally { Mouse.OverrideCursor = null; }

            if (dupes.Count == 0)
            {
                FooterText.Text = "No duplicates among the " + present.Count.ToString("N0") + " element(s) PELBEZA made here.";
                MessageBox.Show("Checked " + present.Count.ToString("N0") + " element(s) PELBEZA created across "
                    + runs.ToString("N0") + " run(s).\n\nNone of them sits on top of another. Nothing to clean up.",
                    "Find duplicates", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ElementSelection.SelectElements(_uidoc, dupes);

            var breakdown = new StringBuilder();
            breakdown.AppendLine(dupes.Count.ToString("N0") + " duplicate(s) found among the "
                + present.Count.ToString("N0") + " element(s) PELBEZA "
                + "created across " + runs.ToString("N0") + " run(s). They are selected in the model now.");
            breakdown.AppendLine();
            breakdown.AppendLine("Each one sits in the same place, in the same category, as ANOTHER element this "
                + "tool made. One of each pair is kept; only the extras are listed.");
            breakdown.AppendLine();
            foreach (var kv in byCategory.OrderByDescending(kv => kv.Value))
                breakdown.AppendLine("    " + kv.Key + " — " + kv.Value.ToString("N0"));
            breakdown.AppendLine();
            breakdown.AppendLine("Nothing you modelled by hand can be in this list — it only ever looks at the "
                + "document's own record of what PELBEZA created.");
            breakdown.AppendLine();
            breakdown.AppendLine("Delete them?");

            // Declining leaves the duplicates selected so they can be inspected by hand.
            if (MessageBox.Show(breakdown.ToString(), "Find duplicates", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                FooterText.Text = dupes.Count.ToString("N0") + " duplicate(s) selected — nothing was deleted.";
                return;
            }

            // The same (count, failure) call Undo uses does the deleting here. A non-empty failure
            // text stops with a warning.
            var outcome = _service.CopyWithRollback(_doc, dupes);
            int deleted = outcome.Item1;
            string failure = outcome.Item2;
            if (!string.IsNullOrEmpty(failure))
            { MessageBox.Show("They could not be deleted: " + failure, "Find duplicates",
                  MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            FooterText.Text = deleted.ToString("N0") + " duplicate(s) deleted.";
            MessageBox.Show(deleted.ToString("N0") + " element(s) deleted.\n\nRevit's own count can exceed the list, "
                + "because deleting a pipe takes the fittings it carries with it.",
                "Find duplicates", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // -----------------------------------------------------------------
        // The bottom line, measured the same way throughout
        // -----------------------------------------------------------------

        private static string BottomLine(ReportState result)
        {
            // Builds the closing summary placed below the trimmed report. It is empty unless the
            // result is valid and carries an audit.
            if (result == null || !result.IsValid) return "";
            var audit = result.Options;
            if (audit == null) return "";

            // After a second pass (Epoch set), the still-missing figure is Mark, which
            // FetchMissing lowered for arrivals and builds. Without a second pass it is the
            // audit's own AddedCount.
            int afterFetch = result.Epoch > 0 ? result.Mark : audit.AddedCount;

            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("──────────── THE BOTTOM LINE, after every pass ────────────");
            // Everything below is measured against the link, so a link that is itself out of
            // its shared-coordinate position is said first.
            var probe = result.Parameters;
            // Same out-of-position test as the main report. HasDifferences decides between a
            // measured element deviation, divided by 1000 and shown in metres, and the frame angle
            // alone.
            if (probe != null && probe.IsAligned && !probe.IsDistanceOnly)
            {
                if (probe.HasDifferences)
                    sb.AppendLine(string.Format(
                        "  \u26A0 THE COPIES land {0} m from where "
                      + "shared coordinates put them ({1:N0} tested).",
                        (probe.MaxDeviation / 1000d).ToString("N3"),
                        probe.ElementCount));
                else
                    sb.AppendLine("  \u26A0 THE LINK's frame is "
                      + probe.AngleDegrees.ToString("N3")
                      + "\u00B0 from the one shared "
                      + "coordinates give it (no element could be sampled — see the full report).");
                sb.AppendLine("    Every figure below is measured against the LINK, so not one of them "
                      + "can see this.");
            }
            // Joint accounting appears only when IsEnabled is set on the result.
            if (result.IsEnabled)
            {
                // Joints joined counts those made during the run (Attempts) plus those made once
                // geometry settled (SettledJoints), out of the Level joints in the link.
                sb.AppendLine("  Joints joined     : " + (result.Attempts + result.SettledJoints).ToString("N0")
                    + " of " + result.Level.ToString("N0")
                    + "   (" + result.BatchSize.ToString("N0") + " not joined)");
                sb.AppendLine("    of those, truly missing : " + result.RetryNotFound.ToString("N0")
                        + "   · wrong ports : " + result.Weight.ToString("N0")
                        + "   · too alike to pick : " + result.Rank.ToString("N0"));
                if (result.NameIndex.Count > 0)
                    sb.AppendLine("    why the ports differ    : " + string.Join("  ·  ",
                        result.NameIndex.OrderByDescending(kv => kv.Value).Take(4)
                            .Select(kv => kv.Value.ToString("N0") + " " + kv.Key)));
            }
            sb.AppendLine("  Copied            : " + result.RetryCount.ToString("N0")
                + " of " + result.ScanIndex.ToString("N0"));
            // Each timing is a number of seconds formatted as minutes and seconds, so 75 gives
            // 1:15. The format shows only the minutes component, so whole hours are not shown.
            if (result.Timings.Count > 0)
                sb.AppendLine("  where the time went : " + string.Join("  ·  ",
                    result.Timings.Select(t => t.Key + " " + TimeSpan.FromSeconds(t.Value).ToString("m\\:ss"))));
            sb.AppendLine("  STILL MISSING     : " + afterFetch.ToString("N0")
                + (result.Epoch > 0 || result.Tag > 0
                    ? "   (the " + audit.AddedCount.ToString("N0") + " above is BEFORE the fetch and the rebuild)" : ""));
            if (result.ArrivedAfterAll > 0)
                sb.AppendLine("  had arrived after all : " + result.ArrivedAfterAll.ToString("N0")
                    + "   — NOT fetched again, which is what used to duplicate them");
            if (result.Tag > 0)
                sb.AppendLine("  built from geometry   : " + result.Tag.ToString("N0"));
            sb.AppendLine("  Shifted           : " + audit.MovedCount.ToString("N0")
                + "   worst " + audit.MaxAlongRun.ToString("N0") + " mm");
            // UniqueIds holds the elements nudged to close joints.
            if (result.UniqueIds.Count > 0)
            {
                // Shifts that were deliberate nudges to close a joint are counted apart, so a
                // remaining shift is never hidden inside them.
                int nudgedShifts = 0;
                if (audit.Records != null && audit.Records.Count > 0)
                {
                    // Ids are converted to numeric values to match the records' TypeKey. For
                    // example, MovedCount 40 with 12 shifted records among the nudged ids reports
                    // 12 pulled and 28 unexplained. With no records, the line shows the nudged
                    // count alone.
                    var nudged = new HashSet<long>(result.UniqueIds.Select(ElementSelection.ToIdValue));
                    nudgedShifts = audit.Records.Count(r => r.ChangeKind == "SHIFTED" && nudged.Contains(r.TypeKey));
                }
                sb.AppendLine(nudgedShifts > 0
                    ? "    of which pulled up to 5 mm to close a joint : " + nudgedShifts.ToString("N0")
                      + "   (deliberate, fall preserved — leaves "
                      + (audit.MovedCount - nudgedShifts).ToString("N0") + " unexplained)"
                    : "    elements pulled up to 5 mm to close a joint : "
                      + result.UniqueIds.Count.ToString("N0") + "   (deliberate, fall preserved)");
            }
            if (audit.LargeMoveCount > 0)
                sb.AppendLine("  Stretched/trimmed : " + audit.LargeMoveCount.ToString("N0")
                    + "   worst " + audit.MaxLargeMove.ToString("N0") + " mm");
            if (result.Group > 0)
                sb.AppendLine("  Riser fittings found out of place before repair : "
                    + result.Group.ToString("N0")
                    + "   (" + result.Pool.ToString("N0") + " still wrong after both attempts)");
            // The type-swap line appears only when Mapping reports mismatches.
            if (result.Mapping != null && result.Mapping.MismatchCount() > 0)
                sb.AppendLine("  Wrong type fixed  : " + result.Mapping.SwappedCount().ToString("N0")
                    + " of " + result.Mapping.MismatchCount().ToString("N0"));
            if (audit.LabelChangedCount > 0)
                sb.AppendLine("  still wrong type  : " + audit.LabelChangedCount.ToString("N0"));
            if (result.SettledJoints > 0 || result.BridgedJoints > 0)
                sb.AppendLine("  joints made once geometry settled : "
                    + result.SettledJoints.ToString("N0")
                    + (result.BridgedJoints > 0 ? "   (+" + result.BridgedJoints.ToString("N0") + " bridged)" : ""));
            if (result.SystemRenames.Count > 0)
                sb.AppendLine("  Systems named     : " + result.Column.ToString("N0")
                    + " of " + result.SystemRenames.Count.ToString("N0") + " the copies now sit on");
            // At most three worst areas are listed, each with its centre coordinates; the note
            // marks areas given in internal coordinates.
            foreach (var worst in result.Families.Take(3))
                sb.AppendLine("  worst area        : " + worst.Count.ToString("N0") + " element(s) around "
                    + "E " + worst.Centre.X.ToString("N1") + "  N " + worst.Centre.Y.ToString("N1") + "  "
                    + "Elev " + worst.Centre.Z.ToString("N1")
                    + (worst.SharedAvailable ? "" : "   (internal coordinates — shared unavailable)"));
            sb.AppendLine("───────────────────────────────────────────────────────────");
            return sb.ToString();
        }

        // -----------------------------------------------------------------
        // Orphaned geometry left behind or moved by the copy
        // -----------------------------------------------------------------

        private void Orphans_Click(object sender, RoutedEventArgs e)
        {
            // Lists MEP elements in this model that are far from anything in the link, writes a
            // sheet of all of them, and offers to delete the far ones.
            if (!_isInitialized) return;
            var link = SelectedLink;
            if (link == null || !link.IsLoaded)
            {
                MessageBox.Show("Pick a loaded link first — an orphan is defined by what the link does NOT have.",
                    "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            LinkedElementCopier.ProximityReport scan;
            // A non-empty Summary means the scan could not run, and it is shown on its own.
            try { scan = LinkedElementCopier.BuildProximityReport(_doc, link,
                AtLinkPositionRadio.IsChecked == true, 1.0); }
            finally { Mouse.OverrideCursor = null; }

            if (!string.IsNullOrEmpty(scan.Summary))
            { MessageBox.Show(scan.Summary, "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Written whether or not anything is orphaned, so "scanned and clean" can be told
            // from a model that was never scanned.
            string wrote;
            string worksheet = SummaryExporter.ExportSummary(scan.Rows,
                ReportWriter.ReportFolder(), DateTime.Now.ToString("yyyy-MM-dd_HHmmss"), out wrote);
            // The sheet path is also stored on the scan result.
            scan.Matched = worksheet;

            string worksheetNote = string.IsNullOrEmpty(worksheet)
                ? "\n\nThe full list could not be written: " + wrote
                : "\n\nEVERY MEP element in this model is listed here, furthest from the link first:\n" + worksheet;

            // scan.Tolerance is shown as the number of MEP elements checked.
            if (scan.Pairs.Count == 0)
            {
                FooterText.Text = "Nothing orphaned — all " + scan.Tolerance.ToString("N0") + " MEP element(s) "
                    + "in this model sit within a metre of something the link has.";
                MessageBox.Show(FooterText.Text + worksheetNote, "Copy from Link",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Kept in a field so that the delete below acts on exactly what was selected.
            _orphans = scan.Pairs.ToList();
            ElementSelection.SelectElements(_uidoc, _orphans);

            // The text depends on Unmatched. With recorded copies, it names the earliest recorded
            // id as the cut-off; with none, it warns that nothing is confirmed as this tool's
            // work.
            var answer = MessageBox.Show(
                scan.Pairs.Count.ToString("N0") + " of " + scan.Tolerance.ToString("N0") + " MEP element(s) in this "
                + "model sit more than a metre "
                + "from anything in the link — the worst is " + scan.MaxDistance.ToString("N1") + " m away. They are "
                + "selected now.\n\nBy category:\n    "
                + string.Join("\n    ", scan.CategoryCounts.OrderByDescending(kv => kv.Value).Take(8)
                    .Select(kv => kv.Key + " — " + kv.Value.ToString("N0")))
                + "\n\nBy workset:\n    "
                + string.Join("\n    ", scan.TypeCounts.OrderByDescending(kv => kv.Value).Take(8)
                    .Select(kv => kv.Key + " — " + kv.Value.ToString("N0")))
                + "\n\n" + (scan.Unmatched > 0
                    ? "Every row here was created by Copy from Link. The document records " + scan.Unmatched.ToString("N0")
                      + " such element(s), the earliest given id " + scan.Candidates.ToString("N0") + " — anything older than that "
                      + "is your own modelling and has been excluded, whatever its distance from the link."
                    : "WARNING — this document holds NO record of any copy, so nothing here is confirmed as this "
                      + "tool's work. Runs made before v1.33 were never recorded, and distance alone cannot tell a "
                      + "leftover from a floor you drew. Treat every row as unverified.")
                + worksheetNote + "\n\nDelete the selected element(s)?",
                "Orphaned geometry", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (answer != MessageBoxResult.Yes)
            { FooterText.Text = scan.Pairs.Count.ToString("N0") + " orphan(s) selected, nothing deleted."; return; }

            string failure;
            // Deletes the selected list; any failure text replaces the success message.
            int deleted = ClearanceResolver.DeleteElements(_doc, _orphans, out failure);
            FooterText.Text = string.IsNullOrEmpty(failure)
                ? deleted.ToString("N0") + " orphaned element(s) deleted. Revit's own Undo reverses it."
                : "They could not be deleted: " + failure;
            MessageBox.Show(FooterText.Text, "Orphaned geometry",
                MessageBoxButton.OK, string.IsNullOrEmpty(failure) ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        // -----------------------------------------------------------------

        private void ShowMisplaced_Click(object sender, RoutedEventArgs e)
        {
            // There is nothing to select when the last run left no pending ids.
            if (_misplaced.Count == 0) return;
            var scan = ElementSelection.SelectElements(_uidoc, _misplaced);
            FooterText.Text = scan.Summary();
        }

        private void OpenLog_Click(object sender, RoutedEventArgs e)
        {
            // Opens the last report, or the report folder when no report path is known. Shell
            // execute lets the system choose the program that opens it.
            string path = string.IsNullOrEmpty(_lastLog)
                ? ReportWriter.ReportFolder()
                : _lastLog;
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex)
            {
                MessageBox.Show("The report could not be opened:\n\n" + ex.Message + "\n\nIt is at:\n" + path,
                    "Copy from Link", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void ShowCopied_Click(object sender, RoutedEventArgs e)
        {
            // Selects the last run's copies, including second-pass and rebuilt ones.
            if (_lastCopied.Count == 0) return;
            var scan = ElementSelection.SelectElements(_uidoc, _lastCopied);
            FooterText.Text = scan.Summary();
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            // Deletes the ids in _lastCopied after confirmation. Any non-null failure text keeps
            // the list, so the user can try again.
            if (_lastCopied.Count == 0)
            {
                MessageBox.Show("Nothing to undo.", "Undo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var answer = MessageBox.Show(
                "Delete the " + _lastCopied.Count.ToString("N0") + " element(s) copied in the last run?\n\n"
                + "Anything hosted by them goes too.",
                "Confirm Undo", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.OK) return;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var outcome = _service.CopyWithRollback(_doc, _lastCopied);
                int deleted = outcome.Item1;
                string failure = outcome.Item2;
                if (failure != null)
                {
                    MessageBox.Show("Could not delete them:\n\n" + failure, "Undo failed",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Emptied only after success, and both buttons are disabled with it.
                _lastCopied = new List<ElementId>();
                UndoButton.IsEnabled = false;
                ShowButton.IsEnabled = false;
                FooterText.Text = "Deleted " + deleted.ToString("N0") + " element(s).";
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
    }
}
