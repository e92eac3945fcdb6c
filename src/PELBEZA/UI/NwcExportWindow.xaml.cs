/*
 * Collects Revit models into a grid list and then exports the ticked ones to .nwc, one after
 * another, on the window's own thread. Models come in from the active document and its links,
 * local files or a local folder, Revit's cloud cache, a typed GUID, or an ACC folder that is
 * browsed, recent, pasted or the active model's own. Every add path checks against `_rows` by a
 * key: path for files, project and model GUID for cloud rows. Every add path except the GUID
 * dialog then re-sorts the list. Run snapshots the ticked rows and builds an options object from
 * the controls, then hands each row to the exporter. `Pump` lets the window repaint and take a
 * Stop click between models, and Stop sets `_stopRequested`, which is read before each model.
 * Reading links and running a batch both hook Revit's dialog event so that dialogs are logged and
 * can be auto-answered, and both unhook in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using App.Display;
using App.Elements;
using PELBEZA.Models;
using Microsoft.Win32;

namespace PELBEZA.UI
{
    /// <summary>
    /// The window behind "NWC Export". Everything here runs with no view open and on cloud models.
    ///
    /// The window never asks you to open anything: it opens each model in the background and
    /// exports it.
    /// </summary>
    public partial class NwcExportWindow : Window
    {
        /// <summary>
        /// Cap passed to the ACC folder walk for one add; when it is reached the walk reports
        /// `truncated` and the status line tells the user to add a deeper folder.
        /// </summary>
        private const int MaxFoldersPerAdd = 150;

        private readonly UIApplication _uiApp;
        /// <summary>
        /// The one list the grid binds to; each add path appends here after checking for
        /// duplicates, and Run takes the rows whose IsSelected is true. Being observable, adds and
        /// removes show in the grid without rebinding.
        /// </summary>
        private readonly ObservableCollection<NwcExportRow> _rows = new ObservableCollection<NwcExportRow>();

        /// <summary>
        /// Stays false until the constructor has filled the chips and recent list, so
        /// `UpdateStatus` writes nothing before the controls are ready.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Set by `UpdateAccChip`; `SetAccEnabled` ANDs it into the ACC buttons so re-enabling
        /// inputs after a run cannot switch them on when the browser is unavailable.
        /// </summary>
        private bool _accAvailable;
        /// <summary>
        /// True only inside `RunBatch`; while it is set, Run and Close clicks become stop requests
        /// instead of starting or closing.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Checked at the top of each loop pass, so the model being exported finishes before the
        /// batch stops; cleared again in `RunBatch`'s finally.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Makes hook and unhook idempotent, so the handler is attached at most once even though
        /// link reading, the batch and `OnClosed` all call them.
        /// </summary>
        private bool _dialogHooked;

        /// <summary>
        /// Fills the combos and check defaults, restores the saved folder, view name and template,
        /// then sets up the status chips. The exporter chip must run before the ACC chip, because
        /// the ACC chip appends to the hint text the exporter chip may have written.
        /// </summary>
        public NwcExportWindow(UIApplication uiApp)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _uiApp = uiApp;

            FilesGrid.ItemsSource = _rows;
            // Order matters: `BuildOptions` casts SelectedIndex straight to `NwcViewMode`, so
            // entry 0, 1 and 2 become the enum values with those numbers.
            ViewModeCombo.ItemsSource = new List<string>
            {
                "Create it",
                "Skip that model",
                "Always create a fresh view",
            };
            ViewModeCombo.SelectedIndex = 0;
            // `BuildOptions` passes the selected string itself as the parameter scope, so these
            // texts are what the exporter receives.
            ParamScopeCombo.ItemsSource = new List<string> { "None", "Elements", "All" };
            ParamScopeCombo.SelectedIndex = 1;

            // These defaults are set fresh each time the window opens and are not restored from
            // settings; checks not named here keep their markup default.
            ContainsCheck.IsChecked = true;
            HideAnnotationCheck.IsChecked = true;
            HideCadCheck.IsChecked = true;
            HideLinksCheck.IsChecked = true;
            SharedCoordsCheck.IsChecked = true;
            ElementPropsCheck.IsChecked = true;
            DivideLevelsCheck.IsChecked = true;
            ElementIdsCheck.IsChecked = true;
            DetachCheck.IsChecked = true;
            AutoDismissCheck.IsChecked = true;
            FacetingBox.Text = "1.0";

            // Only these three values are persisted; Run writes them back once its checks pass.
            OutFolderBox.Text = SettingsStore.GetFolder("nwcOutFolder");
            ViewNameBox.Text = SettingsStore.Get("nwcViewName", "Navisworks");
            ViewTemplateBox.Text = SettingsStore.Get("nwcViewTemplate", "");

            UpdateExporterChip();
            UpdateAccChip();
            RefreshRecent();
            // Set before `UpdateStatus` so that call actually writes the count and status lines.
            _isInitialized = true;
            UpdateStatus();
        }

        // ---------------------------------------------------------------- status chips

        private void UpdateExporterChip()
        {
            string version = "";
            // An unreadable version is left as an empty string and still passed on to the
            // availability check.
            try { version = _uiApp?.Application?.VersionNumber ?? ""; }
            catch { }

            // Found: the chip is recoloured and the method returns, leaving the hint empty. Not
            // found: only the chip text changes and the hint explains what is missing.
            if (NwcExportRowFactory.ExporterAvailable(version))
            {
                ExporterChip.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x16, 0x26, 0x1C));
                ExporterChip.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x3E, 0x8E, 0x5A));
                ExporterChipText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x9B, 0xDB, 0xB0));
                ExporterChipText.Text = "Navisworks Exporter found";
                return;
            }

            ExporterChipText.Text = "Navisworks Exporter NOT installed";
            // First writer of the hint; `UpdateAccChip` appends its own detail after a blank line.
            HintText.Text = "The Navisworks Exporter add-in (nwexportrevit.addin) was not found for this "
                          + "Revit version. It ships with Navisworks Manage/Simulate, or as the free "
                          + "\"Navisworks Exporters\" download from Autodesk. Without it Revit cannot "
                          + "write a .nwc.";
        }

        private void UpdateAccChip()
        {
            string detail;
            // Returns whether the ACC browser can be used and a detail message that may be empty.
            _accAvailable = AccFolderService.TryInitialize(out detail);

            if (_accAvailable)
            {
                AccChip.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x16, 0x26, 0x1C));
                AccChip.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x3E, 0x8E, 0x5A));
                AccChipText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x9B, 0xDB, 0xB0));
                AccChipText.Text = "ACC browser ready";
            }
            else
            {
                AccChipText.Text = "ACC browser unavailable";
                // Added on every failure, so an unavailable browser always leaves a hint even when
                // the detail was empty.
                detail += " \"Models this PC has opened…\" and \"By GUID…\" still work.";
            }

            // Joins with a blank line; for example, exporter missing and ACC unavailable gives two
            // paragraphs in the hint.
            if (detail.Length > 0)
                HintText.Text = string.IsNullOrEmpty(HintText.Text)
                    ? detail : HintText.Text + "\n\n" + detail;

            // Enables the ACC controls at start; `_accAvailable` still masks the buttons that need
            // the browser.
            SetAccEnabled(true);
        }

        private void SetAccEnabled(bool on)
        {
            // The recent list and subfolder check follow `on` alone, but the ACC buttons also need
            // the browser. "This folder" also needs the active document to be a cloud model, and
            // that is tested only when this method runs: at startup and at the start and end of
            // each run.
            BrowseAccButton.IsEnabled = on && _accAvailable;
            ThisFolderButton.IsEnabled = on && _accAvailable && IsCloudOpen();
            AddRecentButton.IsEnabled = on && _accAvailable;
            AddUrlButton.IsEnabled = on && _accAvailable;
            RecentCombo.IsEnabled = on;
            SubfoldersCheck.IsEnabled = on;
        }

        private bool IsCloudOpen()
        {
            // Any failure reading the active document counts as not cloud.
            try { return _uiApp?.ActiveUIDocument?.Document?.IsModelInCloud == true; }
            catch { return false; }
        }

        private void RefreshRecent()
        {
            RecentCombo.ItemsSource = RecentFolderStore.List();
            // Preselects the first entry so "Add recent" has a folder to use without a manual
            // pick.
            if (RecentCombo.Items.Count > 0)
                RecentCombo.SelectedIndex = 0;
        }

        // ---------------------------------------------------------------- adding models

        /// <summary>
        /// Whatever document is open right now, if there is one — and, with it, every model it
        /// links.
        /// </summary>
        private void AddOpen_Click(object sender, RoutedEventArgs e)
        {
            Document doc = null;
            // A failure or missing UI document leaves `doc` null; a null row back from the
            // factory, with its reason, means there is nothing to add.
            try { doc = _uiApp?.ActiveUIDocument?.Document; }
            catch { }

            string reason;
            var open = NwcExportRowFactory.RowForOpenDocument(doc, out reason);
            if (open == null)
            {
                MessageBox.Show(reason + "\n\nThis tool is deliberately usable with nothing open, "
                                + "so it is not an error — just use one of the other buttons instead.",
                    "The model open now", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The same matching as `KeyOfRow`: cloud rows match on both GUIDs, file rows on path
            // ignoring case, and a cloud row never matches a file row.
            var wasAlreadyListed = _rows.Any(r => r.IsCloud == open.IsCloud
                                       && (open.IsCloud
                                           ? r.ProjectGuid == open.ProjectGuid && r.ModelGuid == open.ModelGuid
                                           : string.Equals(r.FullPath, open.FullPath, StringComparison.OrdinalIgnoreCase)));

            if (wasAlreadyListed)
            {
                Say(open.FileName + " is already in the list.");
                return;
            }

            // The open model is the one you are looking at, so it is ticked.
            open.IsSelected = true;
            _rows.Add(open);
            // Selecting the new row only highlights it; a failure here does not stop the add.
            try { FilesGrid.SelectedItem = open; } catch { }

            // And what it links.
            var seen = new HashSet<string>(_rows.Select(KeyOfRow), StringComparer.OrdinalIgnoreCase);
            int added = 0;
            foreach (var linked in NwcExportRowFactory.RowsForDocumentLinks(doc))
            {
                if (!seen.Add(KeyOfRow(linked))) continue;
                linked.SourceText = "Linked from " + open.FileName;
                // Only local links that can be reached start ticked; cloud links and rows marked
                // not found or newer Revit wait for the user.
                linked.IsSelected = Reachable(linked) && !linked.IsCloud;
                _rows.Add(linked);
                added++;
            }

            // The list is re-sorted after every add so new rows fall into place instead of
            // trailing at the bottom.
            NwcExportRowFactory.SortGridRows(_rows, null);
            Say(added == 0
                ? "Added " + open.FileName + ". It links nothing, so there was nothing else to add."
                : "Added " + open.FileName + " and " + added + " model(s) it links"
                  + (_rows.Any(r => r.IsCloud && !r.IsSelected) ? " — tick the cloud ones you want to export." : "."));
            UpdateStatus();
        }

        private static bool Reachable(NwcExportRow row)
        {
            // Matches the factory's kind text, ignoring case: a row whose KindText reads "Not
            // Found" or "newer revit" is unreachable, and any other text, empty included, counts
            // as reachable.
            return row != null
                && !string.Equals(row.KindText, "not found", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(row.KindText, "newer Revit", StringComparison.OrdinalIgnoreCase);
        }

        private static string KeyOfRow(NwcExportRow row)
        {
            // The prefixes keep a file path and a cloud pair from ever producing the same key.
            // With the case-insensitive sets that use it, two paths differing only in case count
            // as one model.
            return row.IsCloud
                ? "cloud|" + row.ProjectGuid.ToString() + "|" + row.ModelGuid.ToString()
                : "file|" + row.FullPath;
        }

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Pick the Revit models to export",
                Filter = "Revit models (*.rvt)|*.rvt",
                Multiselect = true,
                InitialDirectory = SettingsStore.GetFolder("nwcLastFolder"),
            };
            // Cancel adds nothing and remembers no folder.
            if (dialog.ShowDialog() != true) return;

            // `AddPaths` does the checking, ticking and status; only the folder memory is handled
            // here.
            AddPaths(dialog.FileNames);

            try
            {
                // The folder of the first picked file becomes the next starting folder; failing to
                // save it is ignored, since the files are already added.
                var first = dialog.FileNames.FirstOrDefault();
                var dir = string.IsNullOrWhiteSpace(first) ? "" : Path.GetDirectoryName(first) ?? "";
                if (!string.IsNullOrWhiteSpace(dir))
                    SettingsStore.SetFolder("nwcLastFolder", dir);
            }
            catch { }
        }

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            // A file dialog used as a folder picker: with CheckFileExists off the user can accept
            // the placeholder name, and only its directory is used.
            var dialog = new OpenFileDialog
            {
                Title = "Pick ANY file in the folder — every .rvt beside it will be added",
                Filter = "Revit models (*.rvt)|*.rvt|All files (*.*)|*.*",
                Multiselect = false,
                CheckFileExists = false,
                FileName = "select this folder",
                InitialDirectory = SettingsStore.GetFolder("nwcLastFolder"),
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                var dir = Path.GetDirectoryName(dialog.FileName);
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return;
                SettingsStore.SetFolder("nwcLastFolder", dir);
                // Top folder only; subfolders of a local folder are not scanned, unlike ACC
                // folders with the subfolder box ticked.
                AddPaths(Directory.GetFiles(dir, "*.rvt", SearchOption.TopDirectoryOnly));
            }
            catch (Exception ex)
            {
                Say("Could not read that folder: " + ex.Message);
            }
        }

        private void AddPaths(IEnumerable<string> paths)
        {
            // Only file rows are compared here, by full path ignoring case, so a cloud row never
            // blocks a local file.
            var existing = new HashSet<string>(
                _rows.Where(r => !r.IsCloud).Select(r => r.FullPath),
                StringComparer.OrdinalIgnoreCase);

            int added = 0, notPickedUp = 0;
            foreach (var row in NwcExportRowFactory.RowsForFilePaths(paths))
            {
                // The set grows as rows are added, so a path repeated within the same pick is
                // skipped too.
                if (!existing.Add(row.FullPath)) continue;

                // A file that was not found, or one saved in a newer Revit than this host, cannot
                // be exported here, so it is left unticked.
                if (!Reachable(row))
                {
                    row.IsSelected = false;
                    notPickedUp++;
                }
                // Unreachable rows are still listed so their Detail explains why they cannot run.
                _rows.Add(row);
                added++;
            }

            if (notPickedUp > 0)
                Say("Added " + added + " model(s) — " + notPickedUp
                    + " left unticked (see Detail). " + (added - notPickedUp) + " ready to run.");

            NwcExportRowFactory.SortGridRows(_rows, null);
            Say(added == 0 ? "Nothing new to add." : "Added " + added + " model(s).");
            UpdateStatus();
        }

        private void AddCloud_Click(object sender, RoutedEventArgs e)
        {
            string version = "";
            try { version = _uiApp?.Application?.VersionNumber ?? ""; }
            catch { }

            Mouse.OverrideCursor = Cursors.Wait;
            List<NwcExportRow> cached;
            // The wait cursor is reset in finally even if reading the cache throws.
            try { cached = NwcExportRowFactory.RowsFromCloudCache(version); }
            finally { Mouse.OverrideCursor = null; }

            if (cached.Count == 0)
            {
                MessageBox.Show("No ACC models were found in Revit's collaboration cache on this machine.\n\n"
                                + "The cache only knows cloud models that have been opened here, and Revit "
                                + "clears it from time to time. Use \"Browse ACC…\" to list any ACC "
                                + "folder — or, if the ACC browser is unavailable in this Revit, \"By GUID…\".",
                    "ACC cloud models", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only cloud rows are compared, so the key needs no prefix: just project GUID, then
            // model GUID.
            var existing = new HashSet<string>(
                _rows.Where(r => r.IsCloud).Select(r => r.ProjectGuid.ToString() + "|" + r.ModelGuid.ToString()),
                StringComparer.OrdinalIgnoreCase);

            int added = 0;
            foreach (var row in cached)
            {
                if (!existing.Add(row.ProjectGuid.ToString() + "|" + row.ModelGuid.ToString())) continue;
                row.IsSelected = false;       // looking at a cache is not the same as meaning to export it
                _rows.Add(row);
                added++;
            }

            NwcExportRowFactory.SortGridRows(_rows, null);
            Say(added == 0
                ? "Those cloud models are already in the list."
                : "Added " + added + " cached ACC model(s) — tick the ones to export.");
            UpdateStatus();
        }

        private void AddGuid_Click(object sender, RoutedEventArgs e)
        {
            // The GUID dialog is handed whatever is in the ACC address box as a starting point.
            var dialog = new CloudGuidWindow(AccUrlBox?.Text) { Owner = this };
            if (dialog.ShowDialog() != true) return;

            var row = NwcExportRowFactory.RowForCloud(dialog.Region,
                dialog.ProjectGuid, dialog.ModelGuid, dialog.DisplayName);

            // The row is built first and then checked on both GUIDs; a duplicate is dropped with a
            // message.
            if (_rows.Any(r => r.IsCloud && r.ProjectGuid == row.ProjectGuid && r.ModelGuid == row.ModelGuid))
            {
                Say("That cloud model is already in the list.");
                return;
            }

            // Unlike the other add paths, this one does not re-sort the list.
            _rows.Add(row);
            Say("Added " + row.FileName + ".");
            UpdateStatus();
        }

        private void BrowseAcc_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AccFolderPickerWindow(
                "PELBEZA · NAVISWORKS EXPORT",
                "Pick the folder the models to export are in")
            { Owner = this };

            // Both an OK result and a chosen folder are needed before anything is read.
            if (dialog.ShowDialog() != true || dialog.ChosenFolder == null) return;
            AddAccFolder(dialog.ChosenFolder);
        }

        private void ThisFolder_Click(object sender, RoutedEventArgs e)
        {
            Document doc = null;
            try { doc = _uiApp?.ActiveUIDocument?.Document; }
            catch { }

            // `Busy` turns a failure into a message and null, so a null folder here means the
            // error was already shown.
            var folder = Busy(() => AccFolderService.FolderForDocument(doc), "Finding this model's folder…");
            if (folder != null) AddAccFolder(folder);
        }

        private void AddRecent_Click(object sender, RoutedEventArgs e)
        {
            var recent = RecentCombo.SelectedItem as AccFolderRef;
            if (recent == null)
            {
                Say("No recent folder chosen.");
                return;
            }
            // A recent entry keeps only IDs and a breadcrumb; they are turned back into a folder
            // node before listing models.
            var folder = Busy(() => AccFolderService.NodeFromIds(recent.HubId, recent.ProjectId, 
                recent.FolderId, recent.Breadcrumb), "Opening " + recent.Breadcrumb + "…");
            if (folder != null) AddAccFolder(folder);
        }

        private void AddUrl_Click(object sender, RoutedEventArgs e)
        {
            // The third parsed value is discarded, and the hub ID is passed as an empty string
            // with only the project and folder from the address.
            if (!DialogLog.TryParseFolderUrl(AccUrlBox.Text, out var project, out var folderUrn, out _, out var error))
            {
                MessageBox.Show(error, "ACC folder address", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var folder = Busy(() => AccFolderService.NodeFromIds("", project.ToString(), folderUrn, null),
                "Opening the pasted folder…");
            if (folder != null) AddAccFolder(folder);
        }

        private void AddAccFolder(AccTreeNode folder)
        {
            // Read before the walk starts so the choice cannot change partway through it.
            bool includeSubfolders = SubfoldersCheck.IsChecked == true;
            bool truncated = false;

            // Each progress note is shown and pumped so the status line moves during a long walk.
            // `truncated` is assigned inside the lambda, which runs synchronously within `Busy`,
            // and stays false if the walk throws.
            var models = Busy(
                () => AccFolderService.RevitModelsIn(folder, includeSubfolders, MaxFoldersPerAdd, () => false,
                    note => { Say(note); Pump(); }, out truncated),
                "Reading " + folder.Breadcrumb + "…");
            // Null means the walk failed and was already reported; the folder is then not saved as
            // recent.
            if (models == null) return;

            // Saved as recent after any successful read, even one that found no models.
            RecentFolderStore.Add(folder);
            RefreshRecent();

            var existing = new HashSet<string>(_rows.Select(KeyOfRow), StringComparer.OrdinalIgnoreCase);

            int added = 0;
            foreach (var m in models.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                var row = NwcExportRowFactory.RowForCloud(m.Region, m.ProjectGuid, m.ModelGuid, m.Name);
                if (!existing.Add(KeyOfRow(row))) continue;
                row.SourceText = "ACC · " + m.ShortLocation;
                // Not ticked by default — exporting every model of a folder is not something to
                // set up quietly.
                row.IsSelected = false;
                _rows.Add(row);
                added++;
            }

            NwcExportRowFactory.SortGridRows(_rows, null);
            UpdateStatus();
            // For example, a folder with three models, one already listed, and a walk that hit the
            // cap reads "Added 2 ACC model(s) from … — tick the ones to export. Stopped after 150
            // folders — add a deeper folder for the rest."
            Say((added == 0
                    ? (models.Count == 0 ? "No Revit models in " : "Every model is already listed from ")
                      + folder.Breadcrumb + "."
                    : "Added " + added + " ACC model(s) from " + folder.Breadcrumb + " — tick the ones to export.")
                + (truncated ? " Stopped after " + MaxFoldersPerAdd + " folders — add a deeper folder for the rest." : ""));
        }

        // Shows what each step is doing before a wait whose end cannot be seen.
        private T Busy<T>(Func<T> work, string note) where T : class
        {
            // The note is shown and pumped before the wait cursor goes on so it repaints before
            // the blocking call. Any exception becomes a message box and a null result, which is
            // why T must be a reference type; the cursor is reset in finally.
            Say(note);
            Pump();
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                return work();
            }
            catch (Exception ex)
            {
                var message = ErrorFormatter.Describe(ex);
                Say(message);
                MessageBox.Show(message, "Navisworks Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        // ---------------------------------------------------------------- linked models

        /// <summary>
        /// Find every model the selected rows link, and add it to the list. Two levels deep, so
        /// links of links are found too.
        /// </summary>
        private void FollowLinks_Click(object sender, RoutedEventArgs e)
        {
            // Rows highlighted in the grid win; if none are highlighted, the ticked rows are used
            // instead.
            var picked = FilesGrid.SelectedItems.Cast<NwcExportRow>().ToList();
            if (picked.Count == 0)
                picked = _rows.Where(r => r.IsSelected).ToList();

            if (picked.Count == 0)
            {
                MessageBox.Show("Select the model to start from — normally the federated or "
                                + "coordination model, the one that links everything else.\n\n"
                                + "Add it first with \"Browse ACC…\" or \"+ Local files…\".",
                    "Find linked models", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show("Read the links in " + picked.Count + " model(s) and add everything they point at?\n\n"
                                + "PELBEZA reads the link table off the closed file where it can. Where it cannot — "
                                + "which is usual for a cloud model — it opens the SEED once, in the background "
                                + "with every workset closed, and reads the links from it. The linked models "
                                + "themselves are not opened.\n\nIt follows links of links, two levels deep.",
                    "Find linked models", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            Mouse.OverrideCursor = Cursors.Wait;
            // Hooked before reading so dialogs Revit raises while opening a seed are logged and
            // can be auto-answered; the log is cleared so it holds only this search.
            HookDialogs();
            DialogLog.Clear();

            List<NwcExportRow> found;
            try
            {
                // Depth 2 follows links and their links; each progress note is shown and pumped.
                found = NwcExportRowFactory.LinkedModelRows(
                    _uiApp.Application, picked, 2,
                    note => { Say(note); Pump(); });
            }
            catch (Exception ex)
            {
                // A failure leaves an empty list, so the rest of the method runs and adds nothing.
                found = new List<NwcExportRow>();
                Say("Could not read the links: " + ErrorFormatter.Describe(ex));
            }
            finally
            {
                // Cloud activity is cleared and the handler removed even when reading throws,
                // before the cursor is reset.
                DialogLog.ClearCloudActivity();
                UnhookDialogs();
                Mouse.OverrideCursor = null;
            }

            // Builds the same keys as `KeyOfRow` inline; the two must stay in step or duplicates
            // will slip through.
            var existing = new HashSet<string>(_rows.Select(r => r.IsCloud
                ? "cloud|" + r.ProjectGuid.ToString() + "|" + r.ModelGuid.ToString()
                : "file|" + r.FullPath), StringComparer.OrdinalIgnoreCase);

            int added = 0;
            foreach (var row in found)
            {
                var key = row.IsCloud
                    ? "cloud|" + row.ProjectGuid.ToString() + "|" + row.ModelGuid.ToString()
                    : "file|" + row.FullPath;
                if (!existing.Add(key)) continue;
                // A row that came back as not-exportable never starts ticked.
                row.IsSelected = Reachable(row) && !row.IsCloud;
                _rows.Add(row);
                added++;
            }

            NwcExportRowFactory.SortGridRows(_rows, null);
            Say(added == 0
                ? "No new linked models found. Those models either link nothing, or everything they "
                  + "link is already listed."
                : "Added " + added + " linked model(s) — tick the cloud ones you want to export.");
            UpdateStatus();
        }

        // ---------------------------------------------------------------- the list

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // Removal works on grid highlight only; ticks are ignored here.
            var picked = FilesGrid.SelectedItems.Cast<NwcExportRow>().ToList();
            if (picked.Count == 0)
            {
                Say("Select rows in the grid first.");
                return;
            }
            foreach (var row in picked) _rows.Remove(row);
            UpdateStatus();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Empties the whole list at once, with no confirmation.
            _rows.Clear();
            UpdateStatus();
        }

        private void BrowseOut_Click(object sender, RoutedEventArgs e)
        {
            // A file dialog stands in for a folder picker; only the folder of the picked file is used.
            var dialog = new OpenFileDialog
            {
                Title = "Pick ANY file in the folder the .nwc files should go INTO (the file itself is ignored)",
                Filter = "All files (*.*)|*.*",
                CheckFileExists = false,
                FileName = "select this folder",
                InitialDirectory = SettingsStore.GetFolder("nwcOutFolder"),
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                // Only the directory of the picked name is used; it is not checked for existence
                // here, and Run's check covers only a blank folder.
                var dir = Path.GetDirectoryName(dialog.FileName);
                if (string.IsNullOrWhiteSpace(dir)) return;
                OutFolderBox.Text = dir;
                SettingsStore.SetFolder("nwcOutFolder", dir);
            }
            catch { }
        }

        private NwcRunOptions BuildOptions()
        {
            double faceting;
            // Parsed with invariant culture and without thousands separators, so "2.5" gives 2.5,
            // while "1,5" or blank fails and falls back to 1.0.
            if (!double.TryParse((FacetingBox.Text ?? "").Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out faceting))
                faceting = 1.0;

            return new NwcRunOptions
            {
                OutputFolder = (OutFolderBox.Text ?? "").Trim(),
                FileSuffix = (SuffixBox.Text ?? "").Trim(),
                ViewMode = (NwcViewMode)Math.Max(0, ViewModeCombo.SelectedIndex),
                ViewName = (ViewNameBox.Text ?? "").Trim(),
                MatchViewNameContains = ContainsCheck.IsChecked == true,
                HideAnnotation = HideAnnotationCheck.IsChecked == true,
                HideCadImports = HideCadCheck.IsChecked == true,
                HideRevitLinks = HideLinksCheck.IsChecked == true,
                ViewTemplateName = (ViewTemplateBox.Text ?? "").Trim(),
                SaveViewIntoModel = SaveViewCheck.IsChecked == true,

                UseSharedCoordinates = SharedCoordsCheck.IsChecked == true,
                ConvertElementProperties = ElementPropsCheck.IsChecked == true,
                DivideFileIntoLevels = DivideLevelsCheck.IsChecked == true,
                ExportElementIds = ElementIdsCheck.IsChecked == true,
                ExportLinks = ExportLinksCheck.IsChecked == true,
                ExportParts = ExportPartsCheck.IsChecked == true,
                ExportRoomAsAttribute = RoomAttrCheck.IsChecked == true,
                ExportRoomGeometry = RoomGeomCheck.IsChecked == true,
                ExportUrls = ExportUrlsCheck.IsChecked == true,
                ConvertLights = ConvertLightsCheck.IsChecked == true,
                ConvertLinkedCadFormats = ConvertCadCheck.IsChecked == true,
                FindMissingMaterials = MissingMaterialsCheck.IsChecked == true,
                FacetingFactor = faceting,
                ParameterScope = ParamScopeCombo.SelectedItem as string ?? "Elements",

                DetachWorkshared = DetachCheck.IsChecked == true,
            };
        }

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            // Pumping during a batch lets this button be clicked mid-run; a second click only asks
            // the loop to stop after the current model.
            if (_running)
            {
                _stopRequested = true;
                Say("Stopping after this model…");
                return;
            }

            // A snapshot of the ticked rows; ticking or unticking during the run does not change
            // what is exported.
            var queue = _rows.Where(r => r.IsSelected).ToList();
            if (queue.Count == 0)
            {
                MessageBox.Show("Tick at least one model to export.", "Nothing to do",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var options = BuildOptions();
            if (string.IsNullOrWhiteSpace(options.OutputFolder))
            {
                MessageBox.Show("Choose the folder the .nwc files should go into.", "Nothing to do",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(options.ViewName))
            {
                MessageBox.Show("Type the name of the 3D view to export from.", "Nothing to do",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Saved once the checks pass and before confirmation, so the values stick even if the
            // user then cancels.
            SettingsStore.Set("nwcViewName", options.ViewName);
            SettingsStore.Set("nwcViewTemplate", options.ViewTemplateName);
            SettingsStore.SetFolder("nwcOutFolder", options.OutputFolder);

            int cloudCount = queue.Count(r => r.IsCloud);
            var notes = new List<string>();
            // Any note switches the confirmation icon to a warning.
            if (cloudCount > 0)
                notes.Add(cloudCount + " cloud model(s) will be downloaded from ACC if they are not "
                          + "already cached. That can take a while on a large model.");
            if (options.SaveViewIntoModel)
                notes.Add("\"Keep the created view\" SAVES each non-workshared model. Workshared and "
                          + "cloud models are never saved — they export, but do not keep the view.");

            var confirm = MessageBox.Show(
                "Export " + queue.Count + " model(s) to .nwc?\n\n"
                + "Into: " + options.OutputFolder + "\n"
                + "View: " + options.ViewName + "\n"
                + "Coordinates: " + (options.UseSharedCoordinates ? "Shared" : "Internal")
                + (notes.Count > 0 ? "\n\n" + string.Join("\n\n", notes) : "")
                + "\n\nRevit opens each model in the background. Nothing appears on screen.",
                "Navisworks Export", MessageBoxButton.OKCancel,
                notes.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;

            RunBatch(queue, options);
        }

        private void RunBatch(List<NwcExportRow> queue, NwcRunOptions opt)
        {
            // The Run button turns into Stop and the inputs are locked before any model is
            // touched.
            _running = true;
            _stopRequested = false;
            RunButton.Content = "Stop";
            SetInputsEnabled(false);

            int done = 0, failed = 0;
            int stoppedAt = -1;
            // Dialogs during the batch are logged to a freshly cleared log and may be
            // auto-answered.
            HookDialogs();
            DialogLog.Clear();
            try
            {
                for (int i = 0; i < queue.Count; i++)
                {
                    if (_stopRequested)
                    {
                        // Counts the rows not started; for example, five queued with Stop clicked
                        // during the second model is caught at i = 2, so 3 are marked Skipped.
                        stoppedAt = queue.Count - i;
                        foreach (var rest in queue.Skip(i)) rest.Status = "Skipped";
                        break;
                    }

                    var row = queue[i];
                    // Earlier results are cleared so a rerun never shows stale view or output text
                    // beside a new status.
                    row.Status = "Working…";
                    row.Detail = "";
                    row.ViewText = "";
                    row.OutputText = "";
                    Say("(" + (i + 1) + "/" + queue.Count + ") " + row.FileName);
                    try { FilesGrid.ScrollIntoView(row); } catch { }
                    // Pumped after the status change so the row shows "Working…" during the
                    // blocking export.
                    Pump();

                    try
                    {
                        // Export blocks until this model is done; an exception fails only this
                        // row, and the loop moves on.
                        NwcExportRowFactory.Export(_uiApp.Application, opt, row);
                        row.Status = "Done";
                        done++;
                    }
                    catch (Exception ex)
                    {
                        row.Status = "Failed";
                        row.Detail = ErrorFormatter.Describe(ex);
                        failed++;
                    }
                    Pump();
                }
            }
            finally
            {
                // Runs even if the loop throws, so the handler, flags, button label and inputs are
                // always restored.
                DialogLog.ClearCloudActivity();
                UnhookDialogs();
                _running = false;
                _stopRequested = false;
                RunButton.Content = "Run";
                SetInputsEnabled(true);
            }

            Say("Finished — " + done + " exported, " + failed + " failed"
                + (stoppedAt >= 0 ? ", " + stoppedAt + " skipped" : "") + ".");
            // Replaces whatever hint was shown with where the dialog log was written.
            HintText.Text = "Dialog log: " + DialogLog.LogPath();
        }

        private void SetInputsEnabled(bool on)
        {
            // The Run button is left out so it stays clickable as Stop. The export option checks
            // are left enabled, but the run already holds its own options object, so changing them
            // does not affect it.
            AddOpenButton.IsEnabled = on;
            AccUrlBox.IsEnabled = on;
            AddFilesButton.IsEnabled = on;
            AddFolderButton.IsEnabled = on;
            AddCloudButton.IsEnabled = on;
            AddGuidButton.IsEnabled = on;
            SetAccEnabled(on);
            RemoveButton.IsEnabled = on;
            ClearButton.IsEnabled = on;
            BrowseOutButton.IsEnabled = on;
            OutFolderBox.IsEnabled = on;
            SuffixBox.IsEnabled = on;
            ViewNameBox.IsEnabled = on;
            ViewModeCombo.IsEnabled = on;
            ViewTemplateBox.IsEnabled = on;
            SaveViewCheck.IsEnabled = on;
            ContainsCheck.IsEnabled = on;
            HideAnnotationCheck.IsEnabled = on;
            HideCadCheck.IsEnabled = on;
            HideLinksCheck.IsEnabled = on;
            CloseButton.IsEnabled = on;
        }

        // ---------------------------------------------------------------- dialogs

        private void HookDialogs()
        {
            try
            {
                // Does nothing if already hooked or without an application, so repeated calls
                // attach one handler.
                if (_dialogHooked || _uiApp == null) return;
                _uiApp.DialogBoxShowing += OnDialogBoxShowing;
                _dialogHooked = true;
            }
            catch { }
        }

        private void UnhookDialogs()
        {
            try
            {
                // Safe to call when not hooked, so `OnClosed` can call it after a run has already
                // unhooked.
                if (!_dialogHooked || _uiApp == null) return;
                _uiApp.DialogBoxShowing -= OnDialogBoxShowing;
                _dialogHooked = false;
            }
            catch { }
        }

        private void OnDialogBoxShowing(object sender, DialogBoxShowingEventArgs e)
        {
            // Only task dialogs and message boxes give a message; other dialog kinds are logged
            // with empty text.
            string text = "";
            try
            {
                if (e is TaskDialogShowingEventArgs task)
                    text = task.Message;
                else if (e is MessageBoxShowingEventArgs msg)
                    text = msg.Message;
            }
            catch { }

            // Every dialog is logged by its ID, whether or not it is then answered.
            DialogLog.Dialog(e?.DialogId, text);

            try
            {
                // The check is read each time a dialog appears and stays enabled during a run, so
                // changing it mid-batch takes effect on the next dialog.
                if (AutoDismissCheck.IsChecked == true)
                    e?.OverrideResult(1);      // 1 = IDOK
            }
            catch { }
        }

        // ---------------------------------------------------------------- plumbing

        private void UpdateStatus()
        {
            if (!_isInitialized)
                return;

            // Counts ticks over the whole list, not just the highlighted rows.
            int ticked = _rows.Count(r => r.IsSelected);
            try
            {
                QueueCountText.Text = _rows.Count == 0
                    ? "Nothing added yet — use step 1 on the right."
                    : _rows.Count + " model(s) · " + ticked + " ticked to run";
            }
            catch { }

            Say(_rows.Count == 0
                ? "Add models, choose an output folder, then Run."
                : _rows.Count + " model(s) in the list, " + ticked + " ticked.");
        }

        private void Say(string text)
        {
            // Status writes never throw, so callers can report from catch blocks and callbacks.
            try { StatusText.Text = text; } catch { }
        }

        /// <summary>
        /// Let the window repaint. The work all runs on this thread, so without this the status line
        /// and the selected-row highlight would not move until the whole batch had finished.
        /// </summary>
        private void Pump()
        {
            // Invoking an empty action at Background priority returns only after the dispatcher
            // has handled the higher-priority work queued ahead of it, such as rendering and
            // input, which is how a Stop click gets through mid-run.
            try { Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { })); }
            catch { }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // While a batch runs, Close only requests a stop; the window stays open until the user
            // closes it again.
            if (_running)
            {
                _stopRequested = true;
                return;
            }
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Removes the dialog handler if still attached so Revit does not keep calling into a
            // closed window.
            UnhookDialogs();
            base.OnClosed(e);
        }
    }
}
