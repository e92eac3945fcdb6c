using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Alignment;
using ElementPlacement;
using PELBEZA.Models;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Ellipse = System.Windows.Shapes.Ellipse;

namespace PELBEZA.UI;

/// <summary>
/// Model Health Check — onboarding and handover QA.
///
/// The audit itself is <see cref="HealthCheckRunner"/>; this window only runs it, paints
/// it and saves it. Both the run and the export are <b>read-only</b> against the model.
/// </summary>
public partial class HealthCheckWindow : Window
{
    private readonly Document _doc;
    private readonly UIDocument _uiDoc;
    private readonly HealthCheckRunner _service = new();
    private string _lastRunSummary = "";

    // The checks and the severities that ran, as the "Parts of the audit" controls below it.
    // Built once per run (BuildFilterItems), so the tick state carries over by name while
    // the tally next to each one refreshes. Ticking a severity off means "hide its findings", not
    // "don't look for them" — see ApplyFindingFilter.
    private readonly ObservableCollection<CheckFilterItem> _severityItems = new();
    private readonly ObservableCollection<CheckFilterItem> _checkItems = new();

    private HealthCheckReport? _report;
    private HealthIssue? _selectedIssue;
    private HealthBaseline? _baseline;

    public HealthCheckWindow(UIDocument uiDoc)
    {
        InitializeComponent();
        Icon = AppIcon.Source;

        _uiDoc = uiDoc;
        // _doc is null when no UIDocument is passed.
        _doc = uiDoc?.Document;

        SeverityList.ItemsSource = _severityItems;
        CheckList.ItemsSource = _checkItems;
        // The dropdowns read "All severities" and "All checks" before any run.
        UpdateFilterSummaries();

        OriginatorBox.Text = UserSettings.Originator;
        OwnerBox.Text = UserSettings.Owner;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e) => Close();

    // ─── Run ────────────────────────────────────────────────────────────────

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        RunButton.IsEnabled = false;
        FooterText.Text = "Auditing… Revit will be busy until this finishes.";
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var originator = OriginatorBox.Text?.Trim() ?? "";
            var owner = OwnerBox.Text?.Trim() ?? "";
            UserSettings.SetOriginatorAndOwner(originator, owner);

            // Progress is pushed up from the audit as each check starts. The line is re-pumped
            // by PumpUi, because the run is a single synchronous call on the UI thread with
            // nothing else to process it.
            _report = _service.RunChecks(_doc, originator, owner, name =>
            {
                // An empty check name is ignored, so the footer never shows "Auditing — …" with no
                // name in it.
                if (name.Length == 0) return;
                FooterText.Text = "Auditing — " + name + "…";
                PumpUi();
            });
            // A finding from the previous report is no longer on screen, so the selection and its
            // buttons reset until a new one is clicked.
            _selectedIssue = null;

            SelectButton.IsEnabled = false;
            ShowButton.IsEnabled = false;
            ExportButton.IsEnabled = true;

            // Order matters: the filter lists must be rebuilt from the new report before
            // ApplyFindingFilter reads their ticks, and the baseline card needs _report already
            // set.
            BuildFilterItems();
            BuildCharts();
            ApplyFindingFilter();
            UpdateScoreCard();
            UpdateBaselineCard();

