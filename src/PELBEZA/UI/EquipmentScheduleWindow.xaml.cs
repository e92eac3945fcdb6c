/*
 * Lets the user pick an .xlsx workbook, reads it into a set of schedule definitions through the
 * importer, and shows the chosen sheet's columns in a grid for ticking. The preview and status
 * text are rebuilt from the current definition after each change. Build gathers the ticked
 * columns, rejects parameter names that clash, packs the window's choices into a FilterOptions,
 * asks for confirmation, and hands the result to the exporter. It then reports the counts from the
 * returned ElementGroup and selects the returned element. The _isInitialized flag holds back
 * sheet-change handling while the combo's items are being replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Alignment;
using ElementPlacement;
using PELBEZA.Models;

namespace PELBEZA.UI
{
    /// <summary>
    /// Builds a Revit schedule from a manufacturer's equipment-schedule
    /// workbook: one parameter per ticked column, each row's values
    /// written onto the matching placed equipment, and a schedule view.
    /// </summary>
    public partial class EquipmentScheduleWindow : Window
    {
        /// <summary>
        /// Null when the window is opened without a UIDocument; _doc is then null as well, and
        /// Build_Click returns without doing anything.
        /// </summary>
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly ScheduleImporter _reader = new();
        private readonly ScheduleExporter _builder = new();

        /// <summary>
        /// All schedules read from the last workbook; replaced on each successful read, while a
        /// failed or empty read leaves the previous set in place.
        /// </summary>
        private EquipmentScheduleSet? _set;
        /// <summary>
        /// The schedule of the selected sheet, whose columns the grid edits in place and which
        /// Build_Click exports.
        /// </summary>
        private EquipmentScheduleDef? _current;
        private bool _isInitialized;
        /// <summary>
        /// Passed by reference to GridCheckBoxes.Toggle, which keeps it across clicks.
        /// </summary>
        private ScheduleColumn? _tickAnchor;

        /// <summary>The categories a manufacturer schedule is usually about.</summary>
        private static readonly (string Label, BuiltInCategory Bic)[] Categories =
        {
            ("Mechanical Equipment", BuiltInCategory.OST_MechanicalEquipment),
            ("Electrical Equipment", BuiltInCategory.OST_ElectricalEquipment),
            ("Plumbing Fixtures", BuiltInCategory.OST_PlumbingFixtures),
            ("Air Terminals", BuiltInCategory.OST_DuctTerminal),
            ("Specialty Equipment", BuiltInCategory.OST_SpecialityEquipment),
            ("Generic Models", BuiltInCategory.OST_GenericModel),
        };

        /// <summary>The parameter that unit rows are matched against.</summary>
        private static readonly (string Label, BuiltInParameter Bip)[] KeyParameters =
        {
            ("Mark  (instance)", BuiltInParameter.ALL_MODEL_MARK),
            ("Type Mark  (type)", BuiltInParameter.ALL_MODEL_TYPE_MARK),
        };

        /// <summary>
        /// Fills both combos and the shared-file box, then sets _isInitialized before the first
        /// UpdatePreview, which shows the "read a workbook" prompt because _current is still null.
        /// </summary>
        public EquipmentScheduleWindow(UIDocument uidoc)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _uidoc = uidoc;
            _doc = uidoc?.Document;

            CategoryCombo.ItemsSource = Categories.Select(c => c.Label).ToList();
            CategoryCombo.SelectedIndex = 0;
            KeyParamCombo.ItemsSource = KeyParameters.Select(k => k.Label).ToList();
            KeyParamCombo.SelectedIndex = 0;

            UserSettings.GetExistingFile("codeSheetPath");

            SharedFileBox.Text = SafeSharedFile();

            _isInitialized = true;
            UpdatePreview();
        }

        /// <summary>
        /// Returns an empty string when there is no document or when reading the application's
        /// shared-parameter filename throws, so the window still opens.
        /// </summary>
        private string SafeSharedFile()
        {
            try { return _doc?.Application?.SharedParametersFilename ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// A combo's SelectedIndex is -1 when nothing is selected; Math.Max turns that into 0, so
        /// the first entry of the array is used instead of an out-of-range read.
        /// </summary>
        private BuiltInCategory SelectedCategory =>
            Categories[Math.Max(0, CategoryCombo.SelectedIndex)].Bic;
        private BuiltInParameter SelectedKeyParameter =>
            KeyParameters[Math.Max(0, KeyParamCombo.SelectedIndex)].Bip;

        // -------------------------------------------------------------
        //  Select + read
        // -------------------------------------------------------------

        private void ReadWorkbook_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Read an equipment schedule workbook",
                Filter = "Excel Files (*.xlsx)|*.xlsx",
            };
            // Starts the dialog in the folder stored under "exportDir", which is the folder of the
            // last workbook read successfully.
            string dir = UserSettings.GetExistingDirectory("exportDir");
            if (dir.Length > 0) dlg.InitialDirectory = dir;
            if (dlg.ShowDialog() != true) return;

            try
            {
                _set = _reader.ImportWorkbook(dlg.FileName);
                // An import that yields null or no schedules keeps the old set and the current
                // sheet, and only shows the warning.
                if (_set == null || _set.Schedules.Count == 0)
                {
                    MessageBox.Show(
                        "No schedule table was found in that workbook.\n\n" +
                        "PELBEZA looks for a title row, a banded header, then " +
                        "data — the layout a manufacturer's equipment " +
                        "schedule uses.",
                        "Nothing found",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Replacing ItemsSource and setting SelectedIndex would fire Sheet_Changed partway
                // through; the flag mutes it, and ShowSelected runs once explicitly after the file
                // label is set.
                _isInitialized = false;
                // Each entry reads as the sheet name plus counts, e.g. "Pumps   (7 cols, 12
                // rows)", in the same order as _set.Schedules, so a combo index is also a schedule
                // index.
                SheetCombo.ItemsSource = _set.Schedules
                    .Select(s => s.SourceSheet + "   (" +
                                 s.Columns.Count + " cols, " +
                                 s.Rows.Count + " rows)")
                    .ToList();
                SheetCombo.SelectedIndex = 0;
                _isInitialized = true;

                FileText.Text = Path.GetFileName(dlg.FileName) + " — " +
                                _set.Schedules.Count + " sheet(s)";
                UserSettings.SetValue("exportDir", System.IO.Path.GetDirectoryName(dlg.FileName));

                ShowSelected();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not read that workbook:\n" + ex.Message,
                    "Read failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Sheet_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            ShowSelected();
        }

        /// <summary>
        /// Does nothing unless the combo index points inside _set.Schedules.
        /// </summary>
        private void ShowSelected()
        {
            if (_set == null || SheetCombo.SelectedIndex < 0 ||
                SheetCombo.SelectedIndex >= _set.Schedules.Count)
                return;

            _current = _set.Schedules[SheetCombo.SelectedIndex];
            // Clearing ItemsSource first makes the grid bind again even when the same column list
            // is assigned a second time.
            ColumnsGrid.ItemsSource = null;
            ColumnsGrid.ItemsSource = _current.Columns;

            // Falls back to the sheet name when the schedule has no title.
            ScheduleNameBox.Text = _current.Title ?? _current.SourceSheet;
            // Build stays disabled for a schedule that IsUsable reports as unusable.
            BuildButton.IsEnabled = _current.IsUsable;
            UpdatePreview();
        }

        private void ColumnsGrid_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Toggle reports whether a tick changed; only then is the preview redrawn.
            if (GridCheckBoxes.Toggle(
                    ColumnsGrid, e,
                    c => c.IsIncluded, (c, v) => c.IsIncluded = v,
                    ref _tickAnchor))
                UpdatePreview();
        }

        // -------------------------------------------------------------
        //  Preview
        // -------------------------------------------------------------

        private void UpdatePreview()
        {
            if (_current == null)
            {
                PreviewText.Text = "";
                StatusText.Text = "Read a schedule workbook to start.";
                return;
            }

            int kept = _current.Columns.Count(c => c.IsIncluded);
            string key = _current.KeyColumn == null ? "(none)" : _current.KeyColumn.Heading;
            // Takes the first six rows and then drops blank keys, so fewer than six units can be
            // listed even when more rows exist.
            var keys = _current.Rows.Take(6)
                                .Select(r => r.Key)
                                .Where(k => !string.IsNullOrWhiteSpace(k))
                                .ToList();
            // The " …" suffix is added when there are more than six rows, e.g. 10 rows show up to
            // six keys followed by " …".
            PreviewText.Text =
                "Sheet: " + _current.SourceSheet + "\n" +
                "Key column: " + key + "\n" +
                "Units: " + string.Join(", ", keys) +
                (_current.Rows.Count > 6 ? " …" : "") + "\n\n" +
                "Each unit needs a placed family instance whose Mark " +
                "matches, or its row has nothing to write to.";
            // E.g. "10 row(s)  ·  4 of 7 column(s) ticked", followed by at most two of the
            // schedule's warnings.
            StatusText.Text =
                _current.Rows.Count + " row(s)  ·  " +
                kept + " of " + _current.Columns.Count + " column(s) ticked";

            foreach (string w in _current.Warnings.Take(2))
                StatusText.Text += "  ·  " + w;
        }

        private void CheckAll_Click(object sender, RoutedEventArgs e) => SetAll(true);
        private void UncheckAll_Click(object sender, RoutedEventArgs e) => SetAll(false);

        private void SetAll(bool value)
        {
            if (_current == null) return;
            foreach (var c in _current.Columns) c.IsIncluded = value;
            // The columns were changed directly on the model, so the grid is refreshed to redraw
            // the checkboxes.
            ColumnsGrid.Items.Refresh();
            UpdatePreview();
        }

        /// <summary>Unticks every column with no data.</summary>
        private void UncheckEmpty_Click(object sender, RoutedEventArgs e)
        {
            if (_current == null) return;
            int dropped = 0;
            // FilledCount of zero means the column has no data; columns that have data keep
            // whatever tick they had.
            foreach (var c in _current.Columns.Where(c => c.FilledCount == 0))
            {
                c.IsIncluded = false;
                dropped++;
            }
            ColumnsGrid.Items.Refresh();
            UpdatePreview();
            // Overwrites the summary UpdatePreview just wrote; the row and column counts return on
            // the next preview update.
            StatusText.Text = dropped + " empty column(s) unticked.";
        }

        // -------------------------------------------------------------
        //  Build
        // -------------------------------------------------------------

        private void BrowseSharedFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select your shared parameter file",
                Filter = "Shared parameter file (*.txt)|*.txt",
            };
            if (dlg.ShowDialog() != true) return;
            SharedFileBox.Text = dlg.FileName;
            // Choosing a file also selects the store-in-user option, which Build_Click turns into
            // ToneMode.Compact.
            StoreUserRadio.IsChecked = true;
        }

        private void Build_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null || _current == null) return;

            // Only the ticked columns become parameters.
            var kept = _current.Columns.Where(c => c.IsIncluded).ToList();
            if (kept.Count == 0)
            {
                MessageBox.Show(
                    "Tick at least one column first.",
                    "Nothing to build",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Names are grouped without regard to case, so "Flow" and "FLOW" count as the same
            // name and block the build.
            var dupes = kept.GroupBy(c => c.ParameterName,
                                     StringComparer.OrdinalIgnoreCase)
                            .Where(g => g.Count() > 1)
                            .ToList();
            if (dupes.Count > 0)
            {
                MessageBox.Show(
                    "Two columns want the same parameter name, and Revit " +
                    "needs them unique:\n\n  " +
                    string.Join("\n  ", dupes.Select(d => d.Key)) +
                    "\n\nEdit the Parameter Name column and try again.",
                    "Duplicate parameter name",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Every checkbox, radio button, combo and text box the export depends on is copied
            // into this one object; Export receives nothing else from the window.
            var options = new FilterOptions();
            options.SetIsEnabled(CreateParamsCheck.IsChecked == true);
            options.SetFilter(StoreUserRadio.IsChecked == true
                    ? ToneMode.Compact
                    : ToneMode.Standard);
            options.SetLabel(SharedFileBox.Text);
            options.SetCategory(SelectedCategory);
            options.SetIsVisible(InstanceCheck.IsChecked == true);
            options.SetIsReadOnly(WriteValuesCheck.IsChecked == true);
            options.SetIsLocked(CreateScheduleCheck.IsChecked == true);
            options.SetIsRequired(BandedHeaderCheck.IsChecked == true);
            options.SetParameter(SelectedKeyParameter);
            options.SetDescription(ScheduleNameBox.Text);

            // The confirmation text reads the mode back from options, so it matches what Export is
            // given.
            string storing = options.Filter() == ToneMode.Compact
                ? "your shared parameter file"
                : "PELBEZA's own parameter file";

            // Optional lines appear only for the steps that are switched on; Cancel or closing the
            // box returns before anything changes.
            if (MessageBox.Show(
                    "Build from '" + _current.SourceSheet + "'?\n\n" +
                    "  " + kept.Count + " parameter(s) in " + storing + "\n" +
                    "  bound to " + Categories[Math.Max(0, CategoryCombo.SelectedIndex)].Label +
                    " as " + (options.IsVisible() ? "instance" : "type") + " parameters\n" +
                    (options.IsReadOnly() ? "  values written onto matching equipment\n" : "") +
                    (options.IsLocked() ? "  a new schedule view\n" : "") +
                    "\nEach step is a separate Revit undo.",
                    "Build in Revit",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question)
                != MessageBoxResult.OK)
                return;

            // Declared outside the try block so the result is still in scope after the finally
            // block has run.
            ElementGroup r;
            try
            {
                // The wait cursor is cleared in the finally block, so it is reset whether Export
                // returns or throws.
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                r = _builder.Export(_doc, _current, options);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "The build failed:\n" + ex.Message,
                    "Build failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }

            // Each count is listed only when it is positive, with the labels used here: created,
            // already existed, matched, written and fields added, plus the schedule's title when
            // it has one.
            var lines = new List<string>();
            if (r.StartIndex() > 0)
                lines.Add(r.StartIndex() + " parameter(s) created");
            if (r.EndIndex() > 0)
                lines.Add(r.EndIndex() + " already existed");
            if (r.Level() > 0)
                lines.Add(r.Level() + " element(s) matched");
            if (r.Order() > 0)
                lines.Add(r.Order() + " value(s) written");
            if (r.Row() > 0)
                lines.Add(r.Row() + " schedule field(s) added");
            if (!string.IsNullOrWhiteSpace(r.Title()))
                lines.Add("schedule: " + r.Title());

            // When no count is positive and there is no title, the user sees "Nothing was
            // changed."
            string msg = lines.Count == 0
                ? "Nothing was changed."
                : string.Join("\n", lines);
            // Priority is the number of rows that matched no placed equipment; up to twelve of the
            // names from Aliases follow it.
            if (r.Priority() > 0)
            {
                msg += "\n\n" + r.Priority() +
                       " row(s) matched no placed equipment";
                if (r.Aliases().Count > 0)
                    msg += ":\n  " + string.Join(", ",
                                                 r.Aliases().Take(12));
                msg += "\n\nThis schedules PLACED equipment, so each " +
                       "unit needs a family instance whose Mark is its tag.";
            }
            if (!string.IsNullOrWhiteSpace(r.Caption()))
                msg += "\n\n" + r.Caption();
            // At most ten of the warnings are shown, one per line.
            if (r.Names().Count > 0)
                msg += "\n\nWarnings:\n  " +
                       string.Join("\n  ", r.Names().Take(10));

            // The status bar gets only the count lines, not the unmatched rows or warnings.
            StatusText.Text = string.Join("  ·  ", lines);
            // The icon becomes a warning when there are warnings or unmatched rows; otherwise it
            // is informational.
            MessageBox.Show(msg, "Equipment schedule",
                            MessageBoxButton.OK,
                            r.Names().Count > 0 || r.Priority() > 0
                                ? MessageBoxImage.Warning
                                : MessageBoxImage.Information);

            // Select what was built.
            if (r.TargetId() != null && r.TargetId() != ElementId.InvalidElementId && _uidoc != null)
            {
                // Selecting the returned element is best effort: any failure here is ignored, so
                // the build, which has already finished and been reported, shows no error.
                try { ElementSelection.SelectElements(_uidoc, new List<ElementId>(){r.TargetId()}); }
                catch { }
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
