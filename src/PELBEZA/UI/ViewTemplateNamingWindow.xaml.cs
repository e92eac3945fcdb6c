/*
 * Runs a WPF window over a Revit document that lets the user review and rename view templates.
 * LoadRows reads template rows from ViewTemplateService and guesses each row's discipline code.
 * Refresh then builds a proposed name for every unpinned row from the bound naming schema and the
 * current control values, and marks rows whose proposals clash. Grid edits, find & replace and
 * prefix or suffix change the proposed names and pin those rows, so later refreshes leave them
 * alone. Apply and Undo rename the templates through the service by element id. Purge deletes
 * unused templates in one transaction and then reloads the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using Alignment;
using ElementPlacement;
using WallSplitting;

namespace PELBEZA.UI
{
    /// <summary>
    /// View Template Naming.
    ///
    /// Proposes a name for every view template from the bound view-template
    /// convention, lets the user pin hand-edited names, find &amp; replace, add a
    /// prefix or suffix, and then renames the included templates in one go.
    /// Unused templates can be purged from the same window.
    /// </summary>
    public partial class ViewTemplateNamingWindow : Window
    {
        /// <summary>
        /// The Revit document being edited. When it is null, LoadRows, Purge and Apply return
        /// early, so the grid stays empty.
        /// </summary>
        private readonly Document _doc;

        /// <summary>
        /// True before the constructor finishes and while BuildDisciplineList fills the combo.
        /// Event handlers that see it set return at once, so Refresh never runs on half-built
        /// controls or an empty row list.
        /// </summary>
        private bool Suppress => !_isInitialized || _loading;

        private readonly ViewTemplateService _service = new ViewTemplateService();
        /// <summary>
        /// The list bound to the grid. LoadRows replaces it with a fresh list from the service,
        /// which drops every pin and manual edit.
        /// </summary>
        private List<ViewTemplateRow> _rows = new List<ViewTemplateRow>();

        // One box per free segment of the bound schema, keyed by segment name.
        private readonly Dictionary<string, TextBox> _extraBoxes =
            new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The old names captured by the last successful Apply, keyed by element id. Undo replays
        /// them once and then clears this field.
        /// </summary>
        private List<KeyValuePair<Autodesk.Revit.DB.ElementId, string>> _undo;

        /// <summary>
        /// The bound view-template convention. It may be null, and then Refresh blanks every
        /// proposal and disables Apply.
        /// </summary>
        private NamingSchema _schema;
        private bool _isInitialized;
        private bool _loading;

        // The checkbox shift-click anchor for the grid.
        private ViewTemplateRow _tickAnchor;

        // ------------------------------------------------------------------
        // Construction
        // ------------------------------------------------------------------

        public ViewTemplateNamingWindow(Document doc)
        {
            // The controls must exist before the discipline list and the segment boxes are built
            // into them.
            InitializeComponent();
            Icon = AppIcon.Source;
            _doc = doc;

            // Runs before the schema is read.
            NamingSchemaStore.SyncDictionaries();
            _schema = NamingSchemaStore.GetSchema(SchemaTarget.ViewTemplates);

            // The saved originator fills the box, and "ORG" is used when nothing is stored.
            InitiatorBox.Text = UserSettings.GetValue("originator", "ORG");

            BuildDisciplineList();
            BuildExtraBoxes();

            // The flag is set only after both lists are built, so handlers raised while the
            // controls were filled did not call Refresh. LoadRows then performs the first real
            // refresh.
            _isInitialized = true;
            LoadRows();
        }

        // ------------------------------------------------------------------
        // Reading the controls
        // ------------------------------------------------------------------

        private string Initiator =>
            InitiatorBox != null ? (InitiatorBox.Text ?? "").Trim() : "";

        /// <summary>The Discipline segment's code, whatever the schema defines.</summary>
        private string SelectedDiscipline
        {
            get
            {
                // Items have the form "Code — Meaning", as built by BuildDisciplineList. Only the
                // code is returned, so "AR — Architecture" yields "AR".
                string s = DisciplineCombo?.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(s)) return "";

                int sep = s.IndexOf('—');
                // When the dash is missing, or sits at index 0, the whole trimmed item is used as
                // the code.
                return (sep > 0 ? s.Substring(0, sep) : s).Trim();
            }
        }

        // ------------------------------------------------------------------
        // UI construction
        // ------------------------------------------------------------------

        private void BuildDisciplineList()
        {
            // Setting ItemsSource and SelectedIndex can raise a selection change. The flag makes
            // Discipline_Changed skip Refresh until the list is ready.
            _loading = true;

            List<string> items = new List<string>();

            if (_schema != null)
            {
                // Only the first segment that ClassifySegment reports as Grade.BetaLower feeds the
                // combo. Its values are shown as code plus meaning.
                var discipline = _schema.Segments.FirstOrDefault(s =>
                    NamingHelpers.ClassifySegment(s) == Grade.BetaLower);
                if (discipline != null)
                    items = discipline.Values
                        .Select(v => v.Code + " — " + v.Meaning)
                        .ToList();
            }

            // Without a schema, or when that segment has no values, the workset settings supply
            // the list instead, sorted by key ignoring case.
            if (items.Count == 0)
                items = WorksetService.CurrentSettings
                    .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(kvp => kvp.Key + " — " + kvp.Value)
                    .ToList();

            DisciplineCombo.ItemsSource = items;
            DisciplineCombo.SelectedIndex = 0;

            _loading = false;
        }

        /// <summary>
        /// Rebuilds one label and one text box per segment returned by GetSegments. Each box is
        /// registered in _extraBoxes under its label, and CurrentExtras reads them back on every
        /// Refresh.
        /// </summary>
        private void BuildExtraBoxes()
        {
            // Remember what was typed before a schema switch rebuilds them.
            Dictionary<string, string> kept =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // On the first call from the constructor the dictionary is empty, so nothing is
            // carried over.
            foreach (var kv in _extraBoxes) kept[kv.Key] = kv.Value.Text;

            ExtraPanel.Children.Clear();
            _extraBoxes.Clear();

            // With no schema the panel stays empty, but the status line still describes the
            // target.
            if (_schema == null)
            {
                PatternText.Text = "No view-template convention is loaded.";
                SampleText.Text = "";
                SchemaStatusText.Text = NamingSchemaStore.DescribeTarget(SchemaTarget.ViewTemplates);
                return;
            }

            PatternText.Text = _schema.Pattern;
            SampleText.Text = "e.g.  " + _schema.Example;
            SchemaStatusText.Text = NamingSchemaStore.DescribeTarget(SchemaTarget.ViewTemplates);

            // Every free segment gets a box the user fills in per job.
            foreach (var seg in NamingHelpers.GetSegments(_schema))
            {
                // A segment with no name is labelled by its index. That label is also the key used
                // for the typed value and for the extras passed into naming.
                string label = seg.Name ?? ("Level " + seg.Index);

                ExtraPanel.Children.Add(new TextBlock
                {
                    Text = label,
                    FontSize = 10,
                    Margin = new Thickness(0, 0, 0, 3),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = (System.Windows.Media.Brush)FindResource("InkMuted")
                });

                TextBox box = new TextBox
                {
                    Height = 24,
                    Padding = new Thickness(5, 2, 5, 2),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    FontSize = 11.5,
                    Margin = new Thickness(0, 0, 0, 8)
                };

                // A value typed earlier under the same label wins. Otherwise the box starts with
                // the segment's first code, and it stays blank when the segment has no values.
                if (kept.TryGetValue(label, out string prev))
                    box.Text = prev;
                else if (seg.Values.Count > 0)
                    box.Text = seg.Values[0].Code;

                // The tooltip lists at most the first 25 codes so that long value lists stay
                // readable.
                if (seg.Values.Count > 0)
                    box.ToolTip = string.Join(", ",
                        seg.Values.Take(25).Select(v => v.Code));

                // The handler is attached after the initial text is set, so filling the box does
                // not raise a refresh.
                box.TextChanged += Input_TextChanged;
                ExtraPanel.Children.Add(box);

                _extraBoxes[label] = box;
            }
        }

        // ------------------------------------------------------------------
        // Data
        // ------------------------------------------------------------------

        private void LoadRows()
        {
            // Without a document there is nothing to list, and _rows keeps its previous contents.
            if (_doc == null) return;

            _rows = _service.GetTemplateRows(_doc);

            // The codes used for guessing come from every Grade.BetaLower segment, not just the
            // first one shown in the combo. Without a schema the workset keys are used.
            List<string> codes = _schema == null
                ? WorksetService.CurrentSettings.Keys.ToList()
                : _schema.Segments
                    .Where(s => NamingHelpers.ClassifySegment(s) == Grade.BetaLower)
                    .SelectMany(s => s.Values.Select(v => v.Code))
                    .ToList();

            foreach (ViewTemplateRow r in _rows)
            {
                // A row whose name matches no candidate falls back to the combo's current code, so
                // every row starts with some discipline.
                string guess = ViewTemplateService.MatchFirstCandidate(r.Name, codes);
                r.Discipline = string.IsNullOrWhiteSpace(guess) ? SelectedDiscipline : guess;
            }

            // Clearing the source first detaches the old list before the new one is bound.
            TemplatesGrid.ItemsSource = null;
            TemplatesGrid.ItemsSource = _rows;
            Refresh();
        }

        /// <summary>
        /// Recomputes proposals and statuses for every row and the summary texts, then repaints the
        /// grid. Every input handler calls it, so it must stay free of side effects on the model.
        /// </summary>
        private void Refresh()
        {
            // With no schema, every row is blanked, including pinned rows, and Apply is disabled.
            if (_schema == null)
            {
                foreach (ViewTemplateRow r in _rows)
                {
                    r.ProposedName = "";
                    r.StatusText = "no convention loaded";
                }
                StatusText.Text = "No view-template convention is bound. Open Naming Schema and load your standard.";
                ApplyButton.IsEnabled = false;
                TemplatesGrid.Items.Refresh();
                return;
            }

            ApplyButton.IsEnabled = true;

            // The live proposal. Every value the window takes — originator,
            // discipline, scale — is read from the controls right now.
            foreach (ViewTemplateRow r in _rows)
            {
                // Pinned rows keep their typed or transformed name untouched. That is how manual
                // edits survive each refresh.
                if (r.IsManual) continue;

                // A fresh context is built per row, so one row's discipline or scale never carries
                // over to the next.
                WallSplitting.ReportSettings ctx = new WallSplitting.ReportSettings();
                ctx.Title = Initiator;
                ctx.Prefix = UserSettings.Owner;
                // A row's own discipline takes priority. The combo value fills in only when the
                // row's discipline is blank.
                ctx.Suffix = string.IsNullOrWhiteSpace(r.Discipline)
                    ? SelectedDiscipline : r.Discipline;
                ctx.Template = r.Scale;
                ctx.Replacements = CurrentExtras();
                // Header is set last, and NormalizeTextWith receives ctx with the originator,
                // owner, discipline, scale and extras already filled.
                ctx.Header = NamingHelpers.NormalizeTextWith(_schema, r.Name, ctx);
                r.ProposedName = NamingHelpers.ComposeName(_schema, ctx);
            }

            // Names Revit would refuse: two templates proposed to the same label.
            HashSet<ViewTemplateRow> clash = new HashSet<ViewTemplateRow>();
            // Only included rows with a non-blank proposal take part, compared ignoring case. For
            // example, three rows proposing "A-PLAN", "a-plan" and "A-PLAN" each get "CLASH - 3
            // templates want this name", while an unticked row with the same name is not flagged.
            var dupes = _rows
                .Where(r => r.IsIncluded
                         && !string.IsNullOrWhiteSpace(r.ProposedName))
                .GroupBy(r => r.ProposedName, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1);

            foreach (var g in dupes)
                foreach (ViewTemplateRow r in g)
                {
                    r.StatusText = "CLASH - " + g.Count() + " templates want this name";
                    clash.Add(r);
                }

            foreach (ViewTemplateRow r in _rows)
            {

                // Status order matters: an excluded row reads "not included" even if its name
                // would change, and the clash text is never overwritten here.
                if (!clash.Contains(r))
                    r.StatusText = !r.IsIncluded ? "not included"
                                 : !r.WillChange ? "already correct"
                                 : r.IsManual    ? "ready (edited)"
                                 :                 "ready";
            }

            // The housekeeping line: templates nothing uses are the clutter.
            int unused = _rows.Count(r => r.UsedBy == 0);
            PurgeCountText.Text = unused == 0
                ? "Every view template is in use."
                : unused + " of " + _rows.Count + " template(s) are used by no view.";

            // Clashing rows are left out of the rename count. With 10 rows, 4 changing and 2 of
            // those clashing, the button reads "Apply Names (2)".
            int changes = _rows.Count(r => r.IsIncluded && r.WillChange && !clash.Contains(r));
            int blocked = clash.Count;

            List<string> parts = new List<string>
            {
                _rows.Count + " template(s)",
                changes + " will be renamed"
            };
            if (blocked > 0) parts.Add(blocked + " CLASHING — fix before applying");

            StatusText.Text = string.Join("  ·  ", parts);

            ApplyButton.Content = changes > 0 ? "Apply Names (" + changes + ")" : "Apply Names";

            TemplatesGrid.Items.Refresh();
        }

        /// <summary>
        /// Collects the trimmed text of every segment box under its label and skips blank boxes.
        /// The per-row naming context receives it as Replacements.
        /// </summary>
        private Dictionary<string, string> CurrentExtras()
        {
            var extras = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var kv in _extraBoxes)
            {
                string v = kv.Value.Text?.Trim();
                if (!string.IsNullOrWhiteSpace(v)) extras[kv.Key] = v;
            }

            return extras;
        }

        // ------------------------------------------------------------------
        // Grid editing: pinning a hand-typed name
        // A name typed into the grid is taken literally on Apply: the live
        // preview must not repaint it back to the schema's rendering while
        // you are still clicking around.
        // ------------------------------------------------------------------

        private void Input_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Changes made while the window is loading are ignored, which also keeps the stored
            // originator from being overwritten during setup.
            if (Suppress) return;
            // Every edit stores the current originator in UserSettings before the proposals are
            // recomputed.
            UserSettings.SetOriginatorAndOwner(Initiator, null);
            Refresh();
        }

        private void Discipline_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (Suppress) return;
            Refresh();
        }

        /// <summary>
        /// Pins a row when its "Proposed Name" cell is edited. The match is on the exact header
        /// text, so renaming that column in the XAML stops rows from pinning.
        /// </summary>
        private void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (Suppress) return;

            ViewTemplateRow row = e.Row?.Item as ViewTemplateRow;
            string header = e.Column?.Header as string;

            if (row != null && string.Equals(header, "Proposed Name", StringComparison.Ordinal))
                row.IsManual = true;

            // CellEditEnding fires before the edited value reaches the row. Refresh is therefore
            // queued at Background priority so it runs after the commit and counts the new name.
            Dispatcher.BeginInvoke(new Action(Refresh),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// The rows a tool acts on: the checked ones, or — with
        /// <paramref name="selectedOnly"/> — the grid's highlighted rows.
        /// </summary>
        private List<ViewTemplateRow> Scope(bool selectedOnly)
        {
            // When nothing is highlighted, the user is told and an empty list comes back, which
            // makes the calling tool do nothing.
            if (selectedOnly)
            {
                List<ViewTemplateRow> picked =
                    TemplatesGrid.SelectedItems.OfType<ViewTemplateRow>().ToList();
                if (picked.Count == 0)
                    MessageBox.Show("Select one or more rows in the grid first.",
                        "Nothing selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return picked;
            }

            // Without selectedOnly, the ticked rows are used whatever is highlighted.
            return _rows.Where(r => r.IsIncluded).ToList();
        }

        // ------------------------------------------------------------------
        // Find & replace, prefix, suffix — the catch-all
        // Transforms run over the *proposed* name, so a manual edit and a
        // replace compose instead of fighting. Changed rows are pinned, or
        // the next Refresh would repaint them from the schema.
        // ------------------------------------------------------------------

        private void Transform(bool selectedOnly, Func<string, string> change, string emptyPrompt)
        {
            // Applies a text change to each scoped row. Only rows whose text actually changes are
            // rewritten and pinned, and emptyPrompt becomes the status text when none changed.
            List<ViewTemplateRow> scope = Scope(selectedOnly);
            if (scope.Count == 0) return;

            int changed = 0;
            foreach (ViewTemplateRow r in scope)
            {
                // A row without a proposal, such as when no schema is loaded, is transformed from
                // its current template name instead.
                string before = string.IsNullOrWhiteSpace(r.ProposedName)
                    ? r.Name : r.ProposedName;
                string after = change(before ?? "");

                if (!string.Equals(after, before, StringComparison.Ordinal))
                {
                    r.ProposedName = after;
                    r.IsManual = true;
                    changed++;
                }
            }

            // Refresh writes its own summary to StatusText, so the result message must be set
            // after it or it would be lost.
            Refresh();
            StatusText.Text = changed == 0
                ? "Nothing matched — " + emptyPrompt
                : changed + " name(s) changed. Those rows are pinned; press Apply to write them.";
        }

        private void ReplaceSelected_Click(object sender, RoutedEventArgs e) => Replace(true);
        private void ReplaceAll_Click(object sender, RoutedEventArgs e) => Replace(false);

        private void Replace(bool selectedOnly)
        {
            // The search is ordinal and case-sensitive, and string.Replace throws on an empty
            // search string, hence the guard. An empty replacement deletes the found text, so
            // replacing "FP_" with "" turns "FP_100" into "100".
            string find = FindBox.Text ?? "";
            if (find.Length == 0)
            {
                MessageBox.Show("Type the text to find first.",
                    "Find & replace", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string with = ReplaceBox.Text ?? "";
            Transform(selectedOnly, s => s.Replace(find, with),
                "no name contained '" + find + "'.");
        }

        private void PrefixSelected_Click(object sender, RoutedEventArgs e) => Affix(true, true);
        private void PrefixAll_Click(object sender, RoutedEventArgs e) => Affix(false, true);
        private void SuffixSelected_Click(object sender, RoutedEventArgs e) => Affix(true, false);
        private void SuffixAll_Click(object sender, RoutedEventArgs e) => Affix(false, false);

        private void Affix(bool selectedOnly, bool prefix)
        {
            string text = (prefix ? PrefixBox.Text : SuffixBox.Text) ?? "";
            // The blank check trims the text, but the untrimmed text is what gets added, so
            // leading or trailing spaces the user typed are kept.
            if (text.Trim().Length == 0)
            {
                MessageBox.Show("Type the " + (prefix ? "prefix" : "suffix") + " first.",
                    prefix ? "Prefix" : "Suffix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Not doubled up if the name already carries it.
            Transform(selectedOnly,
                s => prefix
                    ? (s.StartsWith(text, StringComparison.Ordinal) ? s : text + s)
                    : (s.EndsWith(text, StringComparison.Ordinal) ? s : s + text),
                "every name already had it.");
        }

        // ------------------------------------------------------------------
        // Unpinning, and purging the clutter
        // ------------------------------------------------------------------

        private void Unpin_Click(object sender, RoutedEventArgs e)
        {
            int pinned = _rows.Count(r => r.IsManual);
            if (pinned == 0)
            {
                MessageBox.Show("No rows are pinned.", "Unpin",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show("Discard the hand-edited names on " + pinned
                    + " row(s) and follow the schema again?",
                    "Unpin", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // All pins are dropped together, not just the selected rows, and Refresh then
            // recomputes those rows from the schema.
            foreach (ViewTemplateRow r in _rows) r.IsManual = false;
            Refresh();
        }

        private void Purge_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) return;

            // Include ticks don't apply to deletion — list everything unused.
            List<ViewTemplateRow> unused = _rows.Where(r => r.UsedBy == 0).ToList();
            if (unused.Count == 0)
            {
                MessageBox.Show("Every view template is in use — nothing to purge.",
                    "Purge", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string list = string.Join(Environment.NewLine,
                unused.Take(15).Select(r => "    " + r.Name));
            // Only the first 15 names are listed in the prompt, and the rest are summarised as a
            // count.
            if (unused.Count > 15) list += Environment.NewLine + "    … and " + (unused.Count - 15) + " more";

            if (MessageBox.Show("Delete " + unused.Count + " view template(s) that no view is using?"
                    + Environment.NewLine + Environment.NewLine + list
                    + Environment.NewLine + Environment.NewLine
                    + "This cannot be undone from this window — use Revit's own Undo if you change your mind.",
                    "Purge unused view templates",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            int deleted = 0;
            List<string> errors = new List<string>();

            try
            {
                // All deletions share one transaction, so they appear as a single entry in Revit's
                // Undo.
                using (Transaction t = new Transaction(_doc, "PELBEZA - Purge Unused View Templates"))
                {
                    t.Start();

                    foreach (ViewTemplateRow r in unused)
                    {
                        try
                        {
                            // A template that no longer exists in the document is skipped and not
                            // counted as deleted.
                            if (_doc.GetElement(r.ViewId) == null) continue;
                            _doc.Delete(r.ViewId);
                            deleted++;
                        }
                        catch (Exception ex)
                        {
                            // One failed delete is recorded and the loop continues. The
                            // transaction is still committed with the deletions that succeeded.
                            errors.Add("'" + r.Name + "': " + FirstLine(ex.Message));
                        }
                    }

                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                // If the transaction itself fails, the method returns without reloading, so the
                // grid still shows the old rows.
                MessageBox.Show("The purge failed:\n" + ex.Message,
                    "Purge", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Counts and rows changed under the grid; rescan rather than
            // leave a row pointing at a deleted view.
            LoadRows();

            string result = "Deleted " + deleted + " of " + unused.Count + " unused view template(s).";
            if (errors.Count > 0)
                result += Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, errors.Take(12));

            MessageBox.Show(result, "Purge",
                MessageBoxButton.OK, errors.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>
        /// Keeps only the first line of an exception message for the error list, so "Cannot
        /// delete.\r\nDetails…" becomes "Cannot delete.". A null or empty message gives an empty
        /// string.
        /// </summary>
        private static string FirstLine(string message)
        {
            if (string.IsNullOrEmpty(message)) return "";
            int cut = message.IndexOfAny(new[] { '\r', '\n' });
            return (cut < 0 ? message : message.Substring(0, cut)).Trim();
        }

        private void TemplatesGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Toggle receives the tick getter and setter and the shift-click anchor by reference.
            // Refresh runs only when it returns true.
            if (!GridCheckBoxes.Toggle(TemplatesGrid, e,
                    r => r.IsIncluded, (r, v) => r.IsIncluded = v, ref _tickAnchor))
                return;

            if (!Suppress)
            {
                Refresh();
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation appears only when pinned rows exist, because LoadRows replaces
            // every row and loses their edits.
            int pinned = _rows.Count(r => r.IsManual);
            if (pinned > 0 && MessageBox.Show(
                    "Discard the hand-edited names on " + pinned + " row(s) and reload from the model?",
                    "Refresh", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            LoadRows();
        }

        private void CheckAll_Click(object sender, RoutedEventArgs e)
        {
            // Ticking or unticking all rows changes which rows can clash, so Refresh runs
            // afterwards.
            foreach (ViewTemplateRow r in _rows) r.IsIncluded = true;
            Refresh();
        }

        private void UncheckAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (ViewTemplateRow r in _rows) r.IsIncluded = false;
            Refresh();
        }

        private void SetDiscipline_Click(object sender, RoutedEventArgs e)
        {
            // This works on the highlighted rows, whether ticked or not. Pinned rows get the new
            // discipline, but their names stay as typed until they are unpinned.
            List<ViewTemplateRow> sel = TemplatesGrid.SelectedItems.OfType<ViewTemplateRow>().ToList();
            if (sel.Count == 0)
            {
                MessageBox.Show("Select one or more templates in the grid first.",
                    "Set Discipline", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            foreach (ViewTemplateRow r in sel) r.Discipline = SelectedDiscipline;
            Refresh();
        }

        // ------------------------------------------------------------------
        // Apply
        // ------------------------------------------------------------------

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null || _schema == null) return;

            // Statuses are recomputed from the current controls first, because the clash check
            // below reads them.
            Refresh();

            // Revit requires view names to be unique.
            var left = _rows.Where(r => r.IsIncluded
                && r.StatusText != null && r.StatusText.StartsWith("CLASH", StringComparison.Ordinal)).ToList();
            if (left.Count > 0)
            {
                MessageBox.Show("Two or more templates resolve to the same name, and "
                    + "Revit requires view names to be unique.\n\nGive them different "
                    + "values before applying.",
                    "Name clash", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Rows whose name would not change are left out of the rename and the undo list.
            List<ViewTemplateRow> changes = _rows.Where(r => r.IsIncluded && r.WillChange).ToList();
            if (changes.Count == 0)
            {
                MessageBox.Show("Nothing to rename — every included template is already correct.",
                    "View Template Naming", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The prompt shows at most 12 old and new name pairs and summarises the rest as a
            // count.
            string sample = string.Join(Environment.NewLine,
                changes.Take(12).Select(r => "    " + r.Name + "   →   " + r.ProposedName));
            if (changes.Count > 12) sample += Environment.NewLine + "    … and " + (changes.Count - 12) + " more";

            if (MessageBox.Show("Rename " + changes.Count + " view template(s)?"
                    + Environment.NewLine + Environment.NewLine + sample
                    + Environment.NewLine + Environment.NewLine
                    + "Views using these templates keep using them — they reference "
                    + "the template by id, not by name.",
                    "Apply View Template Standard",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Old names are taken before the rename so Undo can restore them by element id.
            var before = changes.Select(r =>
                new KeyValuePair<Autodesk.Revit.DB.ElementId, string>(r.ViewId, r.Name)).ToList();

            var after = changes.Select(r =>
                (r.ViewId, r.ProposedName)).ToList();

            try
            {
                // RenameViews returns the number renamed as Item1 and a list of messages as Item2,
                // of which up to 15 are shown.
                var result = _service.RenameViews(_doc, after);

                // The undo list is stored only after RenameViews returns, and it replaces any
                // earlier one. If the rename throws, the previous undo stays available.
                _undo = before;
                UndoButton.IsEnabled = _undo.Count > 0;

                // The rows are reloaded so that names, statuses and pins come from the renamed
                // model.
                LoadRows();

                string msg = "Renamed " + result.Item1 + " of " + changes.Count + " view template(s).";
                if (result.Item2.Count > 0)
                    msg += Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Item2.Take(15));

                MessageBox.Show(msg, "View Template Naming",
                    MessageBoxButton.OK, result.Item2.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The rename failed:\n" + ex.Message,
                    "View Template Naming", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null || _undo == null || _undo.Count == 0)
            {
                MessageBox.Show("Nothing to undo.", "Undo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The old names are turned into id and name pairs and renamed back through the same
            // service call that Apply uses.
            var restore = _undo.Select(kv => (kv.Key, kv.Value)).ToList();

            try
            {
                var result = _service.RenameViews(_doc, restore);

                // Undo is a single step. After a successful restore the list is cleared, and after
                // a failure it is kept so the user can try again.
                _undo = null;
                UndoButton.IsEnabled = false;

                LoadRows();

                MessageBox.Show("Restored " + result.Item1 + " name(s).",
                    "Undo done", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not undo:\n" + ex.Message,
                    "Undo failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closing the window does not write pending proposals or pinned names. Only Apply changes
        /// the model.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
