/*
 * Renames a Revit document's levels to a code-based naming standard through a WPF window. The
 * constructor adopts a naming schema if one resolves, fills the header boxes, binds the code
 * tables and loads one row per level. Rows flow through the shared LevelNamer: their names are
 * parsed into Building, Level Type and Floor codes, and RefreshPreview recomputes the proposed
 * names and counts after every edit. Sheet export and import move the code tables and per-level
 * codes through an Excel workbook. Apply renames the included rows in the model and keeps their
 * old names for a one-step Undo, and _loading and _isInitialized gate the handlers while controls
 * are being filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Alignment;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElementPlacement;
using PELBEZA.Models;
using Microsoft.Win32;

namespace PELBEZA.UI
{
    /// <summary>
    /// Rename levels to the standard, with the level itself able to supply its own codes.
    /// </summary>
    public partial class LevelNamingWindow : Window
    {
        /// <summary>
        /// _doc is null when no UIDocument is passed, and LoadRows, Apply_Click and Undo_Click each
        /// return early in that case.
        /// </summary>
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Instance used for building, parsing, proposing and renaming rows; the code tables
        /// themselves are reached through LevelNamer's static methods, not this instance.
        /// </summary>
        private readonly LevelNamer _service = new LevelNamer();
        private readonly LevelWorkbookExporter _sheetService = new LevelWorkbookExporter();

        /// <summary>
        /// Bound to LevelsGrid and replaced wholesale by LoadRows; every other handler edits rows
        /// in place, so each edit must be followed by RefreshPreview for proposals and counts to
        /// stay current.
        /// </summary>
        private List<LevelNameRow> _rows = new List<LevelNameRow>();
        /// <summary>
        /// Old names of the levels renamed by the last Apply; null before the first Apply and after
        /// Undo, and a second Apply replaces it, so only one step can be undone.
        /// </summary>
        private List<KeyValuePair<ElementId, string>> _undo;
        /// <summary>
        /// _isInitialized stays false until the constructor has filled the header boxes, and
        /// _loading is set only while RefreshCodeLists rebinds DefaultTypeCombo; Suppress combines
        /// both.
        /// </summary>
        private bool _loading;
        private bool _isInitialized;

        /// <summary>
        /// Set only by AdoptSchema when a schema loads; null otherwise, so the constructor falls
        /// back to saved user settings.
        /// </summary>
        private string _schemaInitiator;
        private string _schemaBuilding;
        private string _schemaNote;

        /// <summary>
        /// Kept across clicks and passed by ref to GridCheckBoxes.Toggle, which can change it.
        /// </summary>
        private LevelNameRow _tickAnchor;

        public LevelNamingWindow(UIDocument uidoc)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _uidoc = uidoc;
            _doc = uidoc?.Document;

            // Runs before the header boxes are filled so schema codes take precedence over saved
            // settings through the ?? below.
            AdoptSchema();

            // Any handler reacting to these assignments sees Suppress true, because _isInitialized
            // is still false, so nothing is written back to settings during start-up.
            InitiatorBox.Text = _schemaInitiator ?? UserSettings.GetValue("originator", "ORG");
            BuildingBox.Text  = _schemaBuilding  ?? UserSettings.GetValue("buildingCode", "BL01");
            RowBuildingBox.Text = BuildingBox.Text;

            // Must come before LoadRows, because DefaultLevelType reads DefaultTypeCombo, which is
            // empty until this binds it.
            RefreshCodeLists();

            _isInitialized = true;
            UpdateSheetStatus(null);

            LoadRows();
        }

        /// <summary>
        /// Adopt the levels naming schema, if one resolves, so the originator and building
        /// codes open pre-filled. No schema puts the built-in tables back.
        /// </summary>
        private void AdoptSchema()
        {
            // Any exception is swallowed, and the window then opens with the saved-setting
            // defaults and whatever tables LevelNamer already holds.
            try
            {
                NamingSchema schema = NamingSchemaStore.GetSchema(SchemaTarget.Levels);
                if (schema == null)
                {
                    // No schema for levels resets to the built-in tables, but a schema that fails
                    // to load returns below without resetting.
                    LevelNamer.ResetTables();
                    return;
                }

                string source;
                if (!LevelNamer.TryLoadSchema(schema, out source))
                    return;

                _schemaNote = source;
                // Segment 1 is looked up under either alias; a null result leaves the constructor
                // to use the saved originator.
                _schemaInitiator = LevelNamer.FindSegmentCode(schema, 1, new[] { "initiator", "originator" });
                _schemaBuilding = LevelNamer.FindSegmentCode(schema, 2, new[] { "building" });
            }
            catch { }
        }

        #region Header values

        /// <summary>
        /// Trimmed box text, so an empty box gives "" rather than the fallback; "ORG" and "BL01"
        /// apply only while the control itself is null.
        /// </summary>
        private string Initiator
        {
            get { return InitiatorBox != null ? (InitiatorBox.Text ?? "").Trim() : "ORG"; }
        }

        private string DefaultBuilding
        {
            get { return BuildingBox != null ? (BuildingBox.Text ?? "").Trim() : "BL01"; }
        }

        private string DefaultLevelType
        {
            get
            {
                LevelCodeRow sel = DefaultTypeCombo?.SelectedItem as LevelCodeRow;
                // "F.F.L." is used when nothing is selected, for example when the level type table
                // is empty.
                return sel != null ? sel.Code : "F.F.L.";
            }
        }

        /// <summary>
        /// Rebinds the codes grid and the three combos to the current tables and reselects each
        /// combo's previous code, compared case-insensitively, else the first row, else nothing
        /// when the table is empty; e.g. a previous "l01" reselects a new row coded "L01".
        /// </summary>
        private void RefreshCodeLists()
        {
            List<LevelCodeRow> floors = LevelNamer.GetCodeRows();
            List<LevelCodeRow> types = LevelNamer.GetKindRows();

            // Clearing ItemsSource first forces a rebind even when the tables return the same list
            // instance.
            CodesGrid.ItemsSource = null;
            CodesGrid.ItemsSource = floors;

            string keepFloor = (FloorCodeCombo.SelectedItem as LevelCodeRow)?.Code;
            FloorCodeCombo.ItemsSource = null;
            FloorCodeCombo.DisplayMemberPath = "DisplayText";
            FloorCodeCombo.ItemsSource = floors;
            FloorCodeCombo.SelectedItem = floors.FirstOrDefault(f => string.Equals(f.Code, keepFloor, StringComparison.OrdinalIgnoreCase)) ?? floors.FirstOrDefault();

            string keepType = (LevelTypeCombo.SelectedItem as LevelCodeRow)?.Code;
            LevelTypeCombo.ItemsSource = null;
            LevelTypeCombo.DisplayMemberPath = "DisplayText";
            LevelTypeCombo.ItemsSource = types;
            LevelTypeCombo.SelectedItem = types.FirstOrDefault(t => string.Equals(t.Code, keepType, StringComparison.OrdinalIgnoreCase)) ?? types.FirstOrDefault();

            // Only the default-type rebind is guarded, since DefaultType_Changed reacts to it;
            // callers run RefreshPreview themselves afterwards.
            _loading = true;

            string keepDefault = (DefaultTypeCombo.SelectedItem as LevelCodeRow)?.Code;
            DefaultTypeCombo.ItemsSource = null;
            DefaultTypeCombo.DisplayMemberPath = "DisplayText";
            DefaultTypeCombo.ItemsSource = types;
            DefaultTypeCombo.SelectedItem = types.FirstOrDefault(t => string.Equals(t.Code, keepDefault, StringComparison.OrdinalIgnoreCase)) ?? types.FirstOrDefault();

            _loading = false;
        }

        private bool Suppress { get { return !_isInitialized || _loading; } }

        #endregion

        #region Rows

        /// <summary>
        /// Re-reads every level from the document, discarding typed codes and tick states, then
        /// fills codes by parsing each name with the header defaults.
        /// </summary>
        private void LoadRows()
        {
            if (_doc == null) return;

            _rows = _service.GetLevelNameRows(_doc);
            _service.ApplyParsedNames(_rows, Initiator, DefaultBuilding, DefaultLevelType);

            LevelsGrid.ItemsSource = null;
            LevelsGrid.ItemsSource = _rows;
            RefreshPreview();
        }

        /// <summary>
        /// ComputeProposedNames sets each row's ProposedName, WillChange and StatusText, and the
        /// counts below read those fields; excluded rows count only in the total.
        /// </summary>
        private void RefreshPreview()
        {
            _service.ComputeProposedNames(_rows, Initiator);

            // The sample uses the first floor code in the table, or "GFL" when the table is empty.
            SampleText.Text = "e.g.  " + LevelNamer.JoinNameParts(Initiator, DefaultBuilding, DefaultLevelType,
                LevelNamer.GetCodeRows().Count > 0 ? LevelNamer.GetCodeRows()[0].Code : "GFL");

            // Example: 8 levels with 5 to rename, 2 already correct and 1 blank floor code gives
            // "8 level(s) · 5 will be renamed · 2 already correct · 1 with no floor code
            // (skipped)" and a button reading "Apply Names (5)".
            int willChange = _rows.Count(r => r.IsIncluded && r.WillChange && !ClashOrBlank(r));
            int unchanged  = _rows.Count(r => r.IsIncluded && !r.WillChange && !string.IsNullOrWhiteSpace(r.FloorCode));
            int noCode     = _rows.Count(r => r.IsIncluded && string.IsNullOrWhiteSpace(r.FloorCode));
            int clash      = _rows.Count(r => r.IsIncluded && IsClash(r));

            var parts = new List<string> { _rows.Count + " level(s)", willChange + " will be renamed" };
            if (unchanged > 0) parts.Add(unchanged + " already correct");
            if (noCode > 0)    parts.Add(noCode + " with no floor code (skipped)");
            if (clash > 0)     parts.Add(clash + " CLASHING — fix before applying");

            StatusText.Text = string.Join("  ·  ", parts);
            ApplyButton.Content = willChange > 0 ? "Apply Names (" + willChange + ")" : "Apply Names";

            // Makes the grid re-read every row after the in-place changes made above.
            LevelsGrid.Items.Refresh();
        }

        private static bool IsClash(LevelNameRow r)
        {
            // A clash is recognised by StatusText starting with "CLASH" or with the "DUPLICATE"
            // ComputeProposedNames writes (ordinal, case-sensitive), so this depends on its exact text.
            return r.StatusText != null && (r.StatusText.StartsWith("CLASH", StringComparison.Ordinal)
                || r.StatusText.StartsWith("DUPLICATE", StringComparison.Ordinal));
        }

        /// <summary>
        /// Rows that clash or have no floor code are left out of the "will be renamed" count.
        /// </summary>
        private static bool ClashOrBlank(LevelNameRow r)
        {
            return IsClash(r) || string.IsNullOrWhiteSpace(r.FloorCode);
        }

        #endregion

        #region Live updates

        /// <summary>
        /// The originator is saved on every keystroke, while the building code is saved only once
        /// it passes LooksLikeCode. Rows keep their own Building codes: the header building feeds
        /// the sample and later parses from Seed, Refresh, Import and Reset.
        /// </summary>
        private void StandardInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Suppress) return;

            UserSettings.SetOriginatorAndOwner(Initiator, null);
            if (LooksLikeCode(DefaultBuilding)) UserSettings.SetValue("buildingCode", DefaultBuilding);
            RefreshPreview();
        }

        /// <summary>
        /// Accepts 2 to 12 characters after trimming, each a letter, digit, '-' or '_'; e.g.
        /// "BL-01" passes, "A" is too short and "B L" fails on the space. char.IsLetterOrDigit also
        /// accepts non-ASCII letters.
        /// </summary>
        private static bool LooksLikeCode(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            if (s.Length < 2 || s.Length > 12) return false;

            foreach (char c in s)
                if (!char.IsLetterOrDigit(c) && c != '-' && c != '_') return false;

            return true;
        }

        private void DefaultType_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (Suppress) return;
            RefreshPreview();
        }

        private void LevelsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (Suppress) return;
            // CellEditEnding fires before the edited value reaches the row, so the refresh is
            // queued at Background priority to run after the commit.
            Dispatcher.BeginInvoke(new Action(RefreshPreview), System.Windows.Threading.DispatcherPriority.Background);
        }

        #endregion

        #region Selection

        private void LevelsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // When Toggle returns false the click is left to the grid's normal handling and there
            // is nothing to refresh.
            if (!GridCheckBoxes.Toggle(LevelsGrid, e, r => r.IsIncluded, (r, v) => r.IsIncluded = v, ref _tickAnchor))
                return;
            if (Suppress) return;
            RefreshPreview();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadRows();
        }

        private void Seed_Click(object sender, RoutedEventArgs e)
        {
            // With no rows yet there is nothing to overwrite, so this only reloads from the model.
            if (_rows.Count == 0) { LoadRows(); return; }

            MessageBoxResult answer = MessageBox.Show(
                "Work every level's codes out again from its name and elevation?\n\n" +
                "Anything you typed into the Building, Level Type or Floor columns is replaced.",
                "Seed from Model", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (answer != MessageBoxResult.OK) return;

            // Clear the codes so they are re-derived rather than kept.
            foreach (LevelNameRow r in _rows) { r.Building = null; r.LevelType = null; r.FloorCode = null; }
            _service.ApplyParsedNames(_rows, Initiator, DefaultBuilding, DefaultLevelType);
            RefreshPreview();
        }

        private void CheckAll_Click(object sender, RoutedEventArgs e) { SetIncluded(_rows, true); }
        private void UncheckAll_Click(object sender, RoutedEventArgs e) { SetIncluded(_rows, false); }

        private void CheckSelected_Click(object sender, RoutedEventArgs e) { SetIncluded(SelectedRows(), true); }
        private void UncheckSelected_Click(object sender, RoutedEventArgs e) { SetIncluded(SelectedRows(), false); }

        private void SetIncluded(IEnumerable<LevelNameRow> rows, bool value)
        {
            foreach (LevelNameRow r in rows) r.IsIncluded = value;
            RefreshPreview();
        }

        /// <summary>
        /// Grid highlight selection, which is separate from the IsIncluded ticks.
        /// </summary>
        private List<LevelNameRow> SelectedRows()
        {
            return LevelsGrid.SelectedItems.OfType<LevelNameRow>().ToList();
        }

        /// <summary>
        /// Writes the chosen floor code onto each highlighted row; if no code is selected, for
        /// example because the table is empty, it does nothing.
        /// </summary>
        private void SetFloorCode_Click(object sender, RoutedEventArgs e)
        {
            List<LevelNameRow> selected = SelectedRows();
            if (!Require(selected, "Set Floor Level")) return;

            LevelCodeRow pick = FloorCodeCombo.SelectedItem as LevelCodeRow;
            if (pick == null) return;

            foreach (LevelNameRow r in selected) r.FloorCode = pick.Code;
            RefreshPreview();
        }

        private void SetLevelType_Click(object sender, RoutedEventArgs e)
        {
            List<LevelNameRow> selected = SelectedRows();
            if (!Require(selected, "Set Level Type")) return;

            LevelCodeRow pick = LevelTypeCombo.SelectedItem as LevelCodeRow;
            if (pick == null) return;

            foreach (LevelNameRow r in selected) r.LevelType = pick.Code;
            RefreshPreview();
        }

        private void SetBuilding_Click(object sender, RoutedEventArgs e)
        {
            List<LevelNameRow> selected = SelectedRows();
            if (!Require(selected, "Set Building")) return;

            // Any non-blank trimmed text is accepted here; unlike the header box it is not checked
            // with LooksLikeCode.
            string code = (RowBuildingBox.Text ?? "").Trim();
            if (code.Length == 0)
            {
                MessageBox.Show("Type a building code first.", "Set Building", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            foreach (LevelNameRow r in selected) r.Building = code;
            RefreshPreview();
        }

        private bool Require(List<LevelNameRow> rows, string title)
        {
            if (rows.Count > 0) return true;
            MessageBox.Show("Select one or more levels in the grid first.", title, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        #endregion

        #region Sheet

        private void ExportSheet_Click(object sender, RoutedEventArgs e)
        {
            // Refreshes first so the rows written to the workbook carry current proposed names.
            RefreshPreview();

            SaveFileDialog dlg = new SaveFileDialog
            {
                Title = "Export Levels Naming Sheet",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = "PELBEZA_Level_Codes.xlsx"
            };

            string dir = UserSettings.GetExistingDirectory("exportDir");
            // An empty result leaves the dialog at its default folder.
            if (dir.Length > 0) dlg.InitialDirectory = dir;

            if (dlg.ShowDialog() != true) return;

            try
            {
                _sheetService.SaveWorkbook(dlg.FileName, Initiator, DefaultBuilding,
                    LevelNamer.GetCodeRows(), LevelNamer.GetKindRows(), _rows);

                // The saved path is offered again as the default file by ImportSheet_Click.
                UserSettings.SetFilePath("levelSheetPath", dlg.FileName);
                UpdateSheetStatus("Exported to " + System.IO.Path.GetFileName(dlg.FileName) + ".");

                MessageBox.Show(
                    "Wrote the levels sheet to:\n" + dlg.FileName + "\n\n" +
                    "'Levels Abbreviations' and 'Level Types' are the tabs that come back on Import.\n" +
                    "The 'Levels' tab holds this project's levels, so you can set the codes in Excel instead.",
                    "Levels sheet exported", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not write the sheet:\n" + ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The order is: replace the code tables, optionally take the initiator from the sheet
        /// title, rebind lists, re-parse rows against the new tables, then let ApplyLevelMap
        /// overwrite codes with the sheet's per-level values, so sheet values win over parsed ones.
        /// </summary>
        private void ImportSheet_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog { Title = "Import Levels Naming Sheet", Filter = "Excel Files (*.xlsx)|*.xlsx" };
            string saved = UserSettings.GetExistingFile("levelSheetPath");
            if (saved.Length > 0) dlg.FileName = saved;
            if (dlg.ShowDialog() != true) return;

            try
            {
                ImportBundle data = _sheetService.ReadLevelWorkbook(dlg.FileName);

                // An empty bundle changes nothing and shows its issues, or a generic message when
                // there are none.
                if (data.IsEmpty)
                {
                    MessageBox.Show(data.Issues.Count > 0 ? string.Join(Environment.NewLine, data.Issues) : "Nothing recognisable was found in that workbook.",
                        "Nothing imported", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                LevelNamer.ApplyLevelTaxonomy(data.LevelCodes, data.ExtraLevelCodes);

                if (!string.IsNullOrWhiteSpace(data.Title))
                    InitiatorBox.Text = data.Title.Trim();

                RefreshCodeLists();
                _service.ApplyParsedNames(_rows, Initiator, DefaultBuilding, DefaultLevelType);

                int matched = ApplyLevelMap(data);

                UserSettings.SetFilePath("levelSheetPath", dlg.FileName);

                var parts = new List<string> { data.LevelCodes.Count + " floor abbreviation(s)", data.ExtraLevelCodes.Count + " level type(s)" };
                // The per-level count is reported only when the workbook had a level table at all.
                if (data.SheetsByName.Count > 0) parts.Add(matched + " of " + data.SheetsByName.Count + " level row(s) matched this model");
                UpdateSheetStatus("Using " + System.IO.Path.GetFileName(dlg.FileName) + " — " + string.Join(", ", parts) + ".");

                RefreshPreview();

                string summary = "Imported:\n  " + string.Join("\n  ", parts);
                // Fewer matches than sheet rows means some sheet rows named levels not found in
                // this model.
                if (data.SheetsByName.Count > matched)
                    summary += "\n\nLevel rows that matched nothing in this model were ignored — the 'Levels' tab is matched on the level's CURRENT name.";
                if (data.Issues.Count > 0)
                    summary += "\n\nWarnings:\n" + string.Join("\n", data.Issues.Take(15));

                MessageBox.Show(summary, "Levels sheet imported", MessageBoxButton.OK, data.Issues.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not read the sheet:\n" + ex.Message, "Import failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copy the sheet's per-level values onto the matching model levels, matched on the
        /// level's CURRENT name. A blank value in the sheet leaves the level's own code alone.
        /// </summary>
        private int ApplyLevelMap(ImportBundle data)
        {
            int matched = 0;
            foreach (LevelNameRow r in _rows)
            {
                SheetInfo src;
                // Uses OriginalName, falling back to Name, with the lookup following the
                // dictionary's own key comparison. SheetInfo's Name, Path and Code carry building,
                // level type and floor code; e.g. a row with building "BL02", blank type and floor
                // "L01" sets Building and FloorCode and keeps the parsed LevelType.
                string key = r.OriginalName ?? r.Name;
                if (key == null || !data.SheetsByName.TryGetValue(key, out src)) continue;

                if (!string.IsNullOrWhiteSpace(src.Name)) r.Building  = src.Name.Trim();
                if (!string.IsNullOrWhiteSpace(src.Path)) r.LevelType = src.Path.Trim();
                if (!string.IsNullOrWhiteSpace(src.Code)) r.FloorCode = src.Code.Trim();
                matched++;
            }

            return matched;
        }

        /// <summary>
        /// Puts the built-in tables back and re-parses every row; the workbook path stays saved in
        /// settings.
        /// </summary>
        private void ResetCodes_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult answer = MessageBox.Show(
                "Stop using the imported abbreviation sheet and go back to PELBEZA's built-in codes?\n\n" +
                "Every level's Building, Level Type and Floor codes are worked out again from its " +
                "name and elevation — anything you typed is replaced. The file itself is not touched.",
                "Reset to built-in codes", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (answer != MessageBoxResult.OK) return;

            LevelNamer.ResetTables();
            RefreshCodeLists();
            _service.ApplyParsedNames(_rows, Initiator, DefaultBuilding, DefaultLevelType);
            UpdateSheetStatus("Using the built-in abbreviation table.");
            RefreshPreview();
        }

        /// <summary>
        /// First line is the schema target description plus any schema note; a non-blank text adds
        /// a second line, and null gives a single line.
        /// </summary>
        private void UpdateSheetStatus(string text)
        {
            string line = NamingSchemaStore.DescribeTarget(SchemaTarget.Levels);
            if (!string.IsNullOrWhiteSpace(_schemaNote)) line += "  ·  " + _schemaNote;
            if (!string.IsNullOrWhiteSpace(text)) line += "\n" + text;
            SheetStatusText.Text = line;
        }

        #endregion

        #region Apply

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) return;
            // Recomputed first so the clash check and the rename list reflect the latest edits.
            RefreshPreview();

            // Any included clashing row blocks the whole apply, while clashes on excluded rows do
            // not.
            if (_rows.Any(r => r.IsIncluded && IsClash(r)))
            {
                MessageBox.Show(
                    "Two or more levels resolve to the same name, and Revit requires level names to be unique.\n\n" +
                    "The clashing rows are marked in the Status column. Give one of them a different " +
                    "Building or Level Type, then apply.",
                    "Name clash", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Same filter as the "will be renamed" count; clashing rows are already ruled out by
            // the check above.
            List<LevelNameRow> toRename = _rows
                .Where(r => r.IsIncluded && r.WillChange && !string.IsNullOrWhiteSpace(r.FloorCode))
                .ToList();

            if (toRename.Count == 0)
            {
                MessageBox.Show("Nothing to rename — every included level is already correct, or has no floor code.",
                    "Level Naming", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string preview = string.Join(Environment.NewLine, toRename.Take(12).Select(r => "    " + r.Name + "   →   " + r.ProposedName));
            // Shows at most 12 renames; e.g. 15 gives 12 lines plus "… and 3 more".
            if (toRename.Count > 12) preview += Environment.NewLine + "    … and " + (toRename.Count - 12) + " more";

            MessageBoxResult answer = MessageBox.Show(
                "Rename " + toRename.Count + " level(s)?" + Environment.NewLine + Environment.NewLine + preview + Environment.NewLine + Environment.NewLine +
                "Views, elements and dimensions hosted on these levels are unaffected — only the level's name changes. " +
                "This is one Revit undo step, and Undo Rename here reverses it too.",
                "Apply Levels Naming Standard", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (answer != MessageBoxResult.OK) return;

            // Captured before renaming, from the names shown in the grid, so Undo restores these
            // exact names.
            List<KeyValuePair<ElementId, string>> previous = toRename.Select(r => new KeyValuePair<ElementId, string>(r.LevelId, r.Name)).ToList();
            List<(ElementId, string)> req = toRename.Select(r => (r.LevelId, r.ProposedName)).ToList();

            try
            {
                (int, List<string>) result = _service.RenameLevels(_doc, req);
                // Set only once RenameLevels returns; if it throws, the earlier undo set is kept.
                _undo = previous;

                UndoButton.IsEnabled = _undo.Count > 0;

                UserSettings.SetOriginatorAndOwner(Initiator, null);
                if (LooksLikeCode(DefaultBuilding)) UserSettings.SetValue("buildingCode", DefaultBuilding);

                // Reloads so the grid shows the new names; this also resets ticks and typed codes.
                LoadRows();

                // Item1 is the count renamed and Item2 the messages, of which at most 15 are
                // shown.
                string summary = "Renamed " + result.Item1 + " of " + toRename.Count + " level(s).";
                if (result.Item2.Count > 0)
                    summary += Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Item2.Take(15));

                MessageBox.Show(summary, "Level Naming", MessageBoxButton.OK, result.Item2.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The rename failed:\n" + ex.Message, "Level Naming", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null || _undo == null || _undo.Count == 0)
            {
                MessageBox.Show("Nothing to undo.", "Undo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MessageBoxResult answer = MessageBox.Show(
                "This will restore the original names for " + _undo.Count + " level(s). Continue?",
                "Confirm Undo", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;

            // Only names are restored; codes are re-derived by the LoadRows that follows.
            List<(ElementId, string)> req = _undo.Select(kv => (kv.Key, kv.Value)).ToList();

            try
            {
                (int, List<string>) result = _service.RenameLevels(_doc, req);

                // Cleared after a successful call, so the same undo cannot run twice.
                _undo = null;
                UndoButton.IsEnabled = false;
                LoadRows();

                string summary = "Restored " + result.Item1 + " level name(s).";
                if (result.Item2.Count > 0)
                    summary += Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Item2.Take(15));

                MessageBox.Show(summary, "Undo", MessageBoxButton.OK, result.Item2.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not undo:\n" + ex.Message, "Undo", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // The undo set lives only in this window, so it is gone once the window closes.
            Close();
        }
    }
}
