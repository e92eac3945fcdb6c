using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Alignment;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;

namespace PELBEZA.UI
{
    /// <summary>
    /// Maps each material in the model to a short code used in type names.
    ///
    /// There is one row per material in the model, sorted by name. A material that
    /// already has a saved code shows it; any other gets a code guessed from its name,
    /// or XXXX when nothing matches.
    ///
    /// Save merges the codes into the schema file after asking first, keeping any
    /// entries for materials that aren't in the model.
    /// </summary>
    public partial class MaterialMappingWindow : Window
    {
        private readonly Document _doc;
        private readonly ObservableCollection<MaterialMapRow> _rows = new ObservableCollection<MaterialMapRow>();

        public List<string> CodeOptions { get; } = new List<string>();

        public MaterialMappingWindow(Document doc)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _doc = doc;
            // The editing ComboBox binds through the window's DataContext to reach CodeOptions, so
            // this must point at the window.
            DataContext = this;
            // CodeOptions is a plain List that raises no change notice, so it is filled once here
            // and never changed afterwards.
            CodeOptions.AddRange(MaterialLookup.GetDistinctCodes());
            Load();
        }

        private void Load()
        {
            // Unhooks and drops the rows of any earlier load before the list is rebuilt.
            foreach (var old in _rows)
            {
                old.PropertyChanged -= Row_PropertyChanged;
            }
            _rows.Clear();
            string path = NamingSchemaStore.SchemaPath();
            var existing = MaterialAliasWorkbook.ReadAliases(path);

            List<Material> materials;
            try
            {
                // Sorted case-insensitively here because the grid has column sorting turned off,
                // so this is the only order rows ever appear in.
                materials = new FilteredElementCollector(_doc).OfClass(typeof(Material))
                    .Cast<Material>()
                    .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                Notifier.ShowError("Material Mapping", "Could not read the model's materials.", ex, _doc);
                // A failed read leaves an empty list, so the window still opens and reports that
                // the model has no materials.
                materials = new List<Material>();
            }

            foreach (var m in materials)
            {
                // A null name becomes "", and Save skips blank names, so such a row is never
                // written to or removed from the file.
                string name = m.Name ?? "";
                string code;
                string detail;
                // A saved code always wins over a guess, even when the guess would now match the
                // standard.
                bool isMapped = existing.TryGetValue(name, out string saved);
                if (isMapped)
                {
                    code = saved;
                    detail = "you mapped it";
                }
                else
                {
                    code = MaterialLookup.ResolveMaterial(name);
                    // XXXX here is the same marker the status text and save summary tell the user
                    // about.
                    detail = code == "XXXX" ? "no match in the standard" : "matched the standard's name";
                }
                var row = new MaterialMapRow(m, code, isMapped, detail);
                row.PropertyChanged += Row_PropertyChanged;
                _rows.Add(row);
            }

            RowsGrid.ItemsSource = _rows;

            string file = "";
            // Any failure to get a file name leaves it empty, so the text falls back to the
            // no-schema message.
            try { file = Path.GetFileName(path); } catch { }
            SchemaText.Text = string.IsNullOrWhiteSpace(file)
                ? "No schema file loaded — mapping cannot be saved until you load one from the Naming Schema button."
                : $"Saving into {file} · {MaterialLookup.AliasCount} abbreviations available"
                  + (MaterialLookup.HasAliases ? " (from your schema)" : " (PELBEZA's built-in list)");
            // Save is enabled only when a schema path exists, because ReadAliases and WriteAliases
            // both work on that path.
            ApplyButton.IsEnabled = !string.IsNullOrWhiteSpace(path);
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            int total = _rows.Count;
            int attention = _rows.Count(r => r.NeedsAttention);
            StatusText.Text = total == 0
                ? "This model has no materials."
                : attention == 0
                    ? $"{total} material(s) — every one has a code."
                    : $"{total} material(s) · {attention} still need a code. Those show XXXX in any type name that uses them.";
        }

        private void OnlyUnresolved_Click(object sender, RoutedEventArgs e)
        {
            ApplyRowFilter();
        }

        /// <summary>
        /// The filtered view is a snapshot — built once, from the rows that meet the
        /// criteria at that moment. Nothing re-checks a row afterwards, so without this
        /// a filter that hides its last remaining problem leaves the grid looking clean
        /// until someone toggles it off and on again. Rerun wherever NeedsAttention can
        /// change.
        /// </summary>
        private void ApplyRowFilter()
        {
            bool unresolvedOnly = OnlyUnresolvedCheck.IsChecked == true;
            // The filtered collection holds the same row objects as _rows, so edits made while
            // filtered still reach _rows and are saved.
            RowsGrid.ItemsSource = unresolvedOnly
                ? new ObservableCollection<MaterialMapRow>(_rows.Where(r => r.NeedsAttention))
                : _rows;
        }

