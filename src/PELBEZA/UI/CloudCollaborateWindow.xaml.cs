/*
 * Lets the user queue local .rvt files and, in one run, either upload each as a new
 * cloud-workshared model into a remembered ACC destination or open it detached and save it into a
 * local folder. Destinations live in _destinations; every add, rename and remove writes them back
 * through CloudModelHelper.SaveDestinations and then rebuilds DestCombo through
 * RefreshDestinations. AddPaths filters out backups and already-queued paths, then turns the rest
 * into CloudUploadRow items bound to the grid. RunButton_Click reads every option once into
 * UploadOptions and asks for confirmation. RunQueue then processes the ticked rows one at a time
 * on the UI thread, with Revit's dialog hook and failure handler installed only for the length of
 * the run. _running and _stopRequested are shared by the Run and Close buttons, so pressing Run
 * again during a run stops the batch after the current model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Alignment;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using CadWallImport;
using PELBEZA.Models;
using Microsoft.Win32;
using Application = Autodesk.Revit.ApplicationServices.Application;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace PELBEZA.UI
{
    /// <summary>
    /// Puts local .RVT files into an Autodesk Construction Cloud folder as new
    /// cloud-workshared models, or saves them into a local folder instead, with a
    /// destination list remembered between runs and a status per model.
    /// </summary>
    public partial class CloudCollaborateWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly ObservableCollection<CloudUploadRow> _rows = new();
        private List<CloudDestination> _destinations = new();
        /// <summary>
        /// True only while RunQueue is looping; it turns a Run press into a stop request and blocks
        /// Clear.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Checked before each model, so a stop never interrupts a model already being processed.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Guards against subscribing to DialogBoxShowing twice or removing a handler that was
        /// never added.
        /// </summary>
        private bool _dialogHooked;
        /// <summary>
        /// Set only at the end of the constructor, so selection-changed and click handlers fired
        /// while the form is being built return early instead of touching half-set state.
        /// </summary>
        private bool _isInitialized;

        public CloudCollaborateWindow(UIApplication uiApp)
        {
            InitializeComponent();
            // App logo for this window's title bar / taskbar button.
            Icon = AppIcon.Source;
            _uiApp = uiApp;
            FilesGrid.ItemsSource = _rows;

            _destinations = CloudModelHelper.LoadSavedDestinations();
            // Selects the last saved destination; with an empty list this passes -1 and
            // RefreshDestinations leaves the combo without a selection.
            RefreshDestinations(_destinations.Count - 1);

            var account = CloudModelHelper.GetStoredAccountId();
            // Only a real stored id is shown; Guid.Empty leaves the box as it was.
            if (account != Guid.Empty) AccountBox.Text = account.ToString();

            SaveToCombo.SelectedIndex = 0;       // default to ACC
            DetachCombo.SelectedIndex = 0;
            LocalFolderBox.Text = UserSettings.GetValue("accLocalOutFolder", "");
            _isInitialized = true;
            // Called directly because the SaveToCombo selection change above was ignored while
            // _isInitialized was still false.
            UpdateMode();
        }

        /// <summary>
        /// Index 0 means ACC; any other index means the local folder.
        /// </summary>
        bool ToCloud => SaveToCombo.SelectedIndex == 0;

        /// <summary>
        /// Grey out the inputs the chosen output does not use, so it is obvious at a
        /// glance which half of the window applies — and make the hint say plainly
        /// what will be left alone.
        /// </summary>
        private void UpdateMode()
        {
            // Cloud and local inputs are always the opposite of each other, so exactly one half of
            // the form is usable at a time.
            var cloud = ToCloud;
            AccountBox.IsEnabled = cloud;
            UrlBox.IsEnabled = cloud;
            AddDestButton.IsEnabled = cloud;
            HarvestButton.IsEnabled = cloud;
            DestCombo.IsEnabled = cloud;
            RenameDestButton.IsEnabled = cloud;
            RemoveDestButton.IsEnabled = cloud;
            LocalFolderBox.IsEnabled = !cloud;
            BrowseFolderButton.IsEnabled = !cloud;
            CentralCheck.IsEnabled = !cloud;
            OverwriteCheck.IsEnabled = !cloud;
            HintText.Text = cloud
                ? "Each model becomes a NEW cloud-workshared model in ACC. Your local files are not modified."
                : "Each model is opened detached and saved into the output folder. Your source files are not modified.";
        }

        private void SaveToCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            UpdateMode();
        }

        private void BrowseFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // Any file in the wanted folder is picked; only its folder is used.
            var dialog = new OpenFileDialog
            {
                Title = "Pick ANY file in the folder you want to save INTO (the file itself is ignored)",
                Filter = "All files (*.*)|*.*",
                CheckFileExists = false,
                FileName = "select this folder",
                InitialDirectory = UserSettings.GetExistingDirectory("accLocalOutFolder"),
            };
            // ShowDialog returns a nullable bool; both cancel and null end here.
            if (dialog.ShowDialog() != true) return;

            try
            {
                // The chosen file name is discarded and only its directory is kept; a root or
                // empty result returns without changing anything.
                string folder = Path.GetDirectoryName(dialog.FileName);
                if (string.IsNullOrWhiteSpace(folder)) return;

                LocalFolderBox.Text = folder;
                UserSettings.SetValue("accLocalOutFolder", folder);
                Say("Saving into " + folder);
            }
            catch (Exception ex)
            {
                Say("Could not use that folder: " + ex.Message);
            }
        }

        private void RefreshDestinations(int select)
        {
            // Clearing ItemsSource first makes the combo re-read the same List instance, which
            // raises no change notifications of its own.
            DestCombo.ItemsSource = null;
            DestCombo.ItemsSource = _destinations;
            if (_destinations.Count > 0)
                DestCombo.SelectedIndex = select >= 0 && select < _destinations.Count ? select : 0;
            ShowDestinationDetail();
        }

        private CloudDestination Selected => DestCombo.SelectedItem as CloudDestination;

        private void ShowDestinationDetail()
        {
            var d = Selected;
            DestDetailText.Text = d == null
                ? ""
                : d.Region + "  ·  project " + d.ProjectId + "  ·  " + d.FolderId;
        }

        /// <summary>
        /// Read a destination out of an ACC folder URL and remember it.
        /// </summary>
        private void AddDestButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            // The account id must parse before the URL is even read, and a valid one is stored for
            // later runs as a side effect.
            if (!SaveAccountId(out var account)) return;

            // The parser supplies the message explaining why the link was rejected, and that
            // message is shown as is.
            if (!CloudModelHelper.TryParseCloudLink(UrlBox.Text, out var project, out var folder, out var region, out var reason))
            {
                Say(reason);
                return;
            }

            var name = (NameBox.Text ?? "").Trim();
            // A blank name gets a numbered label, e.g. with two saved destinations it becomes "ACC
            // folder 3"; the number can repeat a label after a removal.
            if (name.Length == 0) name = "ACC folder " + (_destinations.Count + 1);

            var d = new CloudDestination
            {
                Name = name.Trim(), AccountId = account, ProjectId = project, FolderId = folder, Region = region,
            };
            _destinations.Add(d);
            CloudModelHelper.SaveDestinations(_destinations);
            // The new entry is last in the list, so Count - 1 selects it.
            RefreshDestinations(_destinations.Count - 1);
            UrlBox.Text = "";
            NameBox.Text = "";
            Say("Destination saved. It is remembered for every future run.");
        }

        /// <summary>
        /// Put the selected destination's name into the Name box the moment it is
        /// chosen, so renaming is one edit and one press of Rename.
        /// </summary>
        private void DestCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped during construction so the Name box starts empty rather than holding the
            // first destination's name.
            if (!_isInitialized) return;
            ShowDestinationDetail();
            var d = Selected;
            if (d != null) NameBox.Text = d.Name;
        }

        private void RenameDestButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            var d = Selected;
            if (d == null) { Say("Pick a destination in Upload into first."); return; }

            var name = (NameBox.Text ?? "").Trim();
            if (name.Length == 0) { Say("Type the new name in the Name box first."); return; }

            // The index is taken before the combo is rebuilt so the renamed entry stays selected
            // afterwards.
            var index = _destinations.IndexOf(d);
            d.Name = name;
            CloudModelHelper.SaveDestinations(_destinations);
            RefreshDestinations(index);
            Say("Renamed to \"" + name + "\". This is only a label on your PC — nothing in ACC changed.");
        }

        /// <summary>
        /// Takes the highlighted destination off the list in Upload into. Nothing is
        /// sent anywhere and ACC is not touched — it only forgets that folder here.
        /// </summary>
        private void RemoveDestButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            var d = Selected;
            if (d == null) { Say("Pick a destination in Upload into first."); return; }

            if (MessageBox.Show(
                "Remove \"" + d.Name + "\" from the list?" + Environment.NewLine + Environment.NewLine +
                "This only forgets the folder here. Nothing in ACC is deleted and no model is touched.",
                "PELBEZA — Cloud Collaborate", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            var index = _destinations.IndexOf(d);
            _destinations.Remove(d);
            CloudModelHelper.SaveDestinations(_destinations);
            // Keeps the same position, or the new last one: removing index 2 of 3 leaves 2 entries
            // and selects Min(2, 1) = 1; removing the only entry passes -1 and nothing is
            // selected.
            RefreshDestinations(Math.Min(index, _destinations.Count - 1));
            NameBox.Text = "";
            Say("Removed. " + _destinations.Count + " destination(s) left.");
        }

        private void HarvestButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            // Uses whichever document is active in Revit; with no open document the user is told
            // what to open.
            var doc = _uiApp?.ActiveUIDocument?.Document;
            if (doc == null)
            {
                Say("Open a model that already lives in the ACC folder you want, then press this again.");
                return;
            }

            // Returns null together with a reason when the open model cannot yield a destination.
            var d = CloudModelHelper.ToCloudDestination(doc, out var reason);
            if (d == null) { Say(reason); return; }

            _destinations.Add(d);
            CloudModelHelper.SaveDestinations(_destinations);
            RefreshDestinations(_destinations.Count - 1);
            // The account id is copied to the form and stored only when the open model supplied
            // one.
            if (d.AccountId != Guid.Empty)
            {
                AccountBox.Text = d.AccountId.ToString();
                CloudModelHelper.SetStoredAccountId(d.AccountId);
            }
            Say("Destination read from the open cloud model and saved.");
        }

        private bool SaveAccountId(out Guid account)
        {
            // Unparsable text comes back as Guid.Empty and is treated the same as an empty box.
            account = CloudModelHelper.ParseGuidOrEmpty(AccountBox.Text);
            if (account == Guid.Empty)
            {
                Say("Enter the ACC Account ID first — it is in ACC Account Admin ▸ Settings, and it is the same value for every project in the company.");
                return false;
            }
            CloudModelHelper.SetStoredAccountId(account);
            return true;
        }

        // ------------------------------------------------------------------
        // Models

        private void AddFilesButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Choose the Revit models to put on ACC",
                Filter = "Revit models (*.rvt)|*.rvt",
                Multiselect = true,
                InitialDirectory = UserSettings.GetExistingDirectory("accLastFolder"),
            };
            if (dialog.ShowDialog() != true) return;
            AddPaths(dialog.FileNames);
            // Only the folder of the first picked file is remembered.
            RememberFolder(dialog.FileNames.FirstOrDefault());
        }

        private void AddFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // Any file picked stands for its folder — every .rvt directly inside is added.
            var dialog = new OpenFileDialog
            {
                Title = "Pick ANY file in the folder — every .rvt beside it will be added",
                Filter = "Revit models (*.rvt)|*.rvt|All files (*.*)|*.*",
                Multiselect = false,
                InitialDirectory = UserSettings.GetExistingDirectory("accLastFolder"),
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                string folder = Path.GetDirectoryName(dialog.FileName);
                if (string.IsNullOrWhiteSpace(folder)) return;
                // Subfolders are not searched; backup copies found here are still filtered out by
                // AddPaths.
                AddPaths(Directory.GetFiles(folder, "*.rvt", SearchOption.TopDirectoryOnly));
                RememberFolder(dialog.FileName);
            }
            catch (Exception ex)
            {
                Say("Could not read that folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Remember the folder of the file that was picked, so when the dialog comes
        /// back it opens on it instead of wherever it last was.
        /// </summary>
        private void RememberFolder(string anyPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(anyPath)) return;
                string dir = Path.GetDirectoryName(anyPath);
                if (!string.IsNullOrWhiteSpace(dir)) UserSettings.SetValue("accLastFolder", dir);
            }
            catch { /* remembering a folder is a convenience, never a reason to fail */ }
        }

        private void AddPaths(IEnumerable<string> paths)
        {
            if (paths == null) return;
            // Drops blank paths, numbered backups and any path already in the grid, comparing
            // without regard to case.
            var list = paths.Where(p => !string.IsNullOrWhiteSpace(p) && !IsBackupName(p))
                            .Where(p => !_rows.Any(r => string.Equals(r.FullPath, p, StringComparison.OrdinalIgnoreCase)))
                            .ToList();
            if (list.Count == 0) { Say("Nothing new to add."); return; }

            Say("Reading " + list.Count + " model(s)…");
            // Lets "Reading…" reach the screen before BuildUploadRows, which may take a while,
            // blocks the thread.
            Pump();
            foreach (var row in CloudModelHelper.BuildUploadRows(list)) _rows.Add(row);
            Say(_rows.Count + " model(s) queued.");
        }

        /// <summary>
        /// Revit's numbered backup copies (name.0001.rvt) must never be added.
        /// </summary>
        private static bool IsBackupName(string path)
        {
            try
            {
                var name = Path.GetFileNameWithoutExtension(path) ?? "";
                var i = name.LastIndexOf('.');
                // Requires a dot that is neither the first nor the last character: "Tower.0003"
                // gives tail "0003" and is a backup, "Tower" has no dot, and ".0001" has its dot
                // at index 0, so neither of those two is.
                if (i <= 0 || i == name.Length - 1) return false;
                var tail = name.Substring(i + 1);
                // Exactly four digits are needed, so "Plan.12345" and "Plan.v2" are kept as real
                // models.
                return tail.Length == 4 && tail.All(char.IsDigit);
            }
            catch { return false; }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Rows cannot be cleared while the run loop still holds them.
            if (_running) return;
            _rows.Clear();
            Say("Cleared.");
        }
        // ------------------------------------------------------------------
        // Run

        private void RunButton_Click(object sender, RoutedEventArgs e)
        {
            // While a run is active the Run button acts as Stop; the flag is read by the loop in
            // RunQueue.
            if (_running)
            {
                _stopRequested = true;
                Say("Stopping after the current model…");
                return;
            }

            // Only ticked rows are processed; the list is a snapshot taken at this moment.
            var queue = _rows.Where(r => r.IsSelected).ToList();
            if (queue.Count == 0) { Say("Tick at least one model."); return; }

            // Everything the run needs is read off the form exactly once, up front, so
            // the batch cannot quietly change shape if a control is touched mid-run.
            var opt = new CloudModelHelper.UploadOptions();
            opt.IsCloud(ToCloud);
            opt.DetachOption(DetachFor(DetachCombo.SelectedIndex));
            opt.SaveAsCentral(CentralCheck.IsChecked == true);
            opt.OverwriteExisting(OverwriteCheck.IsChecked == true);
            string where;
            if (opt.IsCloud())
            {
                opt.CloudTarget(Selected);
                // A destination missing any of its ids counts the same as no selection.
                if (opt.CloudTarget() == null || !opt.CloudTarget().IsComplete)
                { Say("Choose a destination in Upload into first."); return; }
                // IsLoggedIn is static on the Revit Application class, so no document or instance
                // is needed to check it.
                if (!Application.IsLoggedIn)
                { Say("Revit is not signed in to Autodesk. Sign in (top-right of Revit) and try again — this feature uses Revit's own sign-in, not a separate login."); return; }
                where = opt.CloudTarget().Name + Environment.NewLine + "    "
                      + opt.CloudTarget().Region + " · " + opt.CloudTarget().FolderId
                      + Environment.NewLine + Environment.NewLine + "Each becomes a NEW cloud-workshared model.";
            }
            else
            {
                opt.LocalFolder((LocalFolderBox.Text ?? "").Trim());
                if (opt.LocalFolder().Length == 0)
                { Say("Choose the folder to save into first."); return; }
                // The typed folder is remembered even when it was not chosen through Browse.
                UserSettings.SetValue("accLocalOutFolder", opt.LocalFolder());
                where = opt.LocalFolder() + Environment.NewLine + Environment.NewLine
                      + (opt.SaveAsCentral()
                         ? "Each is saved as a NEW central that belongs to you."
                         : "Each is saved as a copy.");
            }

            // The replace warning appears only for local saves with Overwrite ticked; cloud
            // uploads never show it.
            var overwrite = !opt.IsCloud() && opt.OverwriteExisting()
                ? Environment.NewLine + "Any file in that folder with the same name will be REPLACED." + Environment.NewLine
                : "";
            var go = MessageBox.Show(
                queue.Count + " model(s) will be saved into:" + Environment.NewLine + Environment.NewLine
                + "    " + where + Environment.NewLine + Environment.NewLine
                + DetachText(opt.DetachOption()) + Environment.NewLine + overwrite
                + "Your source files are not modified." + Environment.NewLine + Environment.NewLine
                + "Go ahead?",
                "PELBEZA — Cloud Collaborate", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (go != MessageBoxResult.OK) return;

            RunQueue(opt, queue);
        }

        /// <summary>
        /// Combo order is preserve (0), discard (1), do not detach (2); any other index falls back
        /// to preserving worksets.
        /// </summary>
        private static DetachFromCentralOption DetachFor(int index) =>
            index switch
            {
                1 => DetachFromCentralOption.DetachAndDiscardWorksets,
                2 => DetachFromCentralOption.DoNotDetach,
                _ => DetachFromCentralOption.DetachAndPreserveWorksets,
            };

        private static string DetachText(DetachFromCentralOption d) =>
            d == DetachFromCentralOption.DetachAndDiscardWorksets ? "Workshared models are detached and their worksets discarded."
          : d == DetachFromCentralOption.DoNotDetach ? "Models are opened WITHOUT detaching — a central you do not own may refuse."
          : "Workshared models are detached with their worksets kept.";

        private void RunQueue(CloudModelHelper.UploadOptions opt, List<CloudUploadRow> queue)
        {
            // Order matters: the state flags, the Stop label and the locked inputs come first,
            // then the dialog hook and the failure handler, so all of them are in place before the
            // first model opens; the finally block undoes each of them.
            _running = true;
            _stopRequested = false;
            RunButton.Content = "Stop";
            SetInputsEnabled(false);
            HookDialogs();
            CloudModelHelper.RegisterFailureHandler();

            int done = 0, failed = 0, skipped = 0;
            try
            {
                for (int i = 0; i < queue.Count; i++)
                {
                    if (_stopRequested)
                    {
                        // Every row not yet reached is marked, so none is left
                        // looking as if it were still waiting.
                        skipped = queue.Count - i;
                        foreach (var rest in queue.Skip(i)) rest.Status = "Skipped";
                        break;
                    }

                    var row = queue[i];
                    row.Status = "Working…";
                    row.Detail = "";
                    Say("(" + (i + 1) + "/" + queue.Count + ") " + row.FileName);
                    FilesGrid.ScrollIntoView(row);
                    // Lets the grid show "Working…" and lets a pending Stop click be handled
                    // before the long call below blocks the thread.
                    Pump();

                    try
                    {
                        // The returned text becomes the row's detail; any exception marks only
                        // this row as Failed, and the loop moves on to the next model.
                        var detail = CloudModelHelper.OpenAndUploadModel(_uiApp.Application, opt, row);
                        row.Status = "Done";
                        row.Detail = detail;
                        done++;
                    }
                    catch (Exception ex)
                    {
                        row.Status = "Failed";
                        row.Detail = ErrorMessages.SummarizeException(ex);
                        failed++;
                    }
                    Pump();
                }
            }
            finally
            {
                // Runs even if the loop throws, so Revit is never left with this window's dialog
                // and failure handlers attached.
                CloudModelHelper.UnregisterFailureHandler();
                UnhookDialogs();
                _running = false;
                _stopRequested = false;
                RunButton.Content = "Run";
                SetInputsEnabled(true);
            }

            Say("Finished — " + done + " done, " + failed + " failed" + (skipped > 0 ? ", " + skipped + " skipped" : "") + ".");
            // SetInputsEnabled(true) has already run UpdateMode, so the log path replaces the mode
            // hint and stays until the output choice changes.
            HintText.Text = "Dialog log: " + CloudModelHelper.GetLogFilePath();
        }

        private void SetInputsEnabled(bool on)
        {
            // The destination buttons are first set to on and then corrected by UpdateMode, so in
            // local mode they end up disabled again.
            AddFilesButton.IsEnabled = on;
            AddFolderButton.IsEnabled = on;
            ClearButton.IsEnabled = on;
            AddDestButton.IsEnabled = on;
            HarvestButton.IsEnabled = on;
            CloseButton.IsEnabled = on;
            SaveToCombo.IsEnabled = on;
            DetachCombo.IsEnabled = on;
            // Path-specific inputs follow the chosen output, so switching outputs
            // while a run is NOT in progress still shows the right thing.
            if (on) UpdateMode();
            else
            {
                // During a run every input, cloud or local, is locked regardless of the mode.
                DestCombo.IsEnabled = false;
                AccountBox.IsEnabled = false;
                UrlBox.IsEnabled = false;
                RenameDestButton.IsEnabled = false;
                RemoveDestButton.IsEnabled = false;
                LocalFolderBox.IsEnabled = false;
                BrowseFolderButton.IsEnabled = false;
                CentralCheck.IsEnabled = false;
                OverwriteCheck.IsEnabled = false;
            }
        }

        // ------------------------------------------------------------------
        // Revit's own dialogs, recorded and (optionally) answered.

        private void HookDialogs()
        {
            try
            {
                // A second call is ignored, so the handler can never be attached twice.
                if (_dialogHooked || _uiApp == null) return;
                _uiApp.DialogBoxShowing += OnDialogBoxShowing;
                _dialogHooked = true;
            }
            catch { /* hooking is a safety net, never a reason to fail */ }
        }

        private void UnhookDialogs()
        {
            try
            {
                if (!_dialogHooked || _uiApp == null) return;
                _uiApp.DialogBoxShowing -= OnDialogBoxShowing;
                _dialogHooked = false;
            }
            catch { }
        }

        private void OnDialogBoxShowing(object sender, DialogBoxShowingEventArgs e)
        {
            string msg = "";
            try
            {
                // Only task dialogs and message boxes carry a message; other dialog kinds are
                // logged with an empty one.
                if (e is TaskDialogShowingEventArgs t) msg = t.Message;
                else if (e is MessageBoxShowingEventArgs m) msg = m.Message;
            }
            catch { }

            // Every dialog is logged, whether or not it is then answered automatically.
            CloudModelHelper.AppendLogEntry(e?.DialogId, msg);

            try
            {
                // The checkbox is read each time a dialog appears and stays enabled during a run,
                // so changing it mid-run takes effect on the next dialog.
                if (AutoDismissCheck.IsChecked == true) e?.OverrideResult(1);   // 1 = OK
            }
            catch { }
        }

        // ------------------------------------------------------------------

        private void Say(string text)
        {
            // Status text is best effort; a failure to set it never stops the caller.
            try { StatusText.Text = text; } catch { }
        }
        /// <summary>
        /// Dispatcher.Invoke at Background priority returns only after work queued at higher
        /// priority, such as rendering and input, has been processed.
        /// </summary>
        private void Pump()
        {
            // Yield to let WPF flush the per-model status update to the grid.
            try { Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { })); } catch { }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // A live run must be stopped, not abandoned behind a closed window.
            if (_running) { _stopRequested = true; return; }
            // Only reached when no run is active.
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // A no-op when nothing is hooked; otherwise it detaches the handler so Revit stops
            // calling into this window after it closes.
            UnhookDialogs();
            base.OnClosed(e);
        }
    }
}
