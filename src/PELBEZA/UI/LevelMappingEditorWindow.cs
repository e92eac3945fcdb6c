using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PELBEZA.UI
{
    // One row of a level mapping: the Revit level name and the abbreviation the disciplines use.
    public class LevelMappingRow
    {
        public string LevelName { get; set; }
        public string Abbreviation { get; set; }
    }

    // Editable grid over a level -> abbreviation dictionary: add, edit and remove
    // rows, then Save.
    public partial class LevelMappingEditorWindow : Window
    {
        private readonly ObservableCollection<LevelMappingRow> _rows;

        /// <summary>
        /// Null until Save succeeds.
        /// </summary>
        public Dictionary<string, string> UpdatedMappings { get; private set; }

        public LevelMappingEditorWindow(Dictionary<string, string> existing)
        {
            InitializeComponent();
            Icon = AppIcon.Source;

            _rows = new ObservableCollection<LevelMappingRow>();
            foreach (var kvp in existing ?? new Dictionary<string, string>())
            {
                _rows.Add(new LevelMappingRow { LevelName = kvp.Key, Abbreviation = kvp.Value });
            }

            MappingGrid.ItemsSource = _rows;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Pushes a cell still being edited into its bound row, so text typed just before
            // pressing Save or Enter is included in the checks below.
            MappingGrid.CommitEdit(DataGridEditingUnit.Row, true);

            // Keep only rows with both a level name and an abbreviation
            var valid = _rows
                .Where(row => !string.IsNullOrWhiteSpace(row.LevelName) &&
                              !string.IsNullOrWhiteSpace(row.Abbreviation))
                .ToList();

            // Level names are the dictionary keys — every level must be unique
            var dupes = valid
                .GroupBy(row => row.LevelName.Trim(), System.StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .ToList();
            // Names match after trimming and ignoring case, so "Level 1" and "level 1 " clash.
            // Only the first ten clashing names are listed.
            if (dupes.Count > 0)
            {
                MessageBox.Show(
                    "These level names are used by more than one row:\n\n" +
                    string.Join("\n", dupes.Take(10)
                        .Select(g => $"  {g.Key}  ×{g.Count()}")) +
                    "\n\nLevel names must be unique — fix them before saving.",
                    "Duplicate level names", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Leaves the dialog open and UpdatedMappings unset, so the rows can be corrected.
                return;
            }

            UpdatedMappings = new Dictionary<string, string>();
            foreach (var row in valid)
            {
                // Keys are already unique here, so no row overwrites another.
                UpdatedMappings[row.LevelName.Trim()] = row.Abbreviation.Trim();
            }

            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
