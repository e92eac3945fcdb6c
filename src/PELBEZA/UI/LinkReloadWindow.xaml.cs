/*
 * Lets the user point the open Revit model's top-level links at new model files. Candidate models
 * are gathered from ACC folders or a local folder into a pool, matched to link rows by name or by
 * hand, and then the ticked rows are reloaded one at a time. The constructor loads the link rows
 * and recent folders. Each add handler fills _pool and re-runs MatchRowsToTargets over every row.
 * Run_Click revalidates the rows, asks for confirmation and saves a backup report, and only then
 * calls RunBatch. While a batch runs, the _running and _stopRequested flags turn Run and Close
 * into stop requests, and a DialogBoxShowing handler stays attached. All work runs on the UI
 * thread, so Pump lets the window repaint between steps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI.Events;
using Microsoft.Win32;
using PELBEZA.Models;
using Alignment;
using CadWallImport;
using Document = Autodesk.Revit.DB.Document;
using UIApplication = Autodesk.Revit.UI.UIApplication;

namespace PELBEZA.UI;


public partial class LinkReloadWindow : Window
{
    // An ACC pick expands into every folder under it. Stop at a reasonable size so a
    // click on the wrong folder can't leave us crawling thousands of them.
    private const int MaxFoldersPerAdd = 150;

    private readonly UIApplication _uiApp;
    private readonly Document _doc;
    /// <summary>
    /// LinksGrid is bound to this collection. Matching, ticking, restoring and reloading all change
    /// these same row objects.
    /// </summary>
    private readonly ObservableCollection<LinkReloadRow> _rows = new ObservableCollection<LinkReloadRow>();
    /// <summary>
    /// Candidate models from every folder added since the last clear. AddToPool keeps each Key only
    /// once, compared without case.
    /// </summary>
    private readonly ObservableCollection<LinkReloadTarget> _pool = new ObservableCollection<LinkReloadTarget>();
    /// <summary>
    /// Filtered, name-sorted view over _pool that PoolList shows. PoolFilter decides which targets
    /// it keeps.
    /// </summary>
    private readonly ICollectionView _poolView;

    /// <summary>
    /// Set at the end of the constructor. Handlers that fire while the window is still being built
    /// check it and return early.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Result of the last ACC validation. SetInputsEnabled reads it, so re-enabling after a run
    /// leaves ACC buttons off if they were off.
    /// </summary>
    private bool _accAvailable;
    /// <summary>
    /// True only inside RunBatch. While it is set, Run, Close and the window's close box only raise
    /// _stopRequested, which the loop checks before each link.
    /// </summary>
    private bool _running;
    private bool _stopRequested;
    /// <summary>
    /// Prevents OnDialogBoxShowing from being attached twice, or detached when it was never
    /// attached.
    /// </summary>
    private bool _dialogHooked;
    /// <summary>
    /// Count of nested links reported by CollectLinkRows. These links get no row and appear only in
    /// the status line.
    /// </summary>
    private int _nested;
    /// <summary>
    /// Number of folder adds since the last clear, shown in the pool count. An ACC add counts only
    /// after its read succeeds; a local add counts before its scan.
    /// </summary>
    private int _foldersAdded;

    public LinkReloadWindow(UIApplication uiApp, Document doc)
    {
        // The order matters. The pool view gets its filter and sort before PoolList binds to it,
        // and _isInitialized is set only after the links load, so UpdateStatus fills the counts
        // once with everything in place.
        InitializeComponent();
        Icon = AppIcon.Source;
        _uiApp = uiApp;
        _doc = doc;

        LinksGrid.ItemsSource = _rows;
        _poolView = CollectionViewSource.GetDefaultView(_pool);
        _poolView.Filter = PoolFilter;
        _poolView.SortDescriptions.Add(new SortDescription(nameof(LinkReloadTarget.Name), ListSortDirection.Ascending));
        PoolList.ItemsSource = _poolView;

        // Auto-answer is on by default. OnDialogBoxShowing reads this box each time a dialog
        // appears.
        AutoOkCheck.IsChecked = true;
        UpdateAccChip();
        RefreshRecent();
        LoadLinks();
        _isInitialized = true;
        UpdateStatus();
    }

    // ------------------------------------------------------------------ ACC

    private void UpdateAccChip()
    {
        // TryValidate reports whether the ACC browser can be used, plus a message. Even on
        // success, a non-empty message replaces the hint text.
        _accAvailable = AccTreeBrowser.TryValidate(out string why);
        if (_accAvailable)
        {
            AccChip.Background = new SolidColorBrush(Color.FromRgb(22, 38, 28));
            AccChip.BorderBrush = new SolidColorBrush(Color.FromRgb(62, 142, 90));
            AccChipText.Foreground = new SolidColorBrush(Color.FromRgb(155, 219, 176));
            AccChipText.Text = "ACC browser ready";
            if (why.Length > 0) HintText.Text = why;
        }
        else
        {
            // The failure branch changes only the chip's text and leaves its colours as they were.
            AccChipText.Text = "ACC browser unavailable";
            HintText.Text = why + " The local-folder route still works.";
        }

        BrowseAccButton.IsEnabled = _accAvailable;
        // This folder makes sense only when the open model is itself in the cloud.
        ThisFolderButton.IsEnabled = _accAvailable && IsCloudHost();
        AddRecentButton.IsEnabled = _accAvailable;
        AddUrlButton.IsEnabled = _accAvailable;
    }

    private bool IsCloudHost()
    {
        // Any exception while reading IsModelInCloud is treated as not in the cloud, so the button
        // stays off.
        try { return _doc != null && _doc.IsModelInCloud; } catch { return false; }
    }

    private void LoadLinks()
    {
        _rows.Clear();
        if (_doc == null) return;
        // Rows are rebuilt from the model each time, and _nested is set by the same call.
        foreach (var row in LinkReloadService.CollectLinkRows(_doc, out _nested))
            _rows.Add(row);
    }

    private void RefreshRecent()
    {
        RecentCombo.ItemsSource = LinkReloadService.LoadRecentFolders();
        // Preselects the first entry so Add recent works without opening the list. An empty list
        // leaves nothing selected.
        if (RecentCombo.Items.Count > 0) RecentCombo.SelectedIndex = 0;
    }

    /// <summary>Open the browser, over this window, and take the chosen folder.</summary>
    private void BrowseAcc_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new AccFolderPickerWindow { Owner = this };
        // Cancelling, closing the picker, or confirming with no folder all add nothing.
        if (dlg.ShowDialog() != true || dlg.ChosenFolder == null) return;
        AddAccFolder(dlg.ChosenFolder);
    }

    /// <summary>The folder the open model sits in — nothing to navigate for.</summary>
    private void ThisFolder_Click(object sender, RoutedEventArgs e)
    {
        // Busy returns null after reporting an error, so a failed lookup just stops here.
        var folder = Busy(() => AccTreeBrowser.FromDocument(_doc), "Finding this model's folder…");
        if (folder != null) AddAccFolder(folder);
    }

    /// <summary>Open one of the folders used before, with no browsing.</summary>
    private void AddRecent_Click(object sender, RoutedEventArgs e)
    {
        if (!(RecentCombo.SelectedItem is AccFolderRef chosen)) { Say("No recent folder chosen."); return; }
        var folder = Busy(
            () => AccTreeBrowser.CreateFolderNode(chosen.HubId, chosen.ProjectId, chosen.FolderId, chosen.Breadcrumb),
            "Opening " + chosen.Breadcrumb + "…");
        if (folder != null) AddAccFolder(folder);
    }

    /// <summary>A folder address pasted by the user.</summary>
    private void AddUrl_Click(object sender, RoutedEventArgs e)
    {
        // The parsed project Guid and folder URN are enough to open the folder. The hub id is
        // passed empty and no breadcrumb is given.
        if (!CloudModelHelper.TryParseCloudLink(AccUrlBox.Text, out Guid project, out string folderUrn, out _, out string why))
        {
            MessageBox.Show(why, "ACC folder address", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var folder = Busy(() => AccTreeBrowser.CreateFolderNode("", project.ToString(), folderUrn, null), "Opening the pasted folder…");
        if (folder != null) AddAccFolder(folder);
    }

    /// <summary>Walk one ACC folder and list what it holds.</summary>
    private void AddAccFolder(AccTreeNode folder)
    {
        bool sub = SubfoldersCheck.IsChecked == true;
        bool truncated = false;

        // The stop callback always answers false, so the walk runs until it finishes or hits the
        // cap. Each progress note is shown and the window repainted, since the UI thread stays
        // busy during the walk.
        var found = Busy(
            () => AccTreeBrowser.CollectReloadTargets(folder, sub, MaxFoldersPerAdd, () => false, note => { Say(note); Pump(); }, out truncated),
            "Reading " + folder.Breadcrumb + "…");
        // Null means Busy caught an error and already reported it. The folder is then neither
        // remembered nor counted.
        if (found == null) return;

        // Only folders that were read successfully go into the recent list. The list is reloaded
        // so the combo shows the new entry.
        LinkReloadService.RememberFolder(folder);
        RefreshRecent();
        _foldersAdded++;

        string cap = truncated
            ? " Stopped after " + MaxFoldersPerAdd + " folders — add a deeper folder for the rest."
            : "";
        AddToPool(found, folder.Breadcrumb, cap);
    }

    private void AddLocal_Click(object sender, RoutedEventArgs e)
    {
        string start = UserSettings.GetExistingDirectory("linkReloadLastLocal");
        // The file dialog is used to choose a folder. The user opens any file, or accepts the
        // placeholder name, and only the directory part of the result is kept.
        var dlg = new OpenFileDialog
        {
            Title = "Pick ANY file in the folder the new models are in",
            Filter = "Revit models (*.rvt)|*.rvt|All files (*.*)|*.*",
            Multiselect = false,
            CheckFileExists = false,                 // the name below is not a real file
            FileName = "select this folder",
            InitialDirectory = start
        };
        if (dlg.ShowDialog() != true) return;

        string folder;
        // A path that GetDirectoryName cannot handle simply ends the action.
        try { folder = System.IO.Path.GetDirectoryName(dlg.FileName); } catch { return; }
        if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder)) return;

        // The folder is remembered before the scan, so the next pick starts here even if reading
        // it fails.
        UserSettings.SetFilePath("linkReloadLastLocal", folder);
        _foldersAdded++;
        var found = Busy(() => LinkReloadService.ScanLocalTargets(folder, SubfoldersCheck.IsChecked == true), "Reading " + folder + "…");
        if (found != null) AddToPool(found, folder, "");
    }

    private void AddToPool(IEnumerable<LinkReloadTarget> found, string where, string extra)
    {
        // Duplicates are dropped by Key, ignoring case. Because known grows as targets are added,
        // this covers the existing pool and repeats within the new batch. Adding the same folder
        // twice adds 0 and says "No new models in …".
        var known = new HashSet<string>(_pool.Select(t => t.Key), StringComparer.OrdinalIgnoreCase);
        int added = 0;
        foreach (var target in found)
        {
            if (!known.Add(target.Key)) continue;
            _pool.Add(target);
            added++;
        }

        // Matching links back up needs the whole pool (a model can live in any folder added).
        int matchedBefore = _rows.Count(r => r.Target != null);
        LinkReloadService.MatchRowsToTargets(_rows, _pool);
        int matchedNow = _rows.Count(r => r.Target != null);

        Say((added == 0 ? "No new models in " + where + "." : "Added " + added + " model(s) from " + where + ".")
            + (matchedNow > matchedBefore ? " " + (matchedNow - matchedBefore) + " more link(s) matched by name." : "")
            + extra);
        UpdateStatus();
    }

    private void ClearPool_Click(object sender, RoutedEventArgs e)
    {
        _pool.Clear();
        _foldersAdded = 0;
        // Clearing the list drops the name matches too; links picked by hand stay.
        foreach (LinkReloadRow row in _rows)
        {
            // Hand-picked rows survive a clear, because their target does not depend on the pool.
            if (row.Match == LinkMatchKind.Picked) continue;
            row.Target = null;
            row.Match = LinkMatchKind.None;
            row.IsSelected = false;
            // A row that already holds a run result keeps its Detail, so the reason or error from
            // the last run stays visible.
            if (row.Result.Length == 0) row.Detail = "";
        }
        Say("List cleared.");
        UpdateStatus();
    }

    private bool PoolFilter(object o)
    {
        // Items that are not targets never show. An empty or blank filter shows every target.
        if (!(o is LinkReloadTarget t)) return false;
        string q = (PoolFilterBox?.Text ?? "").Trim();
        if (q.Length == 0) return true;
        // Matches the text anywhere in the name or the location, ignoring case.
        return t.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
               || t.Location.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void PoolFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skipped until construction ends, when the view and the counts are ready.
        if (!_isInitialized) return;
        // The view keeps its last filter result, so it must be refreshed to apply PoolFilter to
        // the new text.
        _poolView.Refresh();
        UpdatePoolCount();
    }

    private void Use_Click(object sender, RoutedEventArgs e) => UseSelected();
    private void PoolList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => UseSelected();

    /// <summary>Hand the highlighted model to the highlighted link.</summary>
    private void UseSelected()
    {
        if (!(PoolList.SelectedItem is LinkReloadTarget target))
        { Say("Select a model in the list on the right."); return; }

        var chosen = LinksGrid.SelectedItems.Cast<LinkReloadRow>().ToList();
        if (chosen.Count == 0)
        { Say("Select the link on the left that should point at " + target.Name + "."); return; }
        // A model can be linked only once, so each pick goes to exactly one row.
        if (chosen.Count > 1)
        { Say("Select ONE link — a model can be linked only once."); return; }

        LinkReloadRow row = chosen[0];
        row.Target = target;
        row.Match = LinkMatchKind.Picked;
        // A row that already points at this target is matched but left unticked, so Reload does
        // nothing for it.
        row.IsSelected = !LinkReloadService.IsSameLink(row, target);
        row.Result = "";
        row.Detail = row.IsSelected ? "" : "Already points there.";

        // Carry on down the list — usually the next job is the next link.
        LinkReloadRow next = _rows.SkipWhile(r => !ReferenceEquals(r, row)).Skip(1)
                                  .FirstOrDefault(r => r.Target == null)
                            ?? _rows.FirstOrDefault(r => r.Target == null);
        if (next != null)
        {
            LinksGrid.SelectedItem = next;
            // A failure to scroll is ignored, since the selection has already moved.
            try { LinksGrid.ScrollIntoView(next); } catch { }
        }

        Say(row.LinkName + " → " + target.Name);
        UpdateStatus();
    }

    private void LinksGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isInitialized) return;
        // Only a single selected row with no target gets the hint. Other selections leave the
        // status text unchanged.
        if (LinksGrid.SelectedItems.Count == 1 && LinksGrid.SelectedItem is LinkReloadRow row && row.Target == null)
            Say("Pick the new model for " + row.LinkName + " on the right, then press Use (or double-click it).");
    }

    private void RowCheck_Click(object sender, RoutedEventArgs e) => UpdateStatus();

    private void Rematch_Click(object sender, RoutedEventArgs e)
    {
        if (_pool.Count == 0) { Say("Add the folders the new models are in first."); return; }
        // Matches over the whole pool again. The return value is reported as the number of links
        // matched.
        int found = LinkReloadService.MatchRowsToTargets(_rows, _pool);
        Say(found == 0 ? "No more links match a model by name." : found + " link(s) matched by name.");
        UpdateStatus();
    }

    private void ClearMatch_Click(object sender, RoutedEventArgs e)
    {
        // Unlike ClearPool_Click, this also clears hand-picked matches and earlier run results on
        // the selected rows.
        var picked = LinksGrid.SelectedItems.Cast<LinkReloadRow>().ToList();
        if (picked.Count == 0) { Say("Select links in the grid first."); return; }
        foreach (LinkReloadRow row in picked)
        {
            row.Target = null;
            row.Match = LinkMatchKind.None;
            row.IsSelected = false;
            row.Result = "";
            row.Detail = "";
        }
        UpdateStatus();
    }

    /// <summary>Put back the paths saved by the earlier run.</summary>
    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        Dictionary<long, LinkReloadTarget> backup;
        string stamp;
        // LoadLatestReport returns the saved targets keyed by link type id, plus the stamp shown
        // in the confirmation.
        try { backup = LinkReloadService.LoadLatestReport(_doc, out stamp); }
        catch (Exception ex) { Say("Could not read the backup: " + ErrorMessages.SummarizeException(ex)); return; }

        // An empty backup means there is nothing to restore. The message shows the folder where
        // backups are looked for.
        if (backup.Count == 0)
        {
            MessageBox.Show("There is no backup of an earlier run for this model.\n\nBackups are kept in:\n" + LinkReloadService.GetCacheFolder(_doc),
                "Restore last run", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show(
            "Set " + backup.Count + " link(s) back to where they pointed before the last run?\n\n" +
            "From: " + stamp + "\n\n" +
            "Nothing changes until you press Reload.",
            "Restore last run", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        int set = 0;
        foreach (LinkReloadRow row in _rows)
        {
            // Only rows whose link type id is in the backup change; backup entries for links no
            // longer present are ignored. Restored rows are marked Picked, so clearing the pool
            // keeps them.
            if (!backup.TryGetValue(row.LinkTypeId, out LinkReloadTarget target)) continue;
            row.Target = target;
            row.Match = LinkMatchKind.Picked;
            row.IsSelected = !LinkReloadService.IsSameLink(row, target);
            row.Result = "";
            row.Detail = row.IsSelected ? "Back to where it pointed before." : "Already points there.";
            set++;
        }
        // Nothing is reloaded here. The rows are only set up for the next Run.
        Say(set + " link(s) set back. Press Reload to apply.");
        UpdateStatus();
    }

    // ------------------------------------------------------------------ run

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        // While a batch runs, this button reads Stop. A press only raises the flag, and the loop
        // halts before the next link.
        if (_running) { _stopRequested = true; Say("Stopping after this link…"); return; }
        if (_doc == null) return;

        var queue = _rows.Where(r => r.IsSelected).ToList();
        if (queue.Count == 0)
        {
            MessageBox.Show("Tick at least one link that has a new model.", "Nothing to do",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Re-run the checks now — the list may have been clicked since they were last run.
        var immovable = new List<LinkReloadRow>();
        int readOnlyCount = 0;
        int refusedCount = 0;
        foreach (LinkReloadRow row in queue)
        {
            // A valid row goes into immovable. A blocking result marks the row Skipped and counts
            // as read-only; any other failure marks it Refused.
            LinkReloadService.ValidationResult v = LinkReloadService.ValidateReload(_doc, row, _rows);
            row.Result = "";
            if (v.GetIsValid())
            {
                immovable.Add(row);
                row.Detail = "";
                continue;
            }
            row.Result = v.GetIsBlocking() ? "Skipped" : "Refused";
            row.Detail = v.GetMessage();
            if (v.GetIsBlocking()) readOnlyCount++; else refusedCount++;
        }

        if (immovable.Count == 0)
        {
            MessageBox.Show("None of the ticked links can be reloaded — the reason is on each row, under Detail.",
                "Nothing can run", MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateStatus();
            return;
        }

        // The match-kind counts are separate groups for the message. The cloud count is a separate
        // tally that overlaps them.
        int sameName = immovable.Count(r => r.Match == LinkMatchKind.SameName);
        int otherRev = immovable.Count(r => r.Match == LinkMatchKind.OtherRevision);
        int picked = immovable.Count(r => r.Match == LinkMatchKind.Picked);
        int acc = immovable.Count(r => r.Target != null && r.Target.IsCloud);

        var parts = new List<string>
        {
            "Reload " + immovable.Count + " link(s) from their new location?",
            "",
            "    " + sameName + " matched by exact name",
            "    " + otherRev + " same name, different revision",
            "    " + picked + " picked by you",
        };
        if (refusedCount + readOnlyCount > 0)
            parts.Add("    " + (refusedCount + readOnlyCount) + " ticked link(s) will not run (reason under Detail)");
        parts.Add("");
        parts.Add("Revit CLEARS UNDO for every reloaded link — Ctrl+Z cannot take this back. PELBEZA first " +
                  "saves where each link points now, and \"Restore last run\" puts them back.");
        if (acc > 0) parts.Add("\nACC models are downloaded as they load. A big set can take a while.");
        if (_doc.IsWorkshared) parts.Add("\nSynchronise afterwards so everyone gets the new paths.");

        if (MessageBox.Show(string.Join("\n", parts), "Reload Links From",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;

        string backup;
        // SaveReport records where the rows about to run point now, and returns the text later
        // shown as the backup location. It must succeed before any link is changed.
        try { backup = LinkReloadService.SaveReport(_doc, immovable); }
        catch (Exception ex)
        {
            // No backup, no run — the whole point of this tool is to be able to go back.
            MessageBox.Show("Could not save the backup of the current paths, so nothing was changed.\n\n" + ErrorMessages.SummarizeException(ex),
                "Reload Links From", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        RunBatch(immovable, backup);
    }

    private void RunBatch(List<LinkReloadRow> queue, string backup)
    {
        // The running state is set before anything else, so Stop and Close requests during the
        // loop are caught. The finally block always resets it.
        _running = true;
        _stopRequested = false;
        RunButton.Content = "Stop";
        SetInputsEnabled(false);
        bool unload = KeepUnloadedCheck.IsChecked == true;
        int done = 0, failed = 0, skipped = 0;
        // Dialogs raised during the reloads are logged, and answered when auto-OK is on, only
        // while the batch runs.
        HookDialogs();

        try
        {
            for (int i = 0; i < queue.Count; i++)
            {
                // A stop is checked between links, never during one. Every remaining row gets "Not
                // run" and counts as skipped. Example: a stop raised during link 3 of 5 is seen at
                // i = 3, which marks links 4 and 5 and sets skipped = 2.
                if (_stopRequested)
                {
                    foreach (LinkReloadRow row in queue.Skip(i)) { row.Result = "Not run"; row.Detail = "Stopped before this link."; }
                    skipped += queue.Count - i;
                    break;
                }

                LinkReloadRow link = queue[i];
                link.Result = "Working…";
                link.Detail = "";
                Say("(" + (i + 1) + "/" + queue.Count + ") " + link.LinkName + " → " + link.TargetText);
                try { LinksGrid.ScrollIntoView(link); } catch { }
                // Lets the grid and status redraw before the reload ties up the UI thread.
                Pump();

                // Checked again per link, because earlier reloads in this batch change the
                // document and the rows the check looks at.
                LinkReloadService.ValidationResult v = LinkReloadService.ValidateReload(_doc, link, _rows);
                if (!v.GetIsValid())
                {
                    link.Result = v.GetIsBlocking() ? "Skipped" : "Refused";
                    link.Detail = v.GetMessage();
                    failed++;
                    Pump();
                    continue;
                }

                try
                {
                    // A true result unticks the row, so a second run won't reload it again. A
                    // false result counts as not reloaded.
                    if (LinkReloadService.ReloadLink(_doc, link, unload)) { done++; link.IsSelected = false; }
                    else failed++;
                }
                catch (Exception ex)
                {
                    link.Result = "Failed";
                    link.Detail = ErrorMessages.SummarizeException(ex);
                    failed++;
                }
                Pump();
            }
        }
        finally
        {
            // Runs even if the loop throws, so the dialog handler is detached and the inputs come
            // back.
            UnhookDialogs();
            _running = false;
            _stopRequested = false;
            RunButton.Content = "Reload ticked links";
            SetInputsEnabled(true);
        }

        Say("Finished — " + done + " reloaded, " + failed + " not" + (skipped > 0 ? ", " + skipped + " not run" : "") + "."
            + (done > 0 ? (_doc.IsWorkshared ? " Synchronise to keep the new paths." : " Save to keep the new paths.") : ""));
        // After every run, the hint points at the backup and at the log of dialog messages.
        HintText.Text = "Backup of the old paths: " + backup + "\nRevit messages: " + CloudModelHelper.GetLogFilePath();
        UpdateStatus();
    }

    private void SetInputsEnabled(bool on)
    {
        // ACC buttons return only if the ACC check passed, and This folder also needs a cloud
        // model, the same rules as UpdateAccChip.
        BrowseAccButton.IsEnabled = on && _accAvailable;
        ThisFolderButton.IsEnabled = on && _accAvailable && IsCloudHost();
        AddRecentButton.IsEnabled = on && _accAvailable;
        AddUrlButton.IsEnabled = on && _accAvailable;
        RecentCombo.IsEnabled = on;
        AccUrlBox.IsEnabled = on;
        AddLocalButton.IsEnabled = on;
        SubfoldersCheck.IsEnabled = on;
        ClearPoolButton.IsEnabled = on;
        UseButton.IsEnabled = on;
        RematchButton.IsEnabled = on;
        ClearMatchButton.IsEnabled = on;
        RestoreButton.IsEnabled = on;
        KeepUnloadedCheck.IsEnabled = on;
        AutoOkCheck.IsEnabled = on;
        LinksGrid.IsEnabled = on;
        // Close is disabled during a run; the window's own close box is handled in OnClosing.
        CloseButton.IsEnabled = on;
    }

    // ------------------------------------------------------------------ dialogs

    private void HookDialogs()
    {
        try
        {
            if (_dialogHooked || _uiApp == null) return;
            // Task dialogs AND MessageBox-style dialogs. Without the
            // second one a reload stops on a box the grid cannot show.
            _uiApp.DialogBoxShowing += OnDialogBoxShowing;
            _dialogHooked = true;
        }
        catch { }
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
        // Only task dialogs and message boxes count as known. Other dialog kinds are logged with
        // an empty message and are never answered.
        string message = "";
        bool known = false;
        try
        {
            if (e is TaskDialogShowingEventArgs td)
            {
                message = td.Message;
                known = true;
            }
            else if (e is MessageBoxShowingEventArgs mb)
            {
                message = mb.Message;
                known = true;
            }
        }
        catch { }

        // Every dialog is logged, whether or not it gets answered. The log path is shown after the
        // run.
        CloudModelHelper.AppendLogEntry(e?.DialogId, message);

        // AutoOkCheck is disabled during a run, so its value stays fixed for the whole batch. Only
        // known dialogs are answered, with result 1.
        try { if (known && AutoOkCheck.IsChecked == true) e?.OverrideResult(1); }
        catch { }
    }

    // ------------------------------------------------------------------ helpers

    private T Busy<T>(Func<T> work, string note) where T : class
    {
        // Shows the note, repaints, and runs work on the UI thread under a wait cursor. Any
        // exception is summarised in the status and in a message box, then becomes null, which
        // callers treat as nothing to add. T must be a class so that null can carry the failure;
        // the cursor is reset either way.
        Say(note);
        Pump();
        Mouse.OverrideCursor = Cursors.Wait;
        try { return work(); }
        catch (Exception ex)
        {
            string why = ErrorMessages.SummarizeException(ex);
            Say(why);
            MessageBox.Show(why, "Reload Links From", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        finally { Mouse.OverrideCursor = null; }
    }

    private void UpdateStatus()
    {
        if (!_isInitialized) return;
        int with = _rows.Count(r => r.Target != null);
        int ticked = _rows.Count(r => r.IsSelected);
        try
        {
            // Produces one of three texts: no rows but nested links, no links at all, or counts.
            // Example: 4 rows, 1 nested, 2 with targets and 1 ticked gives "4 link(s) · 1 nested
            // (they follow their parent) · 2 with a new model · 1 ticked".
            LinksCountText.Text = _rows.Count == 0
                ? (_nested > 0 ? "No top-level links (" + _nested + " nested)." : "This model has no Revit links.")
                : _rows.Count + " link(s)" + (_nested > 0 ? " · " + _nested + " nested (they follow their parent)" : "")
                  + " · " + with + " with a new model · " + ticked + " ticked";
        }
        catch { }
        UpdatePoolCount();
    }

    private void UpdatePoolCount()
    {
        try
        {
            // Counting through the view gives the number that pass the filter. "shown" is added
            // only when the filter hides something.
            int shown = _poolView.Cast<object>().Count();
            PoolCountText.Text = _pool.Count == 0
                ? "Nothing listed yet."
                : _pool.Count + " model(s) from " + _foldersAdded + " folder(s)"
                  + (shown != _pool.Count ? " · " + shown + " shown" : "")
                  + " · double-click one to use it";
        }
        catch { }
    }

    private void Say(string text)
    {
        try { StatusText.Text = text; } catch { }
    }

    private void Pump()
    {
        // An empty action invoked at Background priority returns only after the higher-priority
        // work queued before it, such as input and rendering, has run. This lets the window
        // repaint in the middle of an operation.
        try { Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { })); }
        catch { }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // During a run, Close only asks the loop to stop. The window stays open until the run
        // ends.
        if (_running) { _stopRequested = true; return; }
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing during a batch is cancelled and turned into a stop request, so the user has to
        // close again after the run ends.
        if (_running) { _stopRequested = true; e.Cancel = true; }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Makes sure the dialog handler is not left attached to the application after the window
        // is gone.
        UnhookDialogs();
        base.OnClosed(e);
    }
}
