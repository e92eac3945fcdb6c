/*
 * Lets the user save the open Revit document's state to an .xlsx workbook, later compare the live
 * model against that workbook, and write recorded level and element positions back. The category
 * checkboxes, filled from the document, set the scope for all three steps, because Chosen() is
 * passed to every ModelAuditReport call. A compare stores its difference list and the workbook
 * path in _changes and _comparedAgainst, and Restore, Select and CSV export read them. Restore
 * therefore refuses to run until a compare has succeeded. After a restore the window compares
 * against the same file again to refresh the grid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using ElementPlacement;

namespace PELBEZA.UI
{
    /// <summary>
    /// Model Snapshot — undo the damage of an update pass.
    ///
    ///   1. Open your model.   2. Capture a snapshot (writes an .xlsx).   3. Run the update.
    ///   4. Open the snapshot and compare — it names every element that moved, every level
    ///      that moved, every deleted element, every level that disappeared, and every
    ///      broken connection.   5. "Restore positions" puts the coordinates back.
    /// </summary>
    public partial class ModelSnapshotWindow : Window
    {
        /// <summary>
        /// Kept for selecting elements in the Revit UI. _doc is taken from it and stays null when
        /// no UIDocument is given, in which case the category list stays empty.
        /// </summary>
        private readonly UIDocument _uidoc;
        private readonly Autodesk.Revit.DB.Document _doc;
        private readonly ObservableCollection<CategoryChoice> _categories = new ObservableCollection<CategoryChoice>();
        /// <summary>
        /// Replaced on every compare. Restore counts its kinds, Select reads the selected row, and
        /// the CSV export writes every row.
        /// </summary>
        private List<ModelAuditReport.DifferenceRecord> _changes = new List<ModelAuditReport.DifferenceRecord>();
        /// <summary>
        /// Set only after a compare returns no error. Restore reuses it both for the repair and for
        /// the follow-up compare.
        /// </summary>
        private string _comparedAgainst;

        public ModelSnapshotWindow(UIDocument uidoc)
        {
            InitializeComponent();
            Icon = (System.Windows.Media.ImageSource)AppIcon.Source;
            _uidoc = uidoc;
            _doc = uidoc?.Document;

            // The binding is set after loading, so the list shows the categories already gathered.
            if (_doc != null) LoadCategories();
            CategoryList.ItemsSource = _categories;
        }

        // Only categories that actually contain something in this model.
        private void LoadCategories()
        {
            // Keyed by category name, ignoring case, so the list comes out alphabetical with each
            // name once. The first element seen with a name decides its BuiltInCategory.
            var cats = new SortedDictionary<string, BuiltInCategory>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Only instances, not element types, are scanned. Elements with no Location are
                // skipped below.
                var all = new FilteredElementCollector(_doc).WhereElementIsNotElementType();
                foreach (var el in all)
                {
                    // With a per-element try, one element that throws is skipped without ending
                    // the scan. The outer try keeps whatever was gathered before a collector
                    // failure.
                    try
                    {
                        if (el.Location == null) continue;           // only placed elements
                        var cat = el.Category;
                        if (cat == null || string.IsNullOrWhiteSpace(cat.Name)) continue;
                        // The category's id value is cast straight to BuiltInCategory, which lines
                        // up with the enum for built-in categories.
                        var bic = (BuiltInCategory)(int)CategoryId(cat);
                        if (!cats.ContainsKey(cat.Name)) cats[cat.Name] = bic;
                    }
                    catch { }
                }
            }
            catch { }

            foreach (var kv in cats)
                _categories.Add(new CategoryChoice { Name = kv.Key, Category = kv.Value, IsChecked = false });
        }

        /// <summary>
        /// Reads ElementId.Value, the 64-bit form of the id.
        /// </summary>
        private static long CategoryId(Category cat)
        {
            return cat.Id.Value;
        }

        /// <summary>
        /// Returns ticked categories in list order. When nothing is ticked, export, compare and
        /// repair all receive an empty list.
        /// </summary>
        private List<BuiltInCategory> Chosen()
        {
            return _categories.Where(c => c.IsChecked).Select(c => c.Category).ToList();
        }

        private void AllCats_Click(object sender, RoutedEventArgs e) { SetAll(true); }
        private void NoCats_Click(object sender, RoutedEventArgs e) { SetAll(false); }

        /// <summary>
        /// CategoryChoice raises no change notifications, so setting IsChecked alone never reaches
        /// the checkboxes. That is why the list is rebound below.
        /// </summary>
        private void SetAll(bool on)
        {
            foreach (var c in _categories) c.IsChecked = on;
            // ← Without this the checkboxes look unchanged: rebinding the same collection
            //   object does not repaint — the list has to be told to build rows again.
            CategoryList.ItemsSource = null;
            CategoryList.ItemsSource = _categories;
        }

        // -------------------------------------------------------------- capture

        private void Capture_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Title = "Save model snapshot",
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                FileName = SuggestedName()
            };
            // A cancelled dialog returns false and a closed one returns null, so both abort before
            // anything is written.
            if (!dlg.ShowDialog().GetValueOrDefault()) return;

            // The wait cursor is cleared in finally, so it resets even if the export throws.
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            bool ok;
            ModelAuditReport.ExportSummary snap;
            string err;
            try
            {
                ok = ModelAuditReport.ExportWorkbook(_doc, Chosen(), dlg.FileName, out snap, out err);
            }
            finally { Mouse.OverrideCursor = null; }

            if (!ok) { MessageBox.Show(err, "Could not capture", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Only the file-name part of snap.Message is shown in the status line.
            StatusText.Text = $"Captured {snap.ElementCount} element(s), {snap.LevelCount} level(s), {snap.OpenEndCount} open end(s), {snap.WarningCount} warning(s) → {Path.GetFileName(snap.Message)}";

            MessageBox.Show(
                $"Snapshot saved.\n\n" +
                $"Elements  {snap.ElementCount}\nLevels    {snap.LevelCount}\n" +
                $"Open ends {snap.OpenEndCount}\nWarnings  {snap.WarningCount}\n\n" +
                $"Now do your update. When it is done, come back here and use \"Compare to snapshot\" against this file.",
                "PELBEZA — Model Snapshot", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// If reading Title throws, "Model" is used. Characters that are invalid in a file name
        /// become underscores, so "Tower:East" gives "Tower_East_snapshot_" plus the
        /// yyyy-MM-dd_HHmm stamp and ".xlsx".
        /// </summary>
        private string SuggestedName()
        {
            string title;
            try { title = _doc.Title; } catch { title = "Model"; }
            foreach (var c in Path.GetInvalidFileNameChars()) title = title.Replace(c, '_');
            return $"{title}_snapshot_{DateTime.Now:yyyy-MM-dd_HHmm}.xlsx";
        }

        // -------------------------------------------------------------- compare

        private void Compare_Click(object sender, RoutedEventArgs e)
        {
            var catsChosen = Chosen();

            // A ticked scope that differs from the capture scope makes out-of-scope elements look
            // deleted. Cancel stops here, before any file dialog opens.
            if (catsChosen.Count > 0)
            {
                var ok = MessageBox.Show(
                    $"{catsChosen.Count} categor{(catsChosen.Count == 1 ? "y is" : "ies are")} ticked.\n\n" +
                    "If the snapshot was captured with a DIFFERENT category scope than this, every element outside the categories ticked now " +
                    "will be reported as DELETED even though nothing happened to it.\n\n" +
                    "Continue only if you are comparing with the same scope the snapshot was captured with — " +
                    "press None above and try again to compare everything instead.",
                    "PELBEZA — Model Snapshot", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (ok != MessageBoxResult.OK) return;
            }

            var dlg = new OpenFileDialog
            {
                Title = "Open the snapshot taken before the update",
                Filter = "Excel Files (*.xlsx)|*.xlsx"
            };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;

            RunCompare(dlg.FileName);
        }

        /// <summary>
        /// Failure comes back through err, not an exception. On error, _comparedAgainst and the
        /// grid binding are left as they were.
        /// </summary>
        private void RunCompare(string snapshotPath)
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            string err;
            try
            {
                _changes = ModelAuditReport.CompareWorkbookToModel(_doc, snapshotPath, Chosen(), out err);
            }
            finally { Mouse.OverrideCursor = null; }

            if (!string.IsNullOrEmpty(err))
            {
                MessageBox.Show("Could not read that snapshot:\n\n" + err, "Compare failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            _comparedAgainst = snapshotPath;
            // Clearing and rebinding makes the grid build rows for the new list, since a List has
            // no change notifications.
            ChangesGrid.ItemsSource = null;
            ChangesGrid.ItemsSource = _changes;

            // Restore is enabled only for MOVED or LEVEL MOVED rows, the only kinds it puts back.
            ExportButton.IsEnabled = _changes.Count > 0;
            SelectButton.IsEnabled = _changes.Count > 0;

            int movable = _changes.Count(c => c.Kind == "MOVED");
            int levels  = _changes.Count(c => c.Kind == "LEVEL MOVED");
            RestoreButton.IsEnabled = (movable + levels) > 0;

            ResultHeaderText.Text = "WHAT CHANGED SINCE " + Path.GetFileName(snapshotPath).ToUpperInvariant();

            if (_changes.Count == 0)
            {
                StatusText.Text = "Nothing changed position, level or connection. The update was clean.";
                return;
            }

            // Kinds sort by their KindOrder rank, then by name. For example, 2 MOVED and 1 LEVEL
            // MOVED give "3 change(s) — 1 LEVEL MOVED · 2 MOVED" plus the level hint.
            var summary = _changes.GroupBy(c => c.Kind)
                                  .OrderBy(g => RankOfKind(g.Key)).ThenBy(g => g.Key, StringComparer.Ordinal)
                                  .Select(g => $"{g.Count()} {g.Key}");
            StatusText.Text = $"{_changes.Count} change(s) — " + string.Join(" · ", summary) +
                              (levels > 0 ? "   —  fix the level first: everything hosted on it moved with it." : "");
        }

        /// <summary>
        /// These strings must match the Kind values from the compare exactly, including the mixed
        /// case of "Level DELETED" and "Warnings up".
        /// </summary>
        private static readonly string[] KindOrder = {
            "LEVEL MOVED", "Level DELETED", "NEWLY DISCONNECTED", "LEVEL CHANGED", "MOVED", "DELETED", "Warnings up"
        };

        /// <summary>
        /// A kind not in the list ranks 7 (the array length), placing it after every listed kind.
        /// </summary>
        private static int RankOfKind(string kind)
        {
            int i = Array.IndexOf(KindOrder, kind);
            return i < 0 ? KindOrder.Length : i;
        }

        // -------------------------------------------------------------- restore

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            // Without a compared path there is no workbook to restore from.
            if (string.IsNullOrWhiteSpace(_comparedAgainst))
            {
                MessageBox.Show("Compare against a snapshot first, so you can see what would change.",
                    "Nothing to restore", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Counts are recomputed from the latest compare, not taken from the button state.
            int moved   = _changes.Count(c => c.Kind == "MOVED");
            int levels  = _changes.Count(c => c.Kind == "LEVEL MOVED");
            int deleted = _changes.Count(c => c.Kind == "DELETED");
            int newDis  = _changes.Count(c => c.Kind == "NEWLY DISCONNECTED");

            if (moved + levels == 0)
            {
                MessageBox.Show("Nothing has moved, so there is nothing to put back.", "Already correct", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var note = "";
            // With 2 deletions and no broken links, the prompt adds "This will NOT fix:" followed
            // by the one deleted-element line.
            if (deleted > 0) note += $"\n  · {deleted} deleted element(s) cannot be brought back";
            if (newDis > 0)  note += $"\n  · {newDis} broken connection(s) will not re-form on their own";

            var go = MessageBox.Show(
                $"Put back {levels} level(s) and {moved} element(s)?\n\n" +
                "Levels are restored first — everything hosted on a level comes back with it, so most of those elements " +
                "will already be right by the time they are checked.\n" +
                (note.Length > 0 ? "\nThis will NOT fix:" + note + "\n" : "") +
                "\nIt is one undo step if you change your mind.",
                "Restore positions", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (go != MessageBoxResult.OK) return;

            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            bool ok;
            ModelAuditReport.RepairLog result;
            string err;
            try
            {
                // Repairs from the compared workbook with the categories ticked now, so the scope
                // matches the compare only if the ticks are unchanged.
                ok = ModelAuditReport.RepairFromWorkbook(_doc, _comparedAgainst, Chosen(),
                                                         true, true,
                                                         out result, out err);
            }
            finally { Mouse.OverrideCursor = null; }

            // On failure nothing is summarised and no re-compare runs.
            if (!ok) { MessageBox.Show("The restore failed:\n\n" + err, "Restore", MessageBoxButton.OK, MessageBoxImage.Error); return; }

            // Only listed when something actually failed.
            string bad = result.GetMessages().Count > 0
                ? "\n\nCould not restore:\n  " + string.Join("\n  ", result.GetMessages()) +
                  (result.Failures > result.GetMessages().Count ? $"\n  … and {result.Failures - result.GetMessages().Count} more" : "")
                : "";

            // If Failures is 12 but 10 messages were returned, the text ends with "… and 2 more".
            MessageBox.Show(
                $"Levels put back    {result.LevelsFixed}\n" +
                $"Elements put back  {result.ElementsMoved}\n" +
                $"Already correct    {result.ElementsUnchanged}\n" +
                $"Could not restore  {result.Failures}" + bad +
                "\n\nCompare again to confirm.",
                "PELBEZA — Restore", MessageBoxButton.OK, MessageBoxImage.Information);

            // Show the post-restore state so the user can confirm the fix landed.
            RunCompare(_comparedAgainst);
        }

        // -------------------------------------------------------------- select + export

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            var change = ChangesGrid.SelectedItem as ModelAuditReport.DifferenceRecord;
            // A missing or non-positive ItemId counts as a row with no element to select.
            if (change == null || change.ItemId <= 0)
            {
                MessageBox.Show("Click a row with an element id first.", "Nothing selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // The id is cast to long for the 64-bit ElementId constructor.
                var id = new ElementId((long)change.ItemId);
                var res = ElementSelection.SelectElements(_uidoc, new List<ElementId> { id });
                StatusText.Text = res.Message;
                // A message box appears only when selection failed and nothing was shown.
                // Otherwise the status line alone reports the result.
                if (!res.Succeeded && res.Shown == 0)
                    MessageBox.Show(res.Message, "Not found", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not select it:\n\n" + ex.Message, "Select in Revit", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ExportReport_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Title = "Export the change report",
                Filter = "CSV Files (*.csv)|*.csv",
                FileName = "model_changes_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".csv"
            };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;

            try
            {
                // The header has seven columns, matching the seven fields joined for each row.
                var lines = new List<string> { "What happened,Id,Category,Type,Before,After,Moved_mm" };
                foreach (var c in _changes)
                    lines.Add(string.Join(",", new[]
                    {
                        Csv(c.Kind), c.ItemId.ToString(), Csv(c.Category), Csv(c.Name),
                        Csv(c.Before), Csv(c.After),
                        c.Difference > 0 ? c.Difference.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : ""
                    }));
                // Encoding.UTF8 writes a byte-order mark before the first line.
                File.WriteAllLines(dlg.FileName, lines, Encoding.UTF8);
                MessageBox.Show($"Wrote {_changes.Count:N0} change row(s) to:\n{dlg.FileName}", "PELBEZA — Model Snapshot", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not write the report:\n\n" + ex.Message, "PELBEZA — Model Snapshot", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Null becomes empty. A value containing a comma or quote is wrapped in quotes with inner
        /// quotes doubled, so a"b,c becomes "a""b,c".
        /// </summary>
        private static string Csv(string s)
        {
            s = s ?? "";
            return s.Contains(",") || s.Contains("\"") ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// A plain bindable row for the category list. Having no change notification is why SetAll
        /// rebinds the list.
        /// </summary>
        public class CategoryChoice
        {
            public string Name { get; set; }
            public BuiltInCategory Category { get; set; }
            public bool IsChecked { get; set; }
        }
    }
}
