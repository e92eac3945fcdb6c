/*
 * Runs the model audit on the window's own thread and shows the report in three ways: a score
 * donut, section cards, and a filterable grid backed by one shared ObservableCollection behind a
 * filtered collection view. Anything that touches the Revit model goes through the event handler:
 * selecting, isolating, applying fixes, saving or clearing rules in the model, and the Power BI
 * export. Each is wrapped in an AuditRequest, parked on the handler and started by raising the
 * ExternalEvent. The handler's Finished event brings the reply back, and it is marshalled onto the
 * dispatcher. The Rules tab edits one in-memory rule set, and HarvestRules copies the text boxes
 * and checkboxes back into it before a run or a save reads it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Document = Autodesk.Revit.DB.Document;
using PELBEZA.Models;
using CadWallImport;
using Audit.Checks;
using Alignment;
using WallSplitting;

namespace PELBEZA.UI
{
    /// <summary>
    /// The Model Audit panel.
    ///
    /// Selecting, isolating, writing values back and saving rules into the model happen in
    /// AuditEventHandler, raised through an ExternalEvent. The audit itself and the workbook
    /// export run right here on the window's thread.
    /// </summary>
    public partial class AuditWindow : Window
    {
        // -- model state

        private readonly UIDocument _uidoc;
        /// <summary>
        /// Null when the window is opened without a UIDocument; Run, the Power BI export and the
        /// rules-in-model actions check for that and ask the user to open a project.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Handler and event stay null without a document, and the event also stays null when
        /// ExternalEvent.Create throws; Raise then refuses every Revit operation.
        /// </summary>
        private readonly AuditEventHandler _handler;
        private readonly ExternalEvent _event;
        /// <summary>
        /// Every row of the last report; the grid binds to it only through _view, so clearing and
        /// refilling it keeps the current filter in force.
        /// </summary>
        private readonly ObservableCollection<AuditRow> _allRows = new ObservableCollection<AuditRow>();
        /// <summary>
        /// Filter state read by the view's predicate; changes to it only show once RefreshView
        /// calls Refresh on the view.
        /// </summary>
        private readonly AuditFilter _filter = new AuditFilter();

        /// <summary>
        /// Null until the first run completes; Export_Click and ApplyFixes_Click read it.
        /// </summary>
        private AuditReport _report;
        /// <summary>
        /// The rule set the Rules tab edits in place, and the one that runs, exports and saves all
        /// read.
        /// </summary>
        private AuditRuleset _rules;
        private MergeReport _merge;
        private List<IAuditCheck> _checks;
        /// <summary>
        /// Checks indexed by key, handed over with ApplyFixes requests so the handler can find the
        /// check behind each row.
        /// </summary>
        private Dictionary<string, IAuditCheck> _byKey;
        private ICollectionView _view;
        /// <summary>
        /// False while InitializeComponent runs; handlers that XAML can fire during construction
        /// return early until the constructor's last line sets it.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Read by the cancel delegate passed to the runner; Cancel_Click sets it and Run_Click
        /// clears it at each start.
        /// </summary>
        private bool _cancelRequested;
        /// <summary>
        /// Set for the length of a run, so a second Run click returns at once.
        /// </summary>
        private bool _running;

        /// <summary>
        /// The order matters here: handler and event first, then the checks and the filtered view,
        /// which must exist before LoadRules and UpdateEmptyState, and _isInitialized last.
        /// </summary>
        public AuditWindow(UIDocument uidoc)
        {
            InitializeComponent();
            // A failure to read the icon resource is swallowed, leaving the window's default icon.
            try { this.Icon = (System.Windows.Media.ImageSource)AppIcon.Source; } catch { }
            _uidoc = uidoc;
            _doc = uidoc?.Document;

            if (_doc != null)
            {
                _handler = new AuditEventHandler(_doc);
                // Subscribed once; every reply from the handler arrives through Handler_Finished.
                _handler.Finished += Handler_Finished;
                try { _event = ExternalEvent.Create(_handler); } catch { _event = null; }
            }

            _checks = AuditChecks3.BuiltInChecks();
            // Built once from the same list, so _byKey and _checks hold the same check objects.
            _byKey = AuditChecks3.IndexByKey(_checks);

            _view = CollectionViewSource.GetDefaultView(_allRows);
            // The predicate casts each item with as, so anything that is not an AuditRow reaches
            // Accepts as null.
            _view.Filter = o => _filter.Accepts(o as AuditRow);
            RowsGrid.ItemsSource = _view;

            LoadRules();
            UpdateEmptyState();
            _isInitialized = true;
        }

        /// <summary>
        /// Rebuilds the rule set from AuditRulesetCache for this document and pushes every value
        /// into the Rules tab; any exception while building falls back to the default rule set with
        /// an empty merge report, so the tab always has something to show.
        /// </summary>
        private void LoadRules()
        {
            try
            {
                _rules = AuditRulesetCache.BuildAuditRuleset(_doc, out _merge);
            }
            catch
            {
                _rules = AuditRuleset.Defaults();
                _merge = new MergeReport();
            }

            CodeRulesList.ItemsSource = _rules.Codes;
            // The grid gets its own collection: rows added to or removed from it reach
            // _rules.ProjectInfo only when HarvestRules copies them back, while edits to existing
            // ExpectedValue items act on the same objects.
            ProjectInfoGrid.ItemsSource = new ObservableCollection<ExpectedValue>(_rules.ProjectInfo);

            // Millimetre tolerances show with no decimals and degrees with two, all in the current
            // culture, which HarvestRules also uses to parse them back.
            EnvelopeToleranceBox.Text = _rules.Envelope.ToleranceMm.ToString("F0", CultureInfo.CurrentCulture);
            LinkPosBox.Text = _rules.Coordinates.LinkPositionToleranceMm.ToString("F0", CultureInfo.CurrentCulture);
            LinkRotBox.Text = _rules.Coordinates.LinkRotationToleranceDeg.ToString("F2", CultureInfo.CurrentCulture);
            LevelBandCheckBox.IsChecked = _rules.Envelope.CheckLevelBands;
            ExcludeDemolishedCheckBox.IsChecked = _rules.Scope.ExcludeDemolished;

            RulesStatusText.Text = AuditRulesetCache.DescribeCompanyRuleset(_doc);
            // Without a merge report the source line repeats the company rule set status.
            RulesSourceText.Text = _merge == null ? RulesStatusText.Text : _merge.Headline;
            ShowMcSettings();
        }

        private void ShowMcSettings()
        {
            // A null rule set passes null to DescribeRules rather than skipping the call.
            McSettingsText.Text = ModelCheckerRulesLoader.DescribeRules(_rules == null ? null : _rules.ModelChecker);
        }

        /// <summary>
        /// Replaces only the Model Checker part of the in-memory rules; nothing reaches the model
        /// until Save into this model is pressed.
        /// </summary>
        private void ReadMcSettings_Click(object sender, RoutedEventArgs e)
        {
            if (_rules == null) return;
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Read a Model Checker settings file",
                Filter = "Model Checker settings (*.xml)|*.xml|All files (*.*)|*.*"
            };
            // Starts the dialog in the remembered export folder when one is returned.
            string dir = UserSettings.GetExistingDirectory("exportDir");
            if (!string.IsNullOrEmpty(dir)) dialog.InitialDirectory = dir;
            if (dialog.ShowDialog() != true) return;

            try
            {
                List<string> notes;
                // If LoadRules throws, the assignment never happens and the previous Model Checker
                // settings stay in place.
                _rules.ModelChecker = ModelCheckerRulesLoader.LoadRules(dialog.FileName, out notes);
                ShowMcSettings();
                Say("Read " + notes.Count + " setting(s) from " + System.IO.Path.GetFileName(dialog.FileName) +
                    ". The next export uses them; press Save into this model to keep them.");
            }
            catch (Exception ex)
            {
                Say("That file could not be read as Model Checker settings: " + ex.Message);
            }
        }

        private void ClearMcSettings_Click(object sender, RoutedEventArgs e)
        {
            if (_rules == null) return;
            // An empty ModelCheckerRules replaces the loaded one in memory only.
            _rules.ModelChecker = new ModelCheckerRules();
            ShowMcSettings();
            Say("Model Checker settings cleared. Save into this model to make it stick.");
        }

        /// <summary>Read the Rules tab back into the rule set before anything runs off it.</summary>
        private void HarvestRules()
        {
            // Does nothing before rules exist; otherwise each text box is parsed in the current
            // culture and applied only when it reads as a number above zero, so '0', '-5' or 'abc'
            // leaves the previous tolerance unchanged.
            if (_rules == null) return;

            double v;
            if (double.TryParse(EnvelopeToleranceBox.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out v) && v > 0)
                _rules.Envelope.ToleranceMm = v;
            if (double.TryParse(LinkPosBox.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out v) && v > 0)
                _rules.Coordinates.LinkPositionToleranceMm = v;
            if (double.TryParse(LinkRotBox.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out v) && v > 0)
                _rules.Coordinates.LinkRotationToleranceDeg = v;

            // An indeterminate checkbox (null) counts as unticked.
            _rules.Envelope.CheckLevelBands = LevelBandCheckBox.IsChecked ?? false;
            _rules.Scope.ExcludeDemolished = ExcludeDemolishedCheckBox.IsChecked ?? false;

            // Rows with a blank parameter name, such as a freshly added empty grid row, are
            // dropped, and the filtered rows replace the list as a new List.
            if (ProjectInfoGrid.ItemsSource is IEnumerable<ExpectedValue> info)
                _rules.ProjectInfo = info.Where(x => x != null && !string.IsNullOrWhiteSpace(x.ParameterName)).ToList();
        }

        // -- run + serve

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            // Returns while the constructor is unfinished or a run is already active.
            if (!_isInitialized || _running) return;
            if (_doc == null) { Say("Open a project first."); return; }

            // Harvested before the run starts, so the audit uses exactly what the Rules tab shows
            // now.
            HarvestRules();
            _running = true;
            _cancelRequested = false;
            RunButton.IsEnabled = false;
            CancelButton.IsEnabled = true;
            // Cursor and buttons set here are restored in the finally block on every path,
            // including when the run throws.
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                var engine = new AuditRunner();
                // The runner gets the document, rules and checks plus two callbacks: one reading
                // _cancelRequested, and one writing each progress text to the footer and then
                // pumping the UI so that text paints mid-run.
                _report = engine.Run(_doc, _uidoc, _rules, _checks, () => _cancelRequested,
                    p =>
                    {
                        FooterText.Text = "Auditing — " + p.Text;
                        PumpUi();
                    }, 5000);

                BindReport();
                // A partial report gets a warning; otherwise elapsed seconds with one decimal,
                // e.g. ElapsedMs 12345 gives '12.3 s'.
                Say(_report.IsPartial
                    ? "Finished with gaps — see the cards marked skipped or capped."
                    : "Finished in " + (_report.ElapsedMs / 1000.0).ToString("F1") + " s.");
            }
            catch (Exception ex)
            {
                // On failure _report is never reassigned, so the grid and donut keep showing the
                // previous report.
                Notifier.ShowError("Audit", "The audit could not finish.", ex, _doc);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                RunButton.IsEnabled = true;
                CancelButton.IsEnabled = false;
                _running = false;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Only sets the flag; the runner sees it through the delegate, and the footer text
            // says the current check still finishes.
            _cancelRequested = true;
            FooterText.Text = "Stopping after the current check…";
        }

        /// <summary>Let the window repaint during a long scan, without re-entering the command.</summary>
        private void PumpUi()
        {
            // Invoking an empty action at Render priority makes the dispatcher process pending
            // work down to that priority, including layout and painting, before returning; any
            // exception is swallowed.
            try { Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render); } catch { }
        }

        private void BindReport()
        {
            // Clearing ItemsSource first makes the list rebuild even when Sections is the same
            // object as before.
            SectionsList.ItemsSource = null;
            SectionsList.ItemsSource = _report.Sections;

            _allRows.Clear();
            foreach (AuditRow r in _report.AllRows) _allRows.Add(r);

            var score = _report.Score;
            // A report with nothing to score shows a dash instead of a number.
            ScoreText.Text = score.HasNothingToScore ? "—" : score.Value + " / 100";
            ScoreDetailText.Text = score.Headline;

            // Scope figures come from the first section that carries any; with none, the
            // subtraction list is cleared.
            var stats = _report.Sections.Select(s => s.Scope).FirstOrDefault(s => s != null);
            ScopeText.Text = _rules.Scope.Describe();
            ScopeSubtraction.ItemsSource = stats == null ? null : stats.Lines().ToList();

            RulesStatusText.Text = AuditRulesetCache.DescribeCompanyRuleset(_doc);

            // Donut, empty-state text and grid count are refreshed only after the rows are in
            // place; RefreshView also updates the action buttons.
            DrawDonut();
            UpdateEmptyState();
            RefreshView();

            // Both export buttons follow whether the report has any sections.
            ExportButton.IsEnabled = _report.Sections.Count > 0;
            ExportPbiButton.IsEnabled = ExportButton.IsEnabled;
        }

        private void UpdateEmptyState()
        {
            // The empty text shows before any run and after a run that produced no sections.
            bool has = _report != null && _report.Sections.Count > 0;
            EmptyDashText.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        }

        // ------------------------------------------------------------------
        // the donut
        // ------------------------------------------------------------------

        /// <summary>
        /// One arc per severity, sized by its count in the score.
        /// A single severity is a full ring; several are built as paths around the canvas.
        /// </summary>
        private void DrawDonut()
        {
            // Clears the canvas first, so each call redraws from scratch; with no report it stays
            // empty.
            DonutCanvas.Children.Clear();
            if (_report == null) return;

            double size = DonutCanvas.Width;
            double stroke = 20;
            // Radius is measured to the middle of the stroke: a canvas 160 wide with stroke 20
            // gives radius 70 about centre (80, 80).
            double radius = (size - stroke) / 2.0;
            Point c = new Point(size / 2.0, size / 2.0);

            // Only three severities feed the donut; Pass gets no slice and only colours the ring
            // when every count is zero.
            var segments = new List<KeyValuePair<AuditSeverity, int>>
            {
                new KeyValuePair<AuditSeverity, int>(AuditSeverity.Critical, _report.Score.Critical),
                new KeyValuePair<AuditSeverity, int>(AuditSeverity.Warning, _report.Score.Warning),
                new KeyValuePair<AuditSeverity, int>(AuditSeverity.Info, _report.Score.Info),
            };

            int total = segments.Sum(k => k.Value);
            if (total == 0)
            {
                DonutCanvas.Children.Add(new Ellipse
                {
                    Width = radius * 2, Height = radius * 2,
                    Stroke = new SolidColorBrush(AuditSeverityBrushConverter.ColorFor(AuditSeverity.Pass)),
                    StrokeThickness = stroke,
                    Margin = new Thickness(stroke / 2.0)
                });
            }
            else
            {
                // -90 degrees is the top of the circle in screen coordinates, where y grows
                // downward, so slices start at twelve o'clock and run clockwise.
                double start = -90.0;
                // Zero-count severities are skipped, so they get no arc and do not move the start
                // angle.
                foreach (var kv in segments.Where(k => k.Value > 0))
                {
                    // Each sweep is that severity's share of 360: Critical 2 and Warning 6 give
                    // total 8, so Critical spans -90 to 0 and Warning 0 to 270.
                    double sweep = 360.0 * kv.Value / total;
                    // When one severity holds every count its sweep is 360, and an arc whose start
                    // and end points coincide draws nothing, so a full Ellipse is used instead;
                    // the tolerance absorbs floating-point rounding.
                    if (sweep >= 359.999)
                    {
                        DonutCanvas.Children.Add(new Ellipse
                        {
                            Width = radius * 2, Height = radius * 2,
                            Stroke = new SolidColorBrush(AuditSeverityBrushConverter.ColorFor(kv.Key)),
                            StrokeThickness = stroke,
                            Margin = new Thickness(stroke / 2.0)
                        });
                    }
                    else
                    {
                        DonutCanvas.Children.Add(Segment(c, radius, start, start + sweep, stroke,
                            AuditSeverityBrushConverter.ColorFor(kv.Key)));
                    }
                    start += sweep;
                }
            }

            // Centre caption.
            var n = new TextBlock
            {
                Text = _report.Score.HasNothingToScore ? "—" : _report.Score.Value.ToString(),
                FontSize = 34, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = (Brush)FindResource("InkText")
            };
            // Measuring fills DesiredSize so each caption can be centred on c; the -7 and +14
            // offsets place the score just above centre and 'of 100' just below it.
            n.Measure(new Size(size, size));
            Canvas.SetLeft(n, c.X - n.DesiredSize.Width / 2.0);
            Canvas.SetTop(n, c.Y - n.DesiredSize.Height / 2.0 - 7);
            DonutCanvas.Children.Add(n);

            var of = new TextBlock
            {
                Text = "of 100", FontSize = 10.5,
                Foreground = (Brush)FindResource("InkMuted")
            };
            of.Measure(new Size(size, size));
            Canvas.SetLeft(of, c.X - of.DesiredSize.Width / 2.0);
            Canvas.SetTop(of, c.Y + 14);
            DonutCanvas.Children.Add(of);
        }

        /// <summary>
        /// Builds one open arc from angle a0 to a1 on the circle of radius r; the large-arc flag is
        /// set past 180 degrees, so a 270-degree slice takes the long way round instead of the
        /// short 90-degree arc between the same two points.
        /// </summary>
        private static System.Windows.Shapes.Path Segment(Point c, double r, double a0, double a1, double thickness, Color color)
        {
            Point start = OnCircle(c, r, a0);
            Point end = OnCircle(c, r, a1);

            var fig = new PathFigure { StartPoint = start, IsClosed = false };
            fig.Segments.Add(new ArcSegment(end, new Size(r, r), 0, (a1 - a0) > 180, SweepDirection.Clockwise, true));

            var geo = new PathGeometry();
            geo.Figures.Add(fig);

            return new System.Windows.Shapes.Path
            {
                Data = geo,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = thickness
            };
        }

        /// <summary>
        /// Converts degrees to a point on the circle; with y pointing down, 0 is three o'clock and
        /// 90 is six o'clock, e.g. -90 with radius 70 about (80, 80) gives (80, 10).
        /// </summary>
        private static Point OnCircle(Point c, double r, double deg)
        {
            double rad = deg * Math.PI / 180.0;
            return new Point(c.X + r * Math.Cos(rad), c.Y + r * Math.Sin(rad));
        }

        // ------------------------------------------------------------------
        // focusing the grid
        // ------------------------------------------------------------------

        /// <summary>Picking a finding narrows the grid to its rows.</summary>
        private void Tile_Click(object sender, MouseButtonEventArgs e)
        {
            if (!_isInitialized) return;
            // The finding comes from the clicked element's Tag; any other sender or Tag is
            // ignored.
            if (!(sender is FrameworkElement fe) || !(fe.Tag is AuditFinding f)) return;

            // Clearing first drops any earlier search or tick filters before narrowing to this
            // finding; the check key is taken from its first row, or null when it has no rows.
            _filter.Clear();
            _filter.FindingKey = f.Key;
            _filter.CheckKey = f.Rows.Select(r => r.CheckKey).FirstOrDefault();
            // The filter controls are reset so they match the cleared filter.
            SearchBox.Text = "";
            OnlySelectableCheck.IsChecked = false;
            OnlyFixableCheck.IsChecked = false;
            OnlyTickedCheck.IsChecked = false;
            FilterText.Text = "Showing: " + f.Title;
            RefreshView();
            // Switches to the second tab so the narrowed grid is in view.
            MainTabs.SelectedIndex = 1;
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            // Copies every filter control into _filter on any change, so the filter mirrors the
            // controls; a null search text becomes empty.
            _filter.Text = SearchBox.Text ?? "";
            _filter.OnlySelectable = OnlySelectableCheck.IsChecked ?? false;
            _filter.OnlyFixable = OnlyFixableCheck.IsChecked ?? false;
            _filter.OnlyIncluded = OnlyTickedCheck.IsChecked ?? false;
            RefreshView();
        }

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            _filter.Clear();
            SearchBox.Text = "";
            OnlySelectableCheck.IsChecked = false;
            OnlyFixableCheck.IsChecked = false;
            OnlyTickedCheck.IsChecked = false;
            FilterText.Text = "";
            RefreshView();
        }

        private void RefreshView()
        {
            // A refresh failure is swallowed and the count is taken from whatever the view then
            // yields.
            try { _view.Refresh(); } catch { }
            // Counting enumerates the whole view; 1234 of 5678 rows shows as '1,234 of 5,678 rows
            // shown' in an English culture.
            int shown = _view.Cast<object>().Count();
            GridCountText.Text = shown.ToString("N0") + " of " + _allRows.Count.ToString("N0") + " rows shown";
            UpdateActionButtons();
        }

        private void Rows_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateActionButtons();

        private void UpdateActionButtons()
        {
            // Show and Isolate need at least one selected row that maps to a Revit element.
            var picked = RowsGrid.SelectedItems.OfType<AuditRow>().ToList();
            bool hasSelectable = picked.Any(r => r.CanSelectInRevit);
            ShowButton.IsEnabled = hasSelectable;
            IsolateButton.IsEnabled = hasSelectable;

            // The fix button counts ticked fixable rows across all rows, including those the
            // current filter hides, and its label shows that count.
            var fixable = _allRows.Where(r => r.IsIncluded && r.HasFix).ToList();
            FixButton.IsEnabled = fixable.Count > 0;
            FixButton.Content = fixable.Count > 0 ? "✓ Apply " + fixable.Count.ToString("N0") + " fix(es)" : "✓ Apply fixes";
        }

        /// <summary>
        /// Double-click reuses Show with a null event argument, which ShowSelected_Click never
        /// reads.
        /// </summary>
        private void Rows_DoubleClick(object sender, MouseButtonEventArgs e) => ShowSelected_Click(sender, null);

        private void TickAll_Click(object sender, RoutedEventArgs e)
        {
            // Only rows the filter currently shows are touched, copied to a list first; ticking
            // skips rows that are not editable, while UntickAll clears every visible row.
            foreach (AuditRow r in _view.Cast<AuditRow>().ToList())
                if (r.IsEditable) r.IsIncluded = true;
            UpdateActionButtons();
        }

        private void UntickAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (AuditRow r in _view.Cast<AuditRow>().ToList())
                r.IsIncluded = false;
            UpdateActionButtons();
        }

        private void Tabs_Changed(object sender, SelectionChangedEventArgs e)
        {
            var src = e.OriginalSource;
            _ = MainTabs;
        }

        // -- Revit operations (each raised through the ExternalEvent)

        private void ShowSelected_Click(object sender, RoutedEventArgs e)
        {
            // Element ids of selected rows that map to elements, with duplicates removed so an
            // element listed in several rows is sent once.
            var ids = RowsGrid.SelectedItems.OfType<AuditRow>()
                .Where(r => r.CanSelectInRevit)
                .Select(r => r.ElemIdValue)
                .Distinct()
                .ToList();

            if (ids.Count == 0)
            {
                Say("Those rows are not elements, so there is nothing to select.");
                return;
            }
            Raise(new AuditRequest { Action = AuditAction.Show, IdValues = ids });
        }

        private void Isolate_Click(object sender, RoutedEventArgs e)
        {
            var ids = RowsGrid.SelectedItems.OfType<AuditRow>()
                .Where(r => r.CanSelectInRevit)
                .Select(r => r.ElemIdValue)
                .Distinct()
                .ToList();

            if (ids.Count == 0) { Say("Nothing to isolate."); return; }
            Raise(new AuditRequest { Action = AuditAction.Isolate, IdValues = ids });
        }

        private void ResetIsolation_Click(object sender, RoutedEventArgs e)
        {
            // Needs no ids; the handler receives only the action.
            Raise(new AuditRequest { Action = AuditAction.ResetIsolation });
        }

        private void ApplyFixes_Click(object sender, RoutedEventArgs e)
        {
            // Works on every ticked row with a fix, not only the selected or visible ones: the
            // same set the button label counts.
            var rows = _allRows.Where(r => r.IsIncluded && r.HasFix).ToList();
            if (rows.Count == 0)
            {
                Say("No fixable rows are ticked.");
                return;
            }
            // ValidateAgainstDocument decides whether the stored report may still be applied to
            // _doc; when it refuses, its reason goes to the footer and nothing is raised.
            if (!AuditRunner.ValidateAgainstDocument(_report, _doc, out string reason))
            {
                Say(reason);
                return;
            }
            MessageBoxResult answer = System.Windows.MessageBox.Show(
                "Apply " + rows.Count.ToString("N0") + " fix(es)?\n\n" +
                "All of them go in one named transaction, so a single Ctrl+Z reverses the lot. " +
                "Any row the check refuses is reported and left alone.",
                "PELBEZA — Audit", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (answer != MessageBoxResult.OK) return;

            // The request carries the rows, the check index and the rules; the handler applies
            // them and reports back through Finished.
            Raise(new AuditRequest { Action = AuditAction.ApplyFixes, Rows = rows, Checks = _byKey, Rules = _rules });
        }

        /// <summary>Park a request and wake Revit. The completion comes back through Finished.</summary>
        private bool Raise(AuditRequest request)
        {
            // Returns false on every refusal so callers such as ExportPbi_Click can undo their own
            // UI changes.
            if (_event == null || _handler == null) { Say("This panel cannot reach Revit."); return false; }
            // TrySetRequest failing means the handler still holds an earlier request; the new one
            // is dropped, not queued.
            if (!_handler.TrySetRequest(request)) { Say("Still working on the last action — give it a moment."); return false; }

            ExternalEventRequest r = _event.Raise();
            if (r != ExternalEventRequest.Accepted)
            {
                // When Revit does not accept the event, nothing will run the parked request, so it
                // is abandoned to free the handler for the next one.
                _handler.Abandon();
                Say("Revit would not accept the request (" + r + "). It is usually busy with a dialog.");
                return false;
            }
            return true;
        }

        /// <summary>Results come back on the Revit thread; everything here belongs on the WPF one.</summary>
        private void Handler_Finished(object sender, AuditReply reply)
        {
            try
            {
                // All work is queued onto this window's dispatcher with BeginInvoke; a failure to
                // queue it is swallowed.
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // The Power BI button comes back before the error check, so it is re-enabled
                    // on failure too.
                    if (reply.Action == AuditAction.RunPowerBiExport) ExportPbiButton.IsEnabled = true;

                    if (!string.IsNullOrEmpty(reply.Error)) { Say(reply.Error); return; }

                    string line = reply.Line ?? "";
                    // At most three notes are appended: with five notes the line is followed by
                    // the first three, joined by '; ' in brackets.
                    if (reply.Notes.Count > 0)
                        line = line + "  (" + string.Join("; ", reply.Notes.Take(3).ToArray()) + ")";
                    Say(line);

                    // After at least one fix the footer asks for a re-run, because the shown
                    // report is not updated here.
                    if (reply.Action == AuditAction.ApplyFixes && reply.Fixed_ > 0)
                        FooterText.Text = line + "  —  re-run the audit to see the new numbers.";

                    if (reply.Action == AuditAction.RunPowerBiExport && !string.IsNullOrEmpty(reply.Path))
                    {
                        // Opens Explorer with the exported file selected; any failure to start it
                        // is ignored.
                        try { Process.Start("explorer.exe", "/select,\"" + reply.Path + "\""); } catch { }
                    }

                    // Rules saved into or cleared from the model change what the cache builds, so
                    // the tab is reloaded.
                    if (reply.Action == AuditAction.SaveProjectRules || reply.Action == AuditAction.ClearProjectRules)
                        LoadRules();
                }));
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // the Rules tab
        // ------------------------------------------------------------------

        private void OwnerCombo_Loaded(object sender, RoutedEventArgs e)
        {
            // Index 1 means Type and index 0 Instance; a rule with no parameter shows Instance.
            if (!(sender is System.Windows.Controls.ComboBox cb) || !(cb.Tag is CodeRule rule)) return;
            cb.SelectedIndex = rule.Parameter != null && rule.Parameter.Owner == ParamOwner.Type ? 1 : 0;
        }

        private void OwnerCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            // Ignored before initialisation and for rules without a parameter; otherwise the
            // chosen owner is written straight onto the bound rule.
            if (!(sender is System.Windows.Controls.ComboBox cb) || !(cb.Tag is CodeRule rule) || rule.Parameter == null) return;
            rule.Parameter.Owner = cb.SelectedIndex == 1 ? ParamOwner.Type : ParamOwner.Instance;
        }

        private void InferFormat_Click(object sender, RoutedEventArgs e)
        {
            var rule = (sender as Button)?.Tag as CodeRule;
            if (rule == null) return;

            string example = rule.Format == null ? "" : rule.Format.Example;
            if (string.IsNullOrWhiteSpace(example)) { Say("Type one real code in the Example box first."); return; }

            // Infers from the example text alone, passing no model values.
            var inferred = CodeFormatInference.Infer(example, null);
            ApplyInferred(rule, inferred);
            Say("Read " + inferred.SectionCount + " section(s) from '" + example + "'. Correct anything it got wrong.");
        }

        private void InferFromModel_Click(object sender, RoutedEventArgs e)
        {
            var rule = (sender as Button)?.Tag as CodeRule;
            if (rule == null) return;
            if (_doc == null) { Say("Open a project first."); return; }
            // Both a document and a set parameter are required before the model is scanned.
            if (rule.Parameter == null || !rule.Parameter.IsSet) { Say("Name the parameter first."); return; }

            string example = rule.Format == null ? "" : rule.Format.Example;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Elements are gathered under the scope rules held in _rules, then the parameter's
                // distinct values among them are collected, passing 400 to the collector.
                List<Element> elements = ElementScope.CollectInScopeElements(_doc, _rules.Scope, out AuditScopeStats stats);
                List<string> values = ParameterFilter.CollectDistinctValues(_doc, rule.Parameter, elements, 400);

                if (values.Count == 0) { Say("No element in this model holds a value in '" + rule.Parameter.Name + "'."); return; }
                // With an empty Example box the first collected value serves as the example.
                if (string.IsNullOrWhiteSpace(example)) example = values[0];

                var inferred = CodeFormatInference.Infer(example, values);
                ApplyInferred(rule, inferred);
                Say("Read " + inferred.SectionCount + " section(s) from '" + example + "' and " + values.Count.ToString("N0") + " real value(s) in this model.");
            }
            catch (Exception ex)
            {
                // Errors are summarised into the footer rather than shown as a dialog; the finally
                // block restores the cursor on every path, including the early return when no
                // values are found.
                Say(ErrorMessages.SummarizeException(ex));
            }
            finally { Mouse.OverrideCursor = null; }
        }

        private void ApplyInferred(CodeRule rule, CodeFormat inferred)
        {
            if (rule == null || inferred == null) return;
            // Copies the inferred format into the rule's existing Format object section by section
            // rather than replacing it, then enables the rule.
            rule.Format.Separator = inferred.Separator;
            rule.Format.Example = inferred.Example;
            rule.Format.Sections.Clear();
            foreach (CodeSection s in inferred.Sections) rule.Format.Sections.Add(s);
            rule.Enabled = true;
            // Rebinding forces the list to redraw with the new sections.
            CodeRulesList.ItemsSource = null;
            CodeRulesList.ItemsSource = _rules.Codes;
        }

        private void LoadRules_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Load PELBEZA audit rules",
                Filter = "PELBEZA audit rules (*.json)|*.json|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog() != true) return;
            // TryLoadCompanyFile reports any problem through its out string; LoadRules then
            // rebuilds so the tab shows what the cache now holds.
            if (!AuditRulesetCache.TryLoadCompanyFile(dialog.FileName, out string problem)) { Say(problem); return; }
            LoadRules();
            Say("Loaded " + System.IO.Path.GetFileName(dialog.FileName) + ".");
        }

        private void SaveRules_Click(object sender, RoutedEventArgs e)
        {
            // Harvested first so the saved file holds the current tab values.
            HarvestRules();
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save PELBEZA audit rules",
                Filter = "PELBEZA audit rules (*.json)|*.json",
                FileName = "PELBEZA_Audit_Rules.json"
            };
            if (dialog.ShowDialog() != true) return;
            if (!AuditRulesetCache.TrySaveCompanyFile(_rules, dialog.FileName, out string problem)) { Say(problem); return; }
            // Reloads after saving so the status lines reflect the saved file.
            LoadRules();
            Say("Saved. Hand that file to the team and everyone audits against the same standard.");
        }

        private void SaveToModel_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) { Say("Open a project first."); return; }
            HarvestRules();
            // The harvested rules are serialised here; the handler writes the JSON into the model,
            // and its reply triggers LoadRules.
            Raise(new AuditRequest { Action = AuditAction.SaveProjectRules, RulesJson = RulesetSerializer.Serialize(_rules) });
        }

        private void ClearFromModel_Click(object sender, RoutedEventArgs e)
        {
            // Without a document this returns with no message.
            if (_doc == null) return;
            Raise(new AuditRequest { Action = AuditAction.ClearProjectRules });
        }

        // ------------------------------------------------------------------
        // export + Power BI
        // ------------------------------------------------------------------

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            if (_report == null) { Say("Run the audit first."); return; }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export audit",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = "PELBEZA_Audit_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx"
            };
            string dir = UserSettings.GetExistingDirectory("exportDir");
            if (!string.IsNullOrEmpty(dir)) dialog.InitialDirectory = dir;
            if (dialog.ShowDialog() != true) return;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The workbook is written on this thread while the wait cursor shows.
                ReportExporter.Export(_report, _rules, dialog.FileName);
                // The chosen file's folder is remembered as the export directory.
                UserSettings.SetValue("exportDir", System.IO.Path.GetDirectoryName(dialog.FileName));
                Say("Exported. Every row carries its element id, so the sheet can be clicked back into Revit.");
            }
            catch (Exception ex)
            {
                Notifier.ShowError("Audit", "The export failed.", ex, _doc);
            }
            finally { Mouse.OverrideCursor = null; }
        }

        private void ExportPbi_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) { Say("Open a project first."); return; }

            // The runs folder is remembered per model under its project info id, or under an empty
            // key when none is returned.
            string modelKey = AuditRunner.GetProjectInfoId(_doc) ?? "";
            string folder = UserSettings.GetDirectoryPath(modelKey);

            // The user picks a folder only when none is stored yet; after that the stored folder
            // is used without asking.
            if (string.IsNullOrEmpty(folder))
            {
                // A folder picker cannot show files, so pick one in the folder — or type a new name there.
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Pick ANY file in the runs folder for this model (or type a name there)",
                    Filter = "All files (*.*)|*.*",
                    CheckFileExists = false,
                    FileName = "select this folder"
                };
                string dir = UserSettings.GetExistingDirectory("exportDir");
                if (!string.IsNullOrEmpty(dir)) dialog.InitialDirectory = dir;
                if (dialog.ShowDialog() != true) return;

                // Only the directory of the picked or typed name is kept; the name itself is
                // discarded.
                folder = System.IO.Path.GetDirectoryName(dialog.FileName);
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) { Say("That folder does not exist."); return; }

                UserSettings.SetDirectoryPath(modelKey, folder);
            }

            Say("Exporting for Power BI - Revit is busy until it finishes; opening families to size them takes a few minutes.");
            // The button stays disabled until the reply arrives in Handler_Finished.
            ExportPbiButton.IsEnabled = false;

            // Progress from the export flows back through ExportProgress.
            var ok = Raise(new AuditRequest
            {
                Action = AuditAction.RunPowerBiExport,
                Rules = _rules,
                PbiFolder = folder,
                RulesetTitle = _rules == null ? null : _rules.Title,
                AddinVersion = UpdateManager.GetCurrentVersion,
                OnProgress = ExportProgress
            });
            // A refused raise never produces a reply, so the button is re-enabled here instead.
            if (!ok) ExportPbiButton.IsEnabled = true;
        }

        /// <summary>
        /// Progress from the export. Only acts when called on the window's own thread, where it
        /// updates the footer and lets the window repaint.
        /// </summary>
        private void ExportProgress(AuditProgress p)
        {
            try
            {
                // Calls from any other thread return without doing anything.
                if (!Dispatcher.CheckAccess()) return;
                // The count shows only when a total is known: Index 3 and Total 40 give '  (3 of
                // 40)'.
                string where = p.Total > 0 ? "  (" + p.Index + " of " + p.Total + ")" : "";
                FooterText.Text = "Exporting for Power BI - " + p.Text + where;
                // Same render-priority pump as PumpUi, so the footer repaints during the export.
                Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            }
            catch { }
        }

        private void Say(string text)
        {
            // Blank or null text leaves the last message in place, so a reply with no line and no
            // notes changes nothing.
            if (!string.IsNullOrWhiteSpace(text)) FooterText.Text = text;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