            // For example, 12 sections with 2 skipped read "10 check(s) ran, 2 skipped".
            // ApplyFindingFilter puts this summary back whenever no filter is in effect.
            _lastRunSummary =
                $"Audited {_report.DocumentTitle} at {_report.RunAt:HH:mm} · " +
                $"{(_report.Sections.Count - _report.SkippedCount)} check(s) ran, " +
                $"{_report.SkippedCount} skipped · " +
                $"{_report.TotalIssues:N0} finding(s) over {_report.TotalElements:N0} element(s) · " +
                "read-only, nothing was modified.";
            FooterText.Text = _lastRunSummary;
        }
        catch (Exception ex)
        {
            // A half-finished run must not leave a previous run's report on screen looking current.
            _report = null;
            _lastRunSummary = "";
            ScoreText.Text = "—";
            GradeText.Text = "not run";
            DonutScoreText.Text = "—";
            DonutGradeText.Text = "not run";
            SectionsList.ItemsSource = null;
            CheckBars.ItemsSource = null;
            TopIssueBars.ItemsSource = null;
            DonutCanvas.Children.Clear();
            DonutLegend.ItemsSource = null;
            ExportButton.IsEnabled = false;
            SelectButton.IsEnabled = false;
            ShowButton.IsEnabled = false;
            EmptyHint.Text = "The last run failed — the previous result has been cleared. Re-run the audit.";
            EmptyHint.Visibility = Visibility.Visible;

            Notifier.ShowError("Health Check",
                "The audit stopped partway. Nothing in the model was changed — try again, and if it repeats, send the log.",
                ex, _doc);
            FooterText.Text = "Failed: " + Notifier.LastMessage;
        }
        finally
        {
            // Mouse.OverrideCursor applies to the whole application, not just this window, so it
            // is cleared on both the success and the failure path.
            Mouse.OverrideCursor = null;
            RunButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// This assumes a report is present; it is only called after a successful run.
    /// </summary>
    private void UpdateScoreCard()
    {
        ScoreText.Text = _report.Score.ToString();
        GradeText.Text = _report.Grade;
        DonutScoreText.Text = _report.Score.ToString();
        DonutGradeText.Text = _report.Grade;
        CriticalText.Text = $"{_report.CriticalCount} critical";
        WarnText.Text = $"{_report.WarningCount} warning";
        PassText.Text = $"{_report.PassCount} pass";

        // The score colour is the pass colour at 90 and above, warning from 50 to 89, and critical
        // below 50; for example, 72 is drawn in the warning colour.
        var brush = HealthSeverityBrushConverter.BrushFor(
            _report.Score >= 90 ? HealthSeverity.Pass :
            _report.Score >= 50 ? HealthSeverity.Warning : HealthSeverity.Critical);
        ScoreText.Foreground = brush;
        GradeText.Foreground = brush;
        DonutScoreText.Foreground = brush;
        DonutGradeText.Foreground = brush;
    }

    /// <summary>
    /// Lets the progress line show while a check runs. The run is one synchronous call on the
    /// UI thread, so without this every per-check announcement would be set but none of them
    /// could repaint.
    /// </summary>
    private void PumpUi()
    {
        // Invoking an empty action at Render priority lets queued work at that priority or higher,
        // including layout and rendering, run first, so the progress text set just before it gets
        // painted. A failure here only costs a repaint, so it is swallowed rather than allowed to
        // abort the audit.
        try { Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render); }
        catch { }
    }

    // ─── Baseline: last week's export, to show what got fixed ───────────────

    private void ImportBaseline_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Load a previous Health Check export",
            Filter = "Excel Workbook (*.xlsx)|*.xlsx|All files (*.*)|*.*",
        };
        // Start from the last baseline that was loaded.
        var reports = UserSettings.GetExistingFile("healthBaselinePath");
        // An empty result leaves the dialog at its own starting folder.
        if (reports.Length > 0) dialog.FileName = reports;
        if (dialog.ShowDialog() != true) return;

        try
        {
            var baseline = _service.LoadBaseline(dialog.FileName);
            if (baseline == null)
            {
                MessageBox.Show(
                    "That workbook has no Baseline sheet, so it isn't a PELBEZA health check export.\n\n"
                    + "Use a file written by this window's \"Export to Excel\" button.",
                    "Nothing to compare", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _baseline = baseline;
            // The path is remembered only after a successful load, so a rejected file is not
            // offered again.
            UserSettings.SetFilePath("healthBaselinePath", dialog.FileName);
            UpdateBaselineCard();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not read that file:\n\n" + ex.Message, "Import failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ClearBaseline_Click(object sender, RoutedEventArgs e)
    {
        _baseline = null;
        UpdateBaselineCard();
    }

    private void UpdateBaselineCard()
    {
        ClearBaselineButton.Visibility = _baseline == null ? Visibility.Collapsed : Visibility.Visible;

        // With only a baseline, or only a report, the card shows the hint instead of a comparison.
        var compared = _baseline != null && _report != null;
        BaselinePanel.Visibility = compared ? Visibility.Visible : Visibility.Collapsed;
        BaselineHintText.Visibility = compared ? Visibility.Collapsed : Visibility.Visible;

        if (!compared)
        {
            BaselineHintText.Text = _baseline == null
                ? "Export a health check today, run it again next week, then load the old file here — "
                  + "this card shows what actually got fixed, per check. "
                  + "Any PELBEZA health-check export works."
                : "Loaded " + _baseline.FileName + ". Run the health check to compare against it.";
            return;
        }

        BaselineFileText.Text = $"{_baseline.FileName} · {_baseline.RunAt:yyyy-MM-dd HH:mm}";

        // For example, 68 → 75 reads "(+7)", while 75 → 68 reads "(-7)" because a negative int
        // prints its own sign.
        var scoreDelta = _report.Score - _baseline.Score;
        BaselineScoreText.Text =
            $"score {_baseline.Score} → {_report.Score}" +
            (scoreDelta == 0 ? "  (no change)" : scoreDelta > 0 ? $"  (+{scoreDelta})" : $"  ({scoreDelta})");

        // A rising score takes the pass colour, a falling one critical, and no change info.
        var direction = scoreDelta > 0 ? HealthSeverity.Pass
            : scoreDelta < 0 ? HealthSeverity.Critical
            : HealthSeverity.Info;
        BaselineScoreText.Foreground = HealthSeverityBrushConverter.BrushFor(direction);
        BaselineScorePill.Background = (Brush)new HealthSeverityBrushConverter { Mode = "Background" }
            .Convert(direction, typeof(Brush), null, CultureInfo.CurrentCulture);

        // The headline: for every check, what it found then and what it finds now. Rows marked
        // new are listed but left out of the totals — adding a check is progress, not regression.
        var rows = HealthCheckRunner.BuildTrendRows(_report, _baseline);
        TrendRows.ItemsSource = rows;

        // Only rows not marked new are summed. For example, rows 40 → 25 and a new one 0 → 10
        // total "40 → 25".
        var before = rows.Where(t => !t.IsNew).Sum(t => t.Was);
        var now = rows.Where(t => !t.IsNew).Sum(t => t.Now);
        BaselineElementsText.Text = $"elements affected {before:N0} → {now:N0}";

        // Comparing runs of two different models is technically fine and practically
        // meaningless, so say so rather than showing a confident-looking trend.
        var sameModel = string.Equals(_baseline.DocumentTitle ?? "", _report.DocumentTitle ?? "",
            StringComparison.OrdinalIgnoreCase);
        BaselineModelWarning.Visibility = sameModel ? Visibility.Collapsed : Visibility.Visible;
        if (!sameModel)
            BaselineModelWarning.Text =
                $"That baseline was taken on '{_baseline.DocumentTitle}', not '{_report.DocumentTitle}'. " +
                "The comparison is still shown, but it is comparing two different models.";
    }

    // ─── Charts: open it and see where the problems are ─────────────────────

    /// <summary>
    /// Everything a person wants to see first — donut, per-check bars and the
    /// worst-affected findings — drawn from the report that's already on screen. Purely
    /// presentational: no scan is re-run to draw any of it.
    /// </summary>
    private void BuildCharts()
    {
        BuildDonut();
        BuildCheckBars();
        BuildTopIssues();
    }

    private void BuildDonut()
    {
        // Severities with nothing in them are dropped, so DrawDonut never receives a zero-count
        // slice.
        var slices = new[] { HealthSeverity.Critical, HealthSeverity.Warning, HealthSeverity.Info }
            .Select(s => (Count: _report!.IssueCount(s), Severity: s))
            .Where(s => s.Count > 0)
            .ToList();
        DrawDonut(DonutCanvas, slices);

        // The legend lists every severity, including those nothing fell into; when there are
        // no findings at all, a Pass row leads it.
        var legend = new[] { HealthSeverity.Critical, HealthSeverity.Warning, HealthSeverity.Info }
            .Select(s => new HealthChartBar
            {
                Severity = s,
                Value = _report!.IssueCount(s),
                Label = $"{_report.IssueCount(s):N0} {s.ToString().ToLowerInvariant()}",
            })
            .ToList();

        // The Pass row has no value; it only labels the empty donut.
        if (slices.Count == 0)
            legend.Insert(0, new HealthChartBar { Severity = HealthSeverity.Pass, Label = "no findings — every check passed" });

        DonutLegend.ItemsSource = legend;
    }

    private void BuildCheckBars()
    {
        // Skipped checks are kept out of this ordering and appended afterwards, so they always sit
        // at the bottom whatever their value.
        var bars = _report!.Sections
            .Where(s => !s.WasSkipped)
            .Select(s => new HealthChartBar
            {
                SectionTitle = s.Title,
                Label = s.Title,
                Detail = s.Issues.Count == 0 ? "clean" : $"{s.Issues.Count} finding{(s.Issues.Count == 1 ? "" : "s")}",
                Value = s.TotalCount,
                Severity = s.Severity,
            })
            .OrderByDescending(b => b.Value)
            .ToList();

        // Skipped checks are listed too so "nothing wrong" can't be mistaken for "nothing ran".
        bars.AddRange(_report.Sections.Where(s => s.WasSkipped).Select(s => new HealthChartBar
        {
            SectionTitle = s.Title,
            Label = s.Title,
            Detail = "skipped — " + s.SkippedReason,
            Value = 0,
            Severity = HealthSeverity.Info,
        }));

        // Skipped bars have value 0, so they scale to an empty bar.
        Scale(bars);
        CheckBars.ItemsSource = bars;
        CheckBarsEmpty.Visibility = bars.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BuildTopIssues()
    {
        // The ten findings with the highest counts, across all checks.
        var bars = _report!.Sections
            .SelectMany(s => s.Issues.Select(i => (Section: s, Issue: i)))
            .Where(x => x.Issue.Count > 0)
            .OrderByDescending(x => x.Issue.Count)
            .Take(10)
            .Select(x => new HealthChartBar
            {
                SectionTitle = x.Section.Title,
                Label = x.Issue.Title,
                Detail = string.IsNullOrWhiteSpace(x.Issue.Detail) ? x.Section.Title : x.Section.Title + " · " + x.Issue.Detail,
                Value = x.Issue.Count,
                Severity = x.Issue.Severity,
                Issue = x.Issue,
            })
            .ToList();

        Scale(bars);
        TopIssueBars.ItemsSource = bars;
        TopIssuesEmpty.Text = "Nothing to show — no finding names any elements.";
        TopIssuesEmpty.Visibility = bars.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void Scale(List<HealthChartBar> bars)
    {
        // The largest bar fills 1.0; for example, values 200 and 50 give 1.0 and 0.25. An empty
        // list or a maximum of zero gives every bar 0 instead of dividing by zero.
        var max = bars.Count == 0 ? 0 : bars.Max(b => b.Value);
        foreach (var b in bars)
            b.BarFraction = max <= 0 ? 0 : (double)b.Value / max;
    }

    private static readonly Color CardBg = Color.FromRgb(0x16, 0x1B, 0x22);

    /// <summary>
    /// Draws one donut chart into a fixed-size <see cref="Canvas"/>. The size is owned by the
    /// XAML (a Canvas with an explicit Width/Height honours it); this only places the slices.
    /// </summary>
    private static void DrawDonut(Canvas canvas, List<(int Count, HealthSeverity Severity)> slices)
    {
        canvas.Children.Clear();

        // This reads the explicit Width from the XAML, not ActualWidth, so drawing also works
        // before the first layout pass. With Width 180 the outer radius is 87 and the inner about
        // 59.2. The 3-unit margin keeps the 1.5 slice border inside the canvas.
        var size = canvas.Width;
        var cx = size / 2d;
        var cy = size / 2d;
        var outer = size / 2d - 3d;
        var inner = outer * 0.68;

        var total = slices.Sum(s => s.Count);
        if (total <= 0)
        {
            AddRing(canvas, cx, cy, outer, inner, HealthSeverityBrushConverter.ColorFor(HealthSeverity.Pass));
            return;
        }
        // A single slice would be a 360° arc whose start and end points coincide, which an
        // ArcSegment draws as nothing, so a full ring is drawn instead.
        if (slices.Count == 1)
        {
            AddRing(canvas, cx, cy, outer, inner, HealthSeverityBrushConverter.ColorFor(slices[0].Severity));
            return;
        }

        // Screen y points down, so -90° is twelve o'clock and angles grow clockwise. With 3
        // critical and 1 warning, critical sweeps 270°, from -90° to 180°.
        double start = -90d;
        foreach (var s in slices)
        {
            var sweep = 360d * s.Count / total;
            AddSegment(canvas, cx, cy, outer, inner, start, start + sweep,
                HealthSeverityBrushConverter.ColorFor(s.Severity));
            start += sweep;
        }
    }

    private static void AddRing(Canvas canvas, double cx, double cy, double outer, double inner, Color color)
    {
        // The stroke is centred on the mid radius, so a thickness of outer minus inner fills
        // exactly the band between the two circles. For example, 87 and 59.2 give radius 73.1 and
        // thickness 27.8.
        var radius = (outer + inner) / 2d;
        var ring = new Ellipse { Width = radius * 2, Height = radius * 2 };
        ring.Stroke = new SolidColorBrush(color);
        ring.StrokeThickness = outer - inner;
        Canvas.SetLeft(ring, cx - radius);
        Canvas.SetTop(ring, cy - radius);
        canvas.Children.Add(ring);
    }

    private static void AddSegment(Canvas canvas, double cx, double cy, double outer, double inner,
        double startDeg, double endDeg, Color color)
    {
        // Without the large-arc flag an ArcSegment takes the shorter of the two possible arcs, so
        // any slice over 180° would be drawn as its complement.
        var large = endDeg - startDeg > 180d;
        // The outer arc runs clockwise, a line steps inward, the inner arc runs back
        // counter-clockwise, and IsClosed closes the figure to the start point.
        var figure = new PathFigure { StartPoint = OnCircle(cx, cy, outer, startDeg), IsClosed = true };
        figure.Segments.Add(new ArcSegment(OnCircle(cx, cy, outer, endDeg), new Size(outer, outer),
            0, large, SweepDirection.Clockwise, true));
        figure.Segments.Add(new LineSegment(OnCircle(cx, cy, inner, endDeg), true));
        figure.Segments.Add(new ArcSegment(OnCircle(cx, cy, inner, startDeg), new Size(inner, inner),
            0, large, SweepDirection.Counterclockwise, true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);

        // The thin card-coloured border is what makes adjacent slices readable rather than
        // one unbroken blob.
        canvas.Children.Add(new Path
        {
            Data = geometry,
            Fill = new SolidColorBrush(color),
            Stroke = new SolidColorBrush(CardBg),
            StrokeThickness = 1.5,
        });
    }

    private static Point OnCircle(double cx, double cy, double r, double deg)
    {
        var rad = deg * Math.PI / 180d;
        return new Point(cx + r * Math.Cos(rad), cy + r * Math.Sin(rad));
    }

    // ─── Chart interaction ───────────────────────────────────────────────────

    /// <summary>
    /// A bar that carries a finding selects that finding, and a double-click shows it in the
    /// model. Any other bar leaves <b>only its check ticked in "Parts of the audit"</b> (with
    /// every severity ticked) and switches to the Findings tab — so the filter can be seen,
    /// re-ticked, or cleared from there.
    ///
    /// Never changes the model: this only toggles which already-computed findings are
    /// rebuilt.
    /// </summary>
    private void ChartBar_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not HealthChartBar bar) return;

        if (bar.Issue != null)
        {
            SelectIssue(bar.Issue);
            // ShowInModel_Click does not read its event arguments, and it shows its own message
            // when the finding has no elements.
            if (e != null && e.ClickCount == 2) ShowInModel_Click(sender!, null!);
            return;
        }

        SetAll(_severityItems, _ => true);
        // Checks are matched to the bar by exact title.
        SetAll(_checkItems, c => string.Equals(c.Name, bar.SectionTitle, StringComparison.Ordinal));
        AfterFilterChange();
        MainTabs.SelectedIndex = 1;
    }

    /// <summary>Untick everything to the one matching severity and switch to the Findings tab.</summary>
    private void Legend_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not HealthChartBar bar) return;
        // Legend clicks before any run are ignored.
        if (_report == null) return;

        SetAll(_checkItems, _ => true);
        // Severity filter items are named by the enum's ToString, so the legend's severity is
        // matched as that text; the Pass row ticks only Pass.
        SetAll(_severityItems, s => string.Equals(s.Name, bar.Severity.ToString(), StringComparison.Ordinal));
        AfterFilterChange();
        MainTabs.SelectedIndex = 1;
    }

    // ─── Parts of the audit ──────────────────────────────────────────────────
    //
    // The filter is built once per run from what was actually in the report (so the list matches
    // the model exactly) and carries its state across runs by name rather than by position, so
    // ticking a box before re-running doesn't silently come back unticked just because a check
    // moved. Rebuilding the findings is not the same as re-running the audit — the scan is not
    // repeated, only the part of it that is on screen.

    /// <summary>
    /// Seeds the two filter lists from the completed run: one box per check and one per severity.
    /// Whatever the person had switched off stays off for any name that is still there.
    /// </summary>
    private void BuildFilterItems()
    {
        // The tick states are taken before the lists are cleared; they are keyed by name, so a
        // check that moved position keeps its tick.
        var sectionState = _severityItems.ToDictionary(i => i.Name, i => i.IsSelected, StringComparer.Ordinal);
        var issueState = _checkItems.ToDictionary(i => i.Name, i => i.IsSelected, StringComparer.Ordinal);

        _severityItems.Clear();
        // Pass gets a row even though no finding carries it. Its count is the checks that ran and
        // found nothing.
        foreach (var severity in new[] { HealthSeverity.Critical, HealthSeverity.Warning, HealthSeverity.Info, HealthSeverity.Pass })
        {
            var name = severity.ToString();
            _severityItems.Add(new CheckFilterItem
            {
                Name = name,
                Count = severity == HealthSeverity.Pass
                    ? _report!.Sections.Count(s => !s.WasSkipped && s.Issues.Count == 0)
                    : _report!.IssueCount(severity),
                IsSelected = !sectionState!.TryGetValue(name, out var keep) || keep,
            });
        }

        _checkItems.Clear();
        foreach (var section in _report!.Sections)
        {
            _checkItems.Add(new CheckFilterItem
            {
                Name = section.Title,
                Count = section.Issues.Count,
                IsSelected = !issueState.TryGetValue(section.Title, out var keep) || keep,
            });
        }

        UpdateFilterSummaries();
    }

    private static void SetAll(ObservableCollection<CheckFilterItem> items, Func<CheckFilterItem, bool> selector)
    {
        foreach (var item in items) item.IsSelected = selector(item);
    }

    private static HashSet<string> Ticked(IEnumerable<CheckFilterItem> items) =>
        new(items.Where(i => i.IsSelected).Select(i => i.Name), StringComparer.Ordinal);

    /// <summary>What the collapsed dropdown reads when nothing needs its list to be expanded.</summary>
    private static string SummaryFor(ICollection<CheckFilterItem> items, string noun)
    {
        var total = items.Count;
        var ticked = items.Count(i => i.IsSelected);
        // An empty list (before any run) reads "All …" rather than "None". Other examples: 4 of 4
        // reads "All severities (4)", and 2 of 4 reads "2 of 4 severities".
        if (total == 0) return "All " + noun;
        if (ticked == total) return $"All {noun} ({total})";
        if (ticked == 0) return "None — nothing shown";
        if (ticked == 1) return items.First(i => i.IsSelected).Name;
        return $"{ticked} of {total} {noun}";
    }

    private void UpdateFilterSummaries()
    {
        SeverityDropToggle.Content = SummaryFor(_severityItems, "severities");
        CheckDropToggle.Content = SummaryFor(_checkItems, "checks");
    }

    private void AfterFilterChange()
    {
        UpdateFilterSummaries();
        ApplyFindingFilter();
    }

    private void FilterCheck_Click(object sender, RoutedEventArgs e) => AfterFilterChange();

    /// <summary>Refilters the finding list as text is typed.</summary>
    private void FindingSearch_Changed(object sender, TextChangedEventArgs e) => AfterFilterChange();

    private void SeverityAll_Click(object sender, RoutedEventArgs e)
    {
        SetAll(_severityItems, _ => true);
        AfterFilterChange();
    }

    /// <summary>Critical + Warning, i.e. "show me what's wrong" without Info/Pass noise.</summary>
    private void SeverityProblems_Click(object sender, RoutedEventArgs e)
    {
        // This compares against the enum names as text, matching how the filter items are named.
        SetAll(_severityItems, s => s.Name == "Critical" || s.Name == "Warning");
        AfterFilterChange();
    }

    private void ChecksAll_Click(object sender, RoutedEventArgs e)
    {
        SetAll(_checkItems, _ => true);
        AfterFilterChange();
    }

    private void ChecksNone_Click(object sender, RoutedEventArgs e)
    {
        SetAll(_checkItems, _ => false);
        AfterFilterChange();
    }

    /// <summary>Back to its own default: everything ticked, nothing typed, selectable-only off.</summary>
    private void ResetFilters_Click(object sender, RoutedEventArgs e)
    {
        SetAll(_severityItems, _ => true);
        SetAll(_checkItems, _ => true);
        FindingSearchBox.Text = "";
        OnlySelectableCheck.IsChecked = false;
        AfterFilterChange();
    }

    /// <summary>
    /// Rebuilds the finding list from the controls: which checks were kept, which severities,
    /// whether only findings with elements count, and what the search box has in it. A check
    /// that found nothing is listed whenever its own severity is ticked; a check with findings
    /// is listed with only the findings that survive the filter.
    /// </summary>
    private void ApplyFindingFilter()
    {
        if (_report == null) return;

        var severities = Ticked(_severityItems);
        var checks = Ticked(_checkItems);
        // A missing control or missing text is treated as an empty query.
        var query = FindingSearchBox?.Text?.Trim() ?? "";
        var onlySelectable = OnlySelectableCheck?.IsChecked == true;

        var sections = new List<HealthCheckSection>();
        foreach (var s in _report.Sections)
        {
            // An unticked check hides its whole section, whatever its findings.
            if (!checks.Contains(s.Title)) continue;

            if (s.Issues.Count == 0)
            {
                // A check that found nothing has no row per severity to filter on — its own
                // severity is the hook.
                if (severities.Contains(s.Severity.ToString()))
                {
                    sections.Add(s);
                }
                continue;
            }

            // The search matches the title or the detail, ignoring case; an empty query matches
            // every finding.
            var matching = s.Issues.Where(i =>
                severities.Contains(i.Severity.ToString())
                    && (!onlySelectable || i.HasElements)
                    && (query.Length == 0
                        || (i.Title ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                        || (i.Detail ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            if (matching.Count == 0) continue;

            // The copy keeps the section's key, title, description and skipped reason; only its
            // findings are narrowed.
            var scoped = new HealthCheckSection
            {
                Key = s.Key,
                Title = s.Title,
                Description = s.Description,
                SkippedReason = s.SkippedReason,
                // Showing fewer rows under the same count word would overstate what matched.
                StatusOverride = matching.Count == s.Issues.Count
                    ? null
                    : $"{matching.Count} of {s.Issues.Count} shown · {matching.Sum(i => i.Count):N0}",
            };
            foreach (var i in matching) scoped.Issues.Add(i);
            sections.Add(scoped);
        }

        SectionsList.ItemsSource = sections;

        var shownFindings = sections.Sum(s => s.Issues.Count);
        // Hiding a clean check counts as filtering too, because it lowers the section count even
        // though no finding was hidden.
        var filtered = shownFindings != _report.TotalIssues || sections.Count != _report.Sections.Count;
        EmptyHint.Visibility = sections.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (sections.Count == 0)
            EmptyHint.Text = "Nothing matches these filters. Press \"↺ Reset filters\" to see everything again.";

        FooterText.Text = filtered
            ? $"Filtered: {shownFindings:N0} of {_report.TotalIssues:N0} finding(s) across {sections.Count} of {_report.Sections.Count} check(s)."
            : _lastRunSummary;
    }

    private void Issue_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not HealthIssue issue) return;
        SelectIssue(issue);

        // A double-click is the one with an obvious "do the thing" meaning, so it does it
        // rather than asking for a second button press.
        if (e != null && e.ClickCount == 2 && issue.HasElements)
            ShowInModel_Click(sender!, null!);
    }

    private void SelectIssue(HealthIssue issue)
    {
        _selectedIssue = issue;
        SelectButton.IsEnabled = issue.HasElements;
        ShowButton.IsEnabled = issue.HasElements;
        FooterText.Text = issue.HasElements
            ? $"Selected finding: {issue.Title} ({issue.Count:N0}) — \"Show in Model\" jumps to them, \"Select in Revit\" only selects them."
            : "Selected finding: " + issue.Title + " — this one has no element list to select.";
    }

    private void ShowInModel_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedIssue == null || !_selectedIssue.HasElements)
        {
            MessageBox.Show("Click a finding in the report first.", "Nothing selected",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var shown = ElementSelection.SelectElements(_uiDoc, _selectedIssue.ElementIds);
        FooterText.Text = shown.Message;
        // The warning box appears only when nothing at all could be shown; a partial result is
        // reported in the footer only.
        if (!shown.Succeeded && shown.Shown == 0)
            MessageBox.Show(shown.Message, "Show in Model", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void SelectInRevit_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedIssue == null || !_selectedIssue.HasElements)
        {
            MessageBox.Show("Click a finding in the report first.", "Nothing selected",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var live = ElementSelection.ExpandToInstances(_doc, _selectedIssue.ElementIds);
            // When the set is empty, the Revit selection is left as it was.
            if (live.Count == 0)
            {
                MessageBox.Show("None of those elements are still in the model — re-run the check.",
                    "Nothing to select", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _uiDoc.Selection.SetElementIds(live);
            FooterText.Text = $"Selected {live.Count:N0} element(s) in Revit — close this window to see them highlighted.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not select those elements:\n\n" + ex.Message, "Select in Revit",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_report == null)
        {
            MessageBox.Show("Run the health check first.", "Nothing to export",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Characters not allowed in file names, such as ':' or '/', become '_' so the suggested
        // name is always writable.
        var safeModel = new string((_report.DocumentTitle ?? "Model").Select(
            c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Health Check",
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            FileName = $"PELBEZA_HealthCheck_{safeModel}_{_report.RunAt:yyyyMMdd_HHmm}.xlsx",
            InitialDirectory = UserSettings.GetExistingDirectory("exportDir"),
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            _service.ExportToExcel(_report, dialog.FileName);
            // The folder is remembered only after a successful write.
            UserSettings.SetValue("exportDir", System.IO.Path.GetDirectoryName(dialog.FileName));
            MessageBox.Show(
                "Wrote:\n" + dialog.FileName + "\n\n"
                + "Keep this file — loading it back into \"Compared to a previous run\" after the "
                + "next audit shows what got fixed.",
                "Health check exported", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not write the report:\n\n" + ex.Message, "Export failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
