using System;
using System.Collections.Generic;
using System.Linq;
using Alignment;
using ElementPlacement;
using PELBEZA.Models;
using Microsoft.Win32;

namespace PELBEZA.UI
{
    // Read an arbitrary naming-convention workbook into the one schema PELBEZA enforces.
    //
    // Why a window and not just a button: the useful half of this feature is not the
    // file dialog, it is being able to SEE what PELBEZA understood before it is trusted.
    // A schema file that is silently misread is worse than no schema at all — every
    // sheet gets named by it.  So this shows every segment and every allowed value and
    // lets the employee correct the tool binding if PELBEZA guessed wrong.
    public partial class NamingSchemaWindow : System.Windows.Window
    {
        private NamingSchemaSet _set;
        private bool _isInitialized;        // guards the grids' selection events while InitializeComponent runs.

        public System.Collections.Generic.List<SchemaTarget> TargetOptions { get; private set; }

        public NamingSchemaWindow()
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            // Every enum value, None included, feeds the Applies-To combo box, once each (aliases
            // share a value). It is filled before DataContext is set so the binding finds it populated.
            TargetOptions = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Cast<SchemaTarget>(System.Enum.GetValues(typeof(SchemaTarget)))));
            DataContext = this;
            // This is set before Bind, so the selection events Bind raises by swapping ItemsSource
            // reach the handlers.
            _isInitialized = true;
            _set = NamingSchemaStore.Current;
            Bind();
        }

        private void ReadSource_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title  = "Read a naming-convention workbook",
                Filter = "Excel Files (*.xlsx)|*.xlsx"
            };
            // An empty result leaves the dialog on its own default folder.
            string d = UserSettings.GetExistingDirectory("exportDir");
            if (d.Length > 0)
                dlg.InitialDirectory = d;

            if (dlg.ShowDialog() != true)
                return;

            try
            {
                NamingSchemaSet read = new NamingSchemaReader().ReadWorkbook(dlg.FileName);
                // A null or empty result returns before _set is replaced, so the previously shown
                // set stays on screen.
                if (read == null || read.Schemas.Count == 0)
                {
                    System.Windows.MessageBox.Show(
                        "No naming conventions were found in that workbook.\n\n" +
                        "PELBEZA looks for sheets with a Level / Code / Values header block — the layout your Appendix A uses. " +
                        "A workbook of plain tables has nothing to read.",
                        "Nothing found", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // Only the window's copy changes here; this method leaves the active schema alone
                // until the set is saved.
                _set = read;
                Bind();

                int bound = System.Linq.Enumerable.Count(read.Schemas, s => s.Target != SchemaTarget.None);
                string report =
                    "Read " + read.Schemas.Count + " convention(s) and " + read.Lookups.Count + " shared vocabular(y/ies).\n\n" +
                    bound + " were matched to a PELBEZA tool automatically — check the 'Applies To' column and correct anything wrong.\n\n" +
                    "Then press 'Save PELBEZA schema file' to keep it.";
                if (read.Warnings.Count > 0)
                    report += "\n\nWarnings:\n" + string.Join("\n", System.Linq.Enumerable.Take(read.Warnings, 10));

                System.Windows.MessageBox.Show(report, "Convention workbook read",
                    System.Windows.MessageBoxButton.OK,
                    read.Warnings.Count > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show("Could not read that workbook:\n" + ex.Message, "Read failed",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void SaveSchema_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_set == null || _set.Schemas.Count == 0)
            {
                System.Windows.MessageBox.Show("Read a convention workbook first.", "Nothing to save",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title    = "Save PELBEZA schema file",
                Filter   = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = "PELBEZA_Naming_Schema.xlsx"
            };
            string d = UserSettings.GetExistingDirectory("exportDir");
            if (d.Length > 0)
                dlg.InitialDirectory = d;

            if (dlg.ShowDialog() != true)
                return;

            try
            {
                // Activation reads back the file just written, so the active schema is what is on
                // disk, not this in-memory set.
                new NamingWorkbookExporter().ExportToFile(dlg.FileName, _set);

                string why;
                // A failed activation after a successful write is reported with a warning rather
                // than thrown, and the saved file stays where it was written.
                bool live = NamingSchemaStore.TryLoad(dlg.FileName, out why);
                Bind();

                System.Windows.MessageBox.Show(
                    "Saved:\n" + dlg.FileName + "\n\n" +
                    (live ? "It is now the active standard for this machine.\n\n"
                          : "Saved, but could not be activated: " + why + "\n\n") +
                    "On the next project, just press 'Use a PELBEZA schema file' and pick this one.",
                    "Schema file saved",
                    System.Windows.MessageBoxButton.OK,
                    live ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show("Could not write the schema file:\n" + ex.Message, "Save failed",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void LoadSchema_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title  = "Use a PELBEZA schema file",
                Filter = "Excel Files (*.xlsx)|*.xlsx"
            };
            string remembered = UserSettings.GetExistingFile("namingSchemaPath");
            if (remembered.Length > 0)
                dlg.FileName = remembered;

            if (dlg.ShowDialog() != true)
                return;

            string why;
            if (!NamingSchemaStore.TryLoad(dlg.FileName, out why))
            {
                System.Windows.MessageBox.Show("Could not use that file:\n" + why, "Not loaded",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Show the store's copy so the grid matches what is actually in force.
            _set = NamingSchemaStore.Current;
            Bind();

            // Only bound conventions are listed, and the discipline part is added only when Disc
            // is not blank.
            string which = string.Join("\n",
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(_set.Schemas, s => s.Target != SchemaTarget.None),
                    s => "  " + s.Target + (string.IsNullOrWhiteSpace(s.Disciplines) ? "" : " (" + s.Disciplines + ")") +
                         "  ←  " + s.SourceSheet));

            System.Windows.MessageBox.Show(
                "Now naming by:\n" + System.IO.Path.GetFileName(dlg.FileName) + "\n\n" + which + "\n\n" +
                "This is remembered, so it stays in force next time you open Revit.",
                "Schema active", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        private void ClearSchema_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show(
                    "Stop using the loaded schema?\n\nEvery naming tool falls back to PELBEZA's built-in tables. " +
                    "The file itself is not touched.",
                    "Stop using it",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                return;

            NamingSchemaStore.Unload();
            // With _set null, Bind shows the "Nothing loaded" state, and saving is refused until a
            // workbook is read.
            _set = null;
            Bind();
        }

        private void Bind()
        {
            // Clearing ItemsSource first makes the grid re-read its rows even when the same
            // collection is assigned again. That is how retargeted rows and new warnings become
            // visible.
            SchemaGrid.ItemsSource = null;
            // The cast gives both branches of the conditional one type.
            SchemaGrid.ItemsSource = _set == null ? null : (System.Collections.IEnumerable)_set.Schemas;
            SegmentGrid.ItemsSource = null;
            DetailTitle.Text = "SELECT A CONVENTION";
            DetailPattern.Text = "";
            ValuesText.Text = "Select a level to see what it accepts.";

            ActiveText.Text = NamingSchemaStore.IsLoaded
                ? "ACTIVE: " + NamingSchemaStore.SchemaPath()
                : "No schema is active — every naming tool is using PELBEZA's built-in tables.";

            if (_set == null || _set.Schemas.Count == 0)
            {
                StatusText.Text = "Nothing loaded. Start with 'Read convention workbook'.";
                return;
            }

            int bound = System.Linq.Enumerable.Count(_set.Schemas, s => s.Target != SchemaTarget.None);
            var bits = new System.Collections.Generic.List<string>
            {
                _set.Schemas.Count + " convention(s)",
                bound + " bound to a tool",
                _set.Lookups.Count + " shared vocabular(y/ies)"
            };
            // This counts conventions that have any warning, not the warnings themselves.
            int warned = System.Linq.Enumerable.Count(_set.Schemas, s => s.Warnings.Count > 0);
            if (warned > 0)
                bits.Add(warned + " with warnings");

            StatusText.Text = string.Join("  ·  ", bits);
        }

        private void SchemaGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isInitialized)   // InitializeComponent fires TextChanged/SelectionChanged before the fields are assigned.
                return;

            // The grid bubbles its child DataGrids' call-outs up to this window too, and they
            // arrive here claiming to be a selection on the wrong grid.  Only act on our own.
            if (!ReferenceEquals(e.OriginalSource, SchemaGrid))
                return;

            // This is null when the selection is cleared, as happens when Bind resets ItemsSource.
            NamingSchema s = SchemaGrid.SelectedItem as NamingSchema;
            SegmentGrid.ItemsSource = null;

            if (s == null)
            {
                DetailTitle.Text = "SELECT A CONVENTION";
                DetailPattern.Text = "";
                return;
            }

            // Invariant casing keeps the title independent of the user's culture.
            DetailTitle.Text = s.SourceSheet.ToUpperInvariant();
            DetailPattern.Text = s.Pattern + "        e.g.  " + s.Example;
            SegmentGrid.ItemsSource = s.Segments;
            ValuesText.Text = "Select a level to see what it accepts.";
        }

        private void SegmentGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isInitialized)   // InitializeComponent fires TextChanged/SelectionChanged before the fields are assigned.
                return;

            // The grid bubbles its child DataGrids' call-outs up to this window too, and they
            // arrive here claiming to be a selection on the wrong grid.  Only act on our own.
            if (!ReferenceEquals(e.OriginalSource, SegmentGrid))
                return;

            NamingSegment seg = SegmentGrid.SelectedItem as NamingSegment;
            if (seg == null)
            {
                ValuesText.Text = "Select a level to see what it accepts.";
                return;
            }

            ValuesTitle.Text = "ALLOWED VALUES — " + seg.Name;

            // An empty list means the level is typed per element. The hint, when present, names
            // what the sheet points at.
            if (seg.Values.Count == 0)
            {
                ValuesText.Text = string.IsNullOrWhiteSpace(seg.LookupHint)
                    ? "Typed per element — this level has no fixed list."
                    : "Typed per element. The sheet points at: " + seg.LookupHint;
            }
            else
            {
                // Capped at 60 lines: 75 values show 60 followed by "… and 15 more".
                var shown = System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(seg.Values, 60), v => v.DisplayText);
                string text = string.Join("\n", shown);
                if (seg.Values.Count > 60)
                    text += "\n… and " + (seg.Values.Count - 60) + " more";
                if (!string.IsNullOrWhiteSpace(seg.LookupTable))
                    text = "(from " + seg.LookupTable + ")\n\n" + text;
                ValuesText.Text = text;
            }
        }

        // The Applies-To column is editable, and the moment the employee retargets one
        // convention the others holding that tool need to stop claiming it.
        //
        // Deferred to Background priority on purpose: CellEditEnding is raised while the
        // cell editor still has focus, and re-binding inside it pulls the rows out from
        // under the editor.  Letting the edit commit first and refreshing a beat later is
        // what makes this safe.
        private void SchemaGrid_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            Dispatcher.BeginInvoke(new System.Action(CheckConflicts),
                                   System.Windows.Threading.DispatcherPriority.Background);
        }

        private void CheckConflicts()
        {
            if (_set == null)
                return;

            foreach (NamingSchema s in _set.Schemas)
            {
                // Only the first warning is checked because every clash note is inserted at index
                // 0, and a convention sits in only one group, so it carries at most one. Stripping
                // it first keeps repeated edits from stacking notes.
                if (s.Warnings.Count > 0 && s.Warnings[0].StartsWith("Claimed by", System.StringComparison.Ordinal))
                    s.Warnings.RemoveAt(0);
            }

            // A convention may hold the same tool for every discipline its scheme covers, so the
            // conflict that actually matters is two conventions claiming the SAME tool for
            // the SAME discipline — which would make the pick non-deterministic.
            var clashing =
                System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.GroupBy(
                        System.Linq.Enumerable.Where(_set.Schemas, s => s.Target != SchemaTarget.None),
                        s => s.BindingKey),
                    g => System.Linq.Enumerable.Count(g) > 1);

            // This counts conventions, not groups: two clashing pairs give 4.
            int n = 0;
            foreach (var group in clashing)
            {
                foreach (NamingSchema s in group)
                {
                    // Inserted at the front so the next pass can find and strip it. Three
                    // conventions sharing one binding key each get "Claimed by 3 conventions".
                    s.Warnings.Insert(0, "Claimed by " + System.Linq.Enumerable.Count(group) +
                                         " conventions — give them different Disc codes");
                    n++;
                }
            }

            SchemaGrid.Items.Refresh();
            // Bind rewrites StatusText, so the clash count has to be written after it or it would
            // be lost.
            Bind();

            if (n > 0)
                StatusText.Text = n + " convention(s) claim the same tool for the same discipline — fix the Disc column before saving.";
        }

        private void BackButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
