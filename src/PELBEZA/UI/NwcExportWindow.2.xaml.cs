/*
 * Builds a queue of Revit models in a grid and exports the ticked ones to Navisworks .nwc files,
 * one at a time. Rows come from the open document and its links, picked .rvt files, a whole
 * folder, cached ACC cloud models, a typed cloud GUID, or links read out of already listed models.
 * Every add path skips duplicates, keyed by case-insensitive path for a local model and by project
 * and model GUID for a cloud one, and most then refresh every row's link text. Run reads all
 * settings once into NwcRunOptions and hands the ticked rows to RunBatch, which exports
 * synchronously on the calling thread and pumps the dispatcher between rows so progress paints and
 * a Stop click can get through. While links are read or models exported, a Revit dialog listener
 * and a failure handler are registered, and a finally block always removes them again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Alignment;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using CadWallImport;
using ElementPlacement;
using PELBEZA.Models;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;

namespace PELBEZA.UI
{
    public partial class NwcExportWindow : Window
    {
        /// <summary>
        /// Source of the active document, the Revit version number and the dialog event; several
        /// reads go through ?. inside try, so a failing read leaves an empty value instead of
        /// throwing.
        /// </summary>
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Stays false until the constructor has set up every control, so UpdateStatus writes
        /// nothing while the window is still being built.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// True only while RunBatch is looping; Run_Click and CloseButton_Click check it to turn a
        /// click into a stop request.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Checked at the top of each loop pass, so the model being exported always finishes first;
        /// RunBatch clears it both at the start and in its finally block.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Makes hooking idempotent: HookDialogs and UnhookDialogs are called from link reading,
        /// from the batch and from OnClosed, and this keeps the handler attached at most once.
        /// </summary>
        private bool _dialogHooked;
        /// <summary>
        /// The queue itself and the grid's ItemsSource, so adds and removes show at once; a row's
        /// IsSelected (its tick) is separate from which rows are highlighted in the grid.
        /// </summary>
        private readonly ObservableCollection<NwcExportRow> _rows = new ObservableCollection<NwcExportRow>();

        public NwcExportWindow(UIApplication uiApp)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _uiApp = uiApp;

            FilesGrid.ItemsSource = _rows;
            // BuildOptions casts SelectedIndex straight to NwcViewMode, so these three texts must
            // stay in the same order as that enum.
            ViewModeCombo.ItemsSource = new List<string> { "Create it", "Skip that model", "Always create a fresh view" };
            ViewModeCombo.SelectedIndex = 0;
            // BuildOptions passes the selected text itself, not its index, so these exact strings
            // are what the exporter receives as the parameter scope.
            ParamScopeCombo.ItemsSource = new List<string> { "None", "Elements", "All" };
            ParamScopeCombo.SelectedIndex = 1; // Elements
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
            // BuildOptions parses this box with the invariant culture, which is why the default is
            // written with a dot.
            FacetingBox.Text = "1.0";
            // The output folder, view name and template come from the same keys Run_Click writes
            // back before each run.
            OutFolderBox.Text = UserSettings.GetExistingDirectory("nwcOutFolder");
            ViewNameBox.Text = UserSettings.GetValue("nwcViewName", "Navisworks");
            ViewTemplateBox.Text = UserSettings.GetValue("nwcViewTemplate", "");

            UpdateExporterChip();
            // Set before UpdateStatus so that call actually writes the first count and hint.
            _isInitialized = true;
            UpdateStatus();
        }

        #region Header chip

        private void UpdateExporterChip()
        {
            string ver = "";
            // An unavailable version leaves an empty string, which is still passed on to
            // HasNwcFiles.
            try { ver = _uiApp?.Application?.VersionNumber ?? ""; } catch { }

            // Only the found branch restyles the chip; the other branch keeps the chip's default
            // look and changes its text and the hint instead.
            if (NwcExporter.HasNwcFiles(ver))
            {
                ExporterChip.Background = new SolidColorBrush(Color.FromRgb(0x16, 0x26, 0x1C));
                ExporterChip.BorderBrush = new SolidColorBrush(Color.FromRgb(0x3E, 0x8E, 0x5A));
                ExporterChipText.Foreground = new SolidColorBrush(Color.FromRgb(0x9B, 0xDB, 0xB0));
                ExporterChipText.Text = "Navisworks Exporter found";
            }
            else
            {
                ExporterChipText.Text = "Navisworks Exporter NOT installed";
                HintText.Text = "The Navisworks Exporter add-in (nwexportrevit.addin) was not found for " +
                                "this Revit version. It ships with Navisworks Manage/Simulate, or as the " +
                                "free \"Navisworks Exporters\" download from Autodesk. Without it Revit " +
                                "cannot write a .nwc.";
            }
        }
        #endregion

        #region Queue edits

        private void AddOpen_Click(object sender, RoutedEventArgs e)
        {
            Document doc = null;
            try { doc = _uiApp?.ActiveUIDocument?.Document; } catch { }
            string why;
            // Returns null when there is no usable document, with the text to show the user in
            // why.
            var row = NwcExporter.CreateRowFromDocument(doc, out why);
            if (row == null)
            {
                MessageBox.Show(why + "\n\nThis tool is deliberately usable with nothing open, so " +
                                "it is not an error — just use one of the other buttons instead.",
                                "The model open now",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A cloud row only matches another cloud row with both GUIDs exactly equal; a local
            // row matches on full path ignoring case. A cloud row never matches a local one.
            if (_rows.Any(r => r.IsCloud == row.IsCloud &&
                                (row.IsCloud
                                    ? r.ProjectGuid == row.ProjectGuid && r.ModelGuid == row.ModelGuid
                                    : string.Equals(r.FullPath, row.FullPath, StringComparison.OrdinalIgnoreCase))))
            {
                Say(row.FileName + " is already in the list.");
                return;
            }

            // FOLLOW THE LINKS INTO THE QUEUE.
            //
            // The open document's links are added too, so the models it links can be exported
            // alongside it. Local links that can be reached are ticked; cloud links are left for
            // the user to tick.
            row.IsSelected = true;
            _rows.Add(row);
            // Highlighting the new row is cosmetic, so any failure is ignored.
            try { FilesGrid.SelectedItem = row; } catch { }

            // The set already holds the open model's own key, so a link that points back at it is
            // skipped. Example: A links B and C, B already listed, so only C is added and added is
            // 1.
            var already = new HashSet<string>(_rows.Select(KeyOfRow), StringComparer.OrdinalIgnoreCase);
            var linked = NwcExporter.GetLinkedFileRows(doc);
            int added = 0;
            foreach (var link in linked)
            {
                if (!already.Add(KeyOfRow(link))) continue;
                link.SourceText = "Linked from " + row.FileName;
                // Only local links that Reachable accepts are ticked; cloud links always start
                // unticked.
                link.IsSelected = Reachable(link) && !link.IsCloud;
                _rows.Add(link);
                added++;
            }
            // Called with the whole queue after each batch of additions, so rows added earlier
            // also pick up relations to the new ones.
            NwcExporter.FillLinkTexts(_rows, null);

            Say(added == 0
                ? "Added " + row.FileName + ". It links nothing, so there was nothing else to add."
                : "Added " + row.FileName + " and " + added + " model(s) it links" +
                  (_rows.Any(r => r.IsCloud && !r.IsSelected)
                        ? " — tick the cloud ones you want to export."
                        : "."));
            UpdateStatus();
        }

        /// <summary>True if this row can be exported on its own (no remaining catch).</summary>
        private static bool Reachable(NwcExportRow r)
        {
            // Compares KindText with two fixed labels ignoring case; a null row is unreachable,
            // and any other kind, blank included, counts as reachable.
            return r != null && !string.Equals(r.KindText, "not found", StringComparison.OrdinalIgnoreCase)
                             && !string.Equals(r.KindText, "newer Revit", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Stable identity key for a queue row — a path for a local model, GUIDs for a cloud one.</summary>
        private static string KeyOfRow(NwcExportRow r)
        {
            // The prefixes keep a path key and a GUID key from ever colliding; callers put these
            // keys in OrdinalIgnoreCase sets, so path case does not matter.
            return r.IsCloud
                ? "cloud|" + r.ProjectGuid + "|" + r.ModelGuid
                : "file|" + r.FullPath;
        }

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Pick the Revit models to export",
                Filter = "Revit models (*.rvt)|*.rvt",
                Multiselect = true,
                InitialDirectory = UserSettings.GetExistingDirectory("nwcLastFolder")
            };
            // Cancelling the dialog leaves the queue as it was.
            if (dlg.ShowDialog() != true) return;

            AddPaths(dlg.FileNames);
            try
            {
                // Remembers the folder of the first picked file for next time; a failure here only
                // loses that convenience, so it is swallowed.
                string dir = System.IO.Path.GetDirectoryName(dlg.FileNames.FirstOrDefault() ?? "");
                if (!string.IsNullOrWhiteSpace(dir)) UserSettings.SetFilePath("nwcLastFolder", dir);
            }
            catch { }
        }

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            // Ask for a FILE and read its folder.
            var dlg = new OpenFileDialog
            {
                Title = "Pick ANY file in the folder — every .rvt beside it will be added",
                Filter = "Revit models (*.rvt)|*.rvt|All files (*.*)|*.*",
                Multiselect = false,
                CheckFileExists = false,
                FileName = "select this folder",
                InitialDirectory = UserSettings.GetExistingDirectory("nwcLastFolder")
            };
            // CheckFileExists is off, so the user can accept the placeholder name as typed; only
            // the folder part of the answer is used.
            if (dlg.ShowDialog() != true) return;

            try
            {
                string folder = System.IO.Path.GetDirectoryName(dlg.FileName);
                if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder)) return;
                UserSettings.SetFilePath("nwcLastFolder", folder);
                // Only .rvt files directly in that folder are added; subfolders are not searched.
                AddPaths(System.IO.Directory.GetFiles(folder, "*.rvt", System.IO.SearchOption.TopDirectoryOnly));
            }
            catch (Exception ex)
            {
                // Any error from reading the folder ends up on the status line instead of escaping
                // the click handler.
                Say("Could not read that folder: " + ex.Message);
            }
        }

        private void AddPaths(IEnumerable<string> paths)
        {
            // Compared only against local rows, since cloud rows have no path to clash with.
            var already = new HashSet<string>(
                _rows.Where(r => !r.IsCloud).Select(r => r.FullPath), StringComparer.OrdinalIgnoreCase);

            int added = 0, blocked = 0;
            foreach (var row in NwcExporter.BuildExportRows(paths))
            {
                // Add returns false both for a path already queued and for one repeated within the
                // new paths, so each path enters at most once.
                if (!already.Add(row.FullPath)) continue;

                // A row that cannot be exported is left unticked; the reason is on its Detail line.
                if (!Reachable(row))
                {
                    row.IsSelected = false;
                    blocked++;
                }
                _rows.Add(row);
                added++;
            }

            if (blocked > 0)
                Say("Added " + added + " model(s) — " + blocked + " left unticked (see Detail). " +
                    (added - blocked) + " ready to run.");
            NwcExporter.FillLinkTexts(_rows, null);
            Say(added == 0 ? "Nothing new to add." : "Added " + added + " model(s).");
            UpdateStatus();
        }

        private void AddCloud_Click(object sender, RoutedEventArgs e)
        {
            string ver = "";
            // The version string goes to CollectCloudExportRows; a failed read passes an empty
            // string.
            try { ver = _uiApp?.Application?.VersionNumber ?? ""; } catch { }

            List<NwcExportRow> found;
            Mouse.OverrideCursor = Cursors.Wait;
            // The finally block resets the wait cursor even when collecting throws; the exception
            // then leaves the click handler.
            try { found = NwcExporter.CollectCloudExportRows(ver); }
            finally { Mouse.OverrideCursor = null; }

            if (found.Count == 0)
            {
                MessageBox.Show("No ACC models were found in Revit's collaboration cache on this machine.\n\n" +
                                "The cache only knows cloud models that have been opened here, and Revit " +
                                "clears it from time to time. For a model that is not listed, use " +
                                "\"+ By GUID…\".",
                                "ACC cloud models",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // These keys carry no prefix because they are only compared with other cloud rows in
            // this method.
            var existing = new HashSet<string>(
                _rows.Where(r => r.IsCloud).Select(r => r.ProjectGuid + "|" + r.ModelGuid),
                StringComparer.OrdinalIgnoreCase);

            int added = 0;
            foreach (var row in found)
            {
                if (!existing.Add(row.ProjectGuid + "|" + row.ModelGuid)) continue;
                // Cached cloud models always start unticked, since the user picks which ones to
                // run.
                row.IsSelected = false;
                _rows.Add(row);
                added++;
            }
            NwcExporter.FillLinkTexts(_rows, null);
            Say(added == 0 ? "Those cloud models are already in the list."
                           : "Added " + added + " cached ACC model(s) — tick the ones to export.");
            UpdateStatus();
        }

        private void AddGuid_Click(object sender, RoutedEventArgs e)
        {
            // The dialog receives the current text of the ACC link box, which may be null.
            var dlg = new CloudGuidWindow(AccUrlBox?.Text) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // Builds the row from the region, both GUIDs and the display name the dialog returned.
            var row = NwcExporter.CreateCloudRow(
                dlg.Region, dlg.ProjectGuid, dlg.ModelGuid, dlg.DisplayName);

            // Duplicates are matched on exact, case-sensitive GUID equality here.
            if (_rows.Any(r => r.IsCloud && r.ProjectGuid == row.ProjectGuid && r.ModelGuid == row.ModelGuid))
            {
                Say("That cloud model is already in the list.");
                return;
            }

            _rows.Add(row);
            Say("Added " + row.FileName + ".");
            UpdateStatus();
        }

        private void FollowLinks_Click(object sender, RoutedEventArgs e)
        {
            // Starts from the rows highlighted in the grid, and falls back to the ticked rows only
            // when none are highlighted.
            var selected = FilesGrid.SelectedItems.Cast<NwcExportRow>().ToList();
            if (selected.Count == 0) selected = _rows.Where(r => r.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Select the model to start from — normally the federated or coordination model, the one that links everything else.\n\nAdd it first with \"+ ACC cloud models…\", \"+ By GUID / ACC link…\" or \"+ Local .rvt files…\".",
                                "Find linked models", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show("Read the links in " + selected.Count + " model(s) and add everything " +
                                "they point at?\n\n" +
                                "PELBEZA reads the link table off the closed file where it can. Where it " +
                                "cannot — which is usual for a cloud model — it opens the SEED once, in " +
                                "the background with every workset closed, and reads the links from it. " +
                                "The linked models themselves are not opened.\n\n" +
                                "It follows links of links, two levels deep.",
                                "Find linked models", MessageBoxButton.OKCancel, MessageBoxImage.Question)
                != MessageBoxResult.OK)
                return;

            // The cursor, dialog listener and failure handler are set up before any model is read
            // and undone in the finally block, so a throw cannot leave them active.
            Mouse.OverrideCursor = Cursors.Wait;
            HookDialogs();
            CloudModelHelper.RegisterFailureHandler();

            List<NwcExportRow> found;
            try
            {
                // The depth of 2 follows links of links and no further; the callback shows each
                // note and pumps so it paints before the long read starts.
                found = NwcExporter.ExpandWithLinkedModels(_uiApp.Application, selected, 2, note =>
                {
                    Say(note);      // shows which model is being read before the wait
                    Pump();
                });
            }
            catch (Exception ex)
            {
                // On failure nothing is added; the queue stays as it was.
                found = new List<NwcExportRow>();
                Say("Could not read the links: " + ErrorMessages.SummarizeException(ex));
            }
            finally
            {
                CloudModelHelper.UnregisterFailureHandler();
                UnhookDialogs();
                Mouse.OverrideCursor = null;
            }

            // Uses the same key shape as KeyOfRow, so it matches rows added by any other path.
            var already = new HashSet<string>(
                _rows.Select(r => r.IsCloud ? "cloud|" + r.ProjectGuid + "|" + r.ModelGuid : "file|" + r.FullPath),
                StringComparer.OrdinalIgnoreCase);

            int added = 0;
            foreach (var row in found)
            {
                string key = row.IsCloud
                    ? "cloud|" + row.ProjectGuid + "|" + row.ModelGuid
                    : "file|" + row.FullPath;
                if (!already.Add(key)) continue;
                // Same ticking rule as for the open model's links: reachable local rows ticked,
                // cloud rows left for the user.
                row.IsSelected = Reachable(row) && !row.IsCloud;
                _rows.Add(row);
                added++;
            }
            NwcExporter.FillLinkTexts(_rows, null);

            Say(added == 0
                ? "No new linked models found. Those models either link nothing, or everything they link is already listed."
                : "Added " + added + " linked model(s) — tick the cloud ones you want to export.");
            UpdateStatus();
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // Works on highlighted rows, not ticked ones; an empty highlight only prompts the
            // user.
            var picked = FilesGrid.SelectedItems.Cast<NwcExportRow>().ToList();
            if (picked.Count == 0) { Say("Select rows in the grid first."); return; }
            foreach (var r in picked) _rows.Remove(r);
            UpdateStatus();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Empties the whole queue with no confirmation.
            _rows.Clear();
            UpdateStatus();
        }

        private void BrowseOut_Click(object sender, RoutedEventArgs e)
        {
            // A FILE dialog on purpose: the file the user picks is ignored; its folder becomes
            // the output folder.
            var dlg = new OpenFileDialog
            {
                Title = "Pick ANY file in the folder the .nwc files should go INTO (the file itself is ignored)",
                Filter = "All files (*.*)|*.*",
                CheckFileExists = false,
                FileName = "select this folder",
                InitialDirectory = UserSettings.GetExistingDirectory("nwcOutFolder")
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // Only the folder of the chosen or typed name is kept; it is shown in the box and
                // stored for next time.
                string folder = System.IO.Path.GetDirectoryName(dlg.FileName);
                if (string.IsNullOrWhiteSpace(folder)) return;
                OutFolderBox.Text = folder;
                UserSettings.SetFilePath("nwcOutFolder", folder);
            }
            catch { }
        }
        #endregion

        #region Run

        /// <summary>
        /// Reads every option control once per run, so later edits in the window do not change a
        /// batch already under way.
        /// </summary>
        private NwcRunOptions BuildOptions()
        {
            double faceting;
            // A blank or unparsable value becomes 1.0. With the invariant culture "1,5" does not
            // parse and also gives 1.0, while "0.5" gives 0.5.
            if (!double.TryParse((FacetingBox.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out faceting))
                faceting = 1.0;

            return new NwcRunOptions
            {
                OutputFolder               = (OutFolderBox.Text ?? "").Trim(),
                FileSuffix                 = (SuffixBox.Text ?? "").Trim(),
                ViewMode                   = (NwcViewMode)Math.Max(0, ViewModeCombo.SelectedIndex),
                ViewName                   = (ViewNameBox.Text ?? "").Trim(),
                MatchViewNameContains      = ContainsCheck.IsChecked == true,
                HideAnnotation             = HideAnnotationCheck.IsChecked == true,
                HideCadImports             = HideCadCheck.IsChecked == true,
                HideRevitLinks             = HideLinksCheck.IsChecked == true,
                ViewTemplateName           = (ViewTemplateBox.Text ?? "").Trim(),
                SaveViewIntoModel          = SaveViewCheck.IsChecked == true,
                UseSharedCoordinates       = SharedCoordsCheck.IsChecked == true,
                ConvertElementProperties   = ElementPropsCheck.IsChecked == true,
                DivideFileIntoLevels       = DivideLevelsCheck.IsChecked == true,
                ExportElementIds           = ElementIdsCheck.IsChecked == true,
                ExportLinks                = ExportLinksCheck.IsChecked == true,
                ExportParts                = ExportPartsCheck.IsChecked == true,
                ExportRoomAsAttribute      = RoomAttrCheck.IsChecked == true,
                ExportRoomGeometry         = RoomGeomCheck.IsChecked == true,
                ExportUrls                 = ExportUrlsCheck.IsChecked == true,
                ConvertLights              = ConvertLightsCheck.IsChecked == true,
                ConvertLinkedCadFormats    = ConvertCadCheck.IsChecked == true,
                FindMissingMaterials       = MissingMaterialsCheck.IsChecked == true,
                FacetingFactor             = faceting,
                ParameterScope             = ParamScopeCombo.SelectedItem as string ?? "Elements",
                DetachWorkshared           = DetachCheck.IsChecked == true,
            };
        }

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            // While a batch runs, this button reads Stop and only sets the flag; it gets here
            // through the dispatcher pump between rows.
            if (_running)
            {
                _stopRequested = true;
                Say("Stopping after this model…");
                return;
            }

            // Ticked rows in queue order, which is the order they are exported in.
            var selected = _rows.Where(r => r.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Tick at least one model to export.", "Nothing to do",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var opt = BuildOptions();
            // Both checks run on the trimmed values BuildOptions produced, so text of only spaces
            // counts as empty.
            if (string.IsNullOrWhiteSpace(opt.OutputFolder))
            {
                MessageBox.Show("Choose the folder the .nwc files should go into.", "Nothing to do",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(opt.ViewName))
            {
                MessageBox.Show("Type the name of the 3D view to export from.", "Nothing to do",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Saved before the confirmation, so these values are kept even if the user then
            // cancels.
            UserSettings.SetValue("nwcViewName",     opt.ViewName);
            UserSettings.SetValue("nwcViewTemplate", opt.ViewTemplateName);
            UserSettings.SetFilePath("nwcOutFolder", opt.OutputFolder);

            // Each warning becomes its own paragraph, and any warning also switches the icon from
            // question to warning.
            int clouds = selected.Count(r => r.IsCloud);
            var notes = new List<string>();
            if (clouds > 0)
                notes.Add(clouds + " cloud model(s) will be downloaded from ACC if they are not already " +
                          "cached. That can take a while on a large model.");
            if (opt.SaveViewIntoModel)
                notes.Add("\"Keep the created view\" SAVES each non-workshared model. " +
                          "Workshared and cloud models are never saved — they export, but do not keep the view.");

            if (MessageBox.Show(
                    "Export " + selected.Count + " model(s) to .nwc?\n\n" +
                    "Into: " + opt.OutputFolder + "\n" +
                    "View: " + opt.ViewName + "\n" +
                    "Coordinates: " + (opt.UseSharedCoordinates ? "Shared" : "Internal") +
                    (notes.Count > 0 ? "\n\n" + string.Join("\n\n", notes) : "") +
                    "\n\nRevit opens each model in the background. Nothing appears on screen.",
                    "Navisworks Export", MessageBoxButton.OKCancel,
                    notes.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question)
                != MessageBoxResult.OK)
                return;

            RunBatch(selected, opt);
        }

        private void RunBatch(List<NwcExportRow> queue, NwcRunOptions opt)
        {
            // Sets the running state and turns the button into Stop before any export starts.
            _running = true;
            _stopRequested = false;
            RunButton.Content = "Stop";
            SetInputsEnabled(false);

            int done = 0, failed = 0, skipped = 0;

            HookDialogs();                          // close Revit's prompts for us
            CloudModelHelper.RegisterFailureHandler();

            try
            {
                // The loop runs on the calling thread; the window only stays live through Pump.
                for (int i = 0; i < queue.Count; i++)
                {
                    // Example: 5 queued and Stop clicked during the third, so the check at i = 3
                    // gives skipped 2 and rows 4 and 5 are marked Skipped.
                    if (_stopRequested)
                    {
                        skipped = queue.Count - i;
                        foreach (var r in queue.Skip(i)) r.Status = "Skipped";
                        break;
                    }

                    var row = queue[i];
                    // Clears the previous result fields, so a row that is run again shows no stale
                    // output.
                    row.Status = "Working…";
                    row.Detail = "";
                    row.ViewText = "";
                    row.OutputText = "";
                    Say("(" + (i + 1) + "/" + queue.Count + ") " + row.FileName);
                    try { FilesGrid.ScrollIntoView(row); } catch { }
                    // Lets Working… and the scroll repaint before the long export starts.
                    Pump();

                    try
                    {
                        // Each row's exception is caught here, so one failing model only marks
                        // that row and the batch moves on.
                        NwcExporter.ExportRow(_uiApp.Application, opt, row);
                        row.Status = "Done";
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
                CloudModelHelper.UnregisterFailureHandler();
                UnhookDialogs();
                _running = false;
                _stopRequested = false;
                RunButton.Content = "Run";
                SetInputsEnabled(true);
            }

            // The skipped count appears only when a stop actually skipped rows.
            Say("Finished — " + done + " exported, " + failed + " failed" +
                (skipped > 0 ? ", " + skipped + " skipped" : "") + ".");
            // Shows where the dialog log written during the batch can be found.
            HintText.Text = "Dialog log: " + CloudModelHelper.GetLogFilePath();
        }

        /// <summary>
        /// Locks queue edits and the view settings during a batch; RunButton is not in the list, so
        /// it stays clickable as Stop.
        /// </summary>
        private void SetInputsEnabled(bool on)
        {
            AddOpenButton.IsEnabled = on;
            AccUrlBox.IsEnabled = on;
            AddFilesButton.IsEnabled = on;
            AddFolderButton.IsEnabled = on;
            FollowLinksButton.IsEnabled = on;
            AddCloudButton.IsEnabled = on;
            AddGuidButton.IsEnabled = on;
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
            // The rest keep their own state; they are read only when Run is clicked.
            CloseButton.IsEnabled = on;
        }
        #endregion

        #region Revit dialogs
        /// <summary>
        /// Listens to Revit's dialogs while models are read or exported, so each one is logged
        /// and, when auto-dismiss is on, answered with OK.
        /// </summary>
        private void HookDialogs()
        {
            try
            {
                // Returns early when already hooked or there is no application, so the handler is
                // never attached twice.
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
                // Detaching only when hooked makes repeat calls, for example from OnClosed after a
                // batch, harmless.
                if (!_dialogHooked || _uiApp == null) return;
                _uiApp.DialogBoxShowing -= OnDialogBoxShowing;
                _dialogHooked = false;
            }
            catch { }
        }

        /// <summary>
        /// Takes the message text from a task dialog or message box event; any other kind of dialog
        /// is logged with an empty message.
        /// </summary>
        private void OnDialogBoxShowing(object sender, DialogBoxShowingEventArgs e)
        {
            string message = "";
            try
            {
                var td = e as TaskDialogShowingEventArgs;
                if (td != null) message = td.Message;
                else
                {
                    var mb = e as MessageBoxShowingEventArgs;
                    if (mb != null) message = mb.Message;
                }
            }
            catch { }

            // Every dialog is logged, whether or not it is then answered.
            CloudModelHelper.AppendLogEntry(e?.DialogId, message);

            // Auto-dismiss is ON by default, because these prompts block the whole application.
            // Unchecking it waits for the user to answer.
            try
            {
                // The checkbox is read at each dialog and is not locked by SetInputsEnabled, so
                // changing it mid-batch takes effect for the next prompt.
                if (AutoDismissCheck.IsChecked == true) e?.OverrideResult((int)TaskDialogResult.Ok);
            }
            catch { }
        }
        #endregion

        private void UpdateStatus()
        {
            // Does nothing until the constructor has finished.
            if (!_isInitialized) return;
            int ticked = _rows.Count(r => r.IsSelected);
            try
            {
                // Example: 4 rows with 3 ticked reads "4 model(s) · 3 ticked to run".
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
            // A failure to write the status line is ignored, so status messages never break the
            // caller.
            try { StatusText.Text = text; } catch { }
        }

        // The queue runs on the Revit main thread, which is busy for the whole of an export. Without
        // this pump the window cannot repaint between rows, so "Working…" is never shown. It is what
        // lets the user see which file is in flight.
        private void Pump()
        {
            try
            {
                // Invoking an empty delegate at Background priority returns only after
                // higher-priority work such as rendering and input has run, which is also how a
                // Stop click is handled mid-batch.
                Dispatcher.Invoke(new Action(delegate { }),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
            catch { }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Mid-batch this only asks the batch to stop; the window stays open.
            if (_running)
            {
                // Never close mid-batch: ask the batch to stop after the current model instead.
                _stopRequested = true;
                return;
            }
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Detaches from Revit's dialog event so a closed window stops receiving it; this does
            // nothing if the handler is not attached.
            UnhookDialogs();
            base.OnClosed(e);
        }
    }
}