        /// <summary>
        /// Every code edit in the grid comes through here, so this is the one place
        /// that keeps the rows shown in step with NeedsAttention.
        /// </summary>
        private void Row_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other property changes are ignored, so a code edit that leaves NeedsAttention
            // unchanged neither recounts nor refilters.
            if (e.PropertyName != nameof(MaterialMapRow.NeedsAttention))
            {
                return;
            }
            UpdateStatus();
            ApplyRowFilter();
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            // When filtered, ItemsSource is the smaller snapshot, so its count gives how many rows
            // are shown and the rest are hidden.
            int shown = (RowsGrid.ItemsSource as System.Collections.ICollection)?.Count ?? _rows.Count;
            int hidden = _rows.Count - shown;
            var answer = MessageBox.Show(
                hidden > 0
                ? $"Clear the code on all {_rows.Count} materials, including the {hidden} hidden by the current filter?"
                : $"Clear the code on all {_rows.Count} materials?",
                "Clear all codes", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes) return;
            foreach (var r in _rows) r.Code = "";
            UpdateStatus();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Commits the row being edited and leaves edit mode, so a code typed and left
            // without pressing Enter or Tab is still counted rather than silently dropped.
            RowsGrid.CommitEdit(DataGridEditingUnit.Row, true);

            string path = NamingSchemaStore.SchemaPath();
            var before = MaterialAliasWorkbook.ReadAliases(path);

            // Starting from the file, not from _rows, so a code already there for a
            // material that isn't in the model is kept instead of quietly deleted.
            var merged = new Dictionary<string, string>(before, StringComparer.OrdinalIgnoreCase);

            int kept = 0, added = 0, changed = 0, removed = 0;
            foreach (var row in _rows)
            {
                // Blank names are skipped, so they are neither written nor counted.
                if (string.IsNullOrWhiteSpace(row.MaterialName))
                {
                    continue;
                }
                bool wasMapped = before.TryGetValue(row.MaterialName, out string previous);
                if (row.NeedsAttention)
                {
                    // A row that still needs a code removes its entry rather than writing it.
                    if (wasMapped)
                    {
                        merged.Remove(row.MaterialName);
                        removed++;
                    }
                    continue;
                }
                // merged ignores case, so a row whose name differs from a file entry only in case
                // overwrites that entry's value and keeps the file's spelling.
                merged[row.MaterialName] = row.Code;
                if (!wasMapped)
                {
                    added++;
                }
                else if (!string.Equals(previous, row.Code, StringComparison.OrdinalIgnoreCase))
                {
                    changed++;
                }
                else
                {
                    kept++;
                }
            }

            // Entries in the file for materials not in this model are carried over
            // untouched and counted as kept.
            int carried = before.Count - kept - changed - removed;

            // For example, with 10 entries in the file and 4 kept, 2 changed and 1 removed, the
            // other 3 belong to materials not in this model, so Kept shows 7.
            var answer = MessageBox.Show(
                $"Save to {Path.GetFileName(path)}?\n\n" +
                $"Kept: {kept + carried}   Added: {added}   Changed: {changed}   Removed: {removed}",
                "Save to schema file", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;

            if (!MaterialAliasWorkbook.WriteAliases(path, merged, out string err))
            {
                MessageBox.Show(err, "Could not save", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Reloads the schema file so the saved codes are picked up.
            string loadErr;
            NamingSchemaStore.TryLoad(NamingSchemaStore.SchemaPath(), out loadErr);
            NamingSchemaStore.SyncDictionaries();

            // This counts every row, including any hidden by the filter.
            int stillMissing = _rows.Count(r => r.NeedsAttention);
            MessageBox.Show(
                $"Saved {merged.Count} material code(s) into {Path.GetFileName(NamingSchemaStore.SchemaPath())}."
                + (added > 0 || changed > 0 ? $"\n\n{added} added, {changed} changed." : "")
                + (removed > 0 ? $"\n{removed} removed." : "")
                + (stillMissing > 0 ? $"\n\n{stillMissing} material(s) still have no code and will read XXXX." : "")
                + "\n\nReopen the naming window to see the new names.",
                "PELBEZA — Material Codes", MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateStatus();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
