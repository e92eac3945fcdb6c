namespace PELBEZA.Models
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using Autodesk.Revit.DB;

    /// <summary>
    /// One group of findings inside a check. The ids are the elements themselves, so every one
    /// of them can be selected, however many there are.
    /// </summary>
    public class HealthIssue : INotifyPropertyChanged
    {
        public string Title { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// Set on its own, separate from ElementIds.Count. CountText and every roll-up use this
        /// value.
        /// </summary>
        public int Count { get; set; }
        public HealthSeverity Severity { get; set; } = HealthSeverity.Warning;

        public List<ElementId> ElementIds { get; } = new List<ElementId>();

        public string SeverityText => Severity.ToString();
        public string CountText => Count.ToString("N0");
        /// <summary>
        /// Based on ElementIds, not Count, so a finding can show a count and still have nothing to
        /// select.
        /// </summary>
        public bool HasElements => ElementIds.Count > 0;

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// One categorised section on the Health Check tab. Every section carries its own
    /// findings, severity, and skip reason, so a section that could not run STATES that it
    /// could not run.
    /// </summary>
    public class HealthCheckSection : INotifyPropertyChanged
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string SkippedReason { get; set; }

        public bool WasSkipped => !string.IsNullOrEmpty(SkippedReason);

        public HealthSeverity Severity
        {
            get
            {
                // A skipped section always reads Info, even when it holds issues.
                if (WasSkipped) return HealthSeverity.Info;
                if (Issues.Count == 0) return HealthSeverity.Pass;
                HealthSeverity worst = HealthSeverity.Pass;
                // The worst severity is whichever value compares greatest in the enum's order.
                foreach (HealthIssue i in Issues) if (i.Severity > worst) worst = i.Severity;
                return worst;
            }
        }

        public int TotalCount
        {
            get { int n = 0; foreach (HealthIssue i in Issues) n += i.Count; return n; }
        }

        /// <summary>
        /// When set, shown instead of the computed status.
        /// </summary>
        public string StatusOverride { get; set; }

        /// <summary>
        /// For example, two issues with counts 3 and 1200 read "2 findings · 1,203", with digit
        /// grouping set by the current culture.
        /// </summary>
        public string StatusText => !string.IsNullOrEmpty(StatusOverride) ? StatusOverride
            : WasSkipped ? "SKIPPED"
            : Issues.Count == 0 ? "PASS"
            : $"{Issues.Count} finding{(Issues.Count == 1 ? "" : "s")} · {TotalCount:N0}";

        public string HeaderText => $"{Title}   —   {StatusText}";

        public ObservableCollection<HealthIssue> Issues { get; } = new ObservableCollection<HealthIssue>();

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>The whole health check - every section, plus the rolled-up grade.</summary>
    public class HealthCheckReport
    {
        public string DocumentTitle { get; set; }
        public DateTime RunAt { get; set; } = DateTime.Now;

        public List<HealthCheckSection> Sections { get; } = new List<HealthCheckSection>();

        public int CriticalCount => Sections.Count(s => s.Severity == HealthSeverity.Critical);
        public int WarningCount  => Sections.Count(s => s.Severity == HealthSeverity.Warning);
        public int PassCount     => Sections.Count(s => s.Severity == HealthSeverity.Pass);
        public int SkippedCount  => Sections.Count(s => s.WasSkipped);

        /// <summary>
        /// Pass = 100, Info = 100, Warning = 50, Critical = 0, averaged over the sections that
        /// actually ran. A skipped section has no result, so it does not count either way.
        /// </summary>
        public int Score
        {
            get
            {
                // Skipped sections are always Info, but they are taken out here before scoring.
                List<HealthCheckSection> ran = Sections.Where(s => !s.WasSkipped).ToList();
                // With no section run the score is 0, which grades as POOR.
                if (ran.Count == 0) return 0;
                double sum = 0;
                foreach (HealthCheckSection s in ran)
                    sum += s.Severity == HealthSeverity.Pass ? 100 : s.Severity == HealthSeverity.Warning ? 50 : s.Severity == HealthSeverity.Info ? 100 : 0;
                // Math.Round rounds halves to even. For example, Pass, Pass, Warning and Critical
                // give 250 / 4 = 62.5, which rounds to 62 and grades NEEDS WORK.
                return (int)Math.Round(sum / ran.Count);
            }
        }

        public string Grade
        {
            get
            {
                int s = Score;
                if (s >= 90) return "EXCELLENT";
                if (s >= 75) return "GOOD";
                if (s >= 50) return "NEEDS WORK";
                return "POOR";
            }
        }

        public IEnumerable<HealthIssue> AllIssues => Sections.SelectMany(s => s.Issues);
        public int TotalIssues => AllIssues.Count();
        /// <summary>
        /// Adds up each issue's Count, not the number of element ids.
        /// </summary>
        public int TotalElements => AllIssues.Sum(i => i.Count);

        public int IssueCount(HealthSeverity severity) => AllIssues.Count(i => i.Severity == severity);
    }

    /// <summary>
    /// One bar on the health card, with its count and the width it is drawn at.
    /// </summary>
    public class HealthChartBar
    {
        public const double TrackWidth = 260;

        public string SectionTitle { get; set; } = "";
        public string Label { get; set; } = "";
        public string Detail { get; set; } = "";
        public int Value { get; set; }
        public double BarFraction { get; set; }
        public HealthSeverity Severity { get; set; }
        public HealthIssue Issue { get; set; }

        public string ValueText => Value.ToString("N0");
        /// <summary>
        /// A non-zero bar is never narrower than 3 so it stays visible. For example, a fraction of
        /// 0.005 gives 1.3, drawn at 3; 0.5 gives 130.
        /// </summary>
        public double BarWidth => BarFraction > 0 ? Math.Max(3, BarFraction * TrackWidth) : 0;
    }

    /// <summary>
    /// One row of a saved health baseline - just enough for the next run to compare against.
    /// </summary>
    public class HealthBaselineRow
    {
        public string Key { get; set; } = "";
        public string Title { get; set; } = "";
        public string Status { get; set; } = "";
        public int Findings { get; set; }
        public int Elements { get; set; }
    }

    /// <summary>
    /// A previously saved health check.
    /// </summary>
    public class HealthBaseline
    {
        public DateTime RunAt { get; set; }
        public string FileName { get; set; } = "";
        public string DocumentTitle { get; set; } = "";
        public int Score { get; set; }
        public List<HealthBaselineRow> Rows { get; } = new List<HealthBaselineRow>();
    }

    /// <summary>
    /// One row of the trend panel - a check as it stands now, against the run before.
    /// </summary>
    public class HealthTrendRow
    {
        public string Title { get; set; } = "";
        public int Was { get; set; }
        public int Now { get; set; }
        public bool IsNew { get; set; }

        /// <summary>
        /// A positive Delta means more findings than last time, which reads as worse.
        /// </summary>
        public int Delta => Now - Was;
        public string WasText => IsNew ? "—" : Was.ToString("N0");
        public string NowText => Now.ToString("N0");
        /// <summary>
        /// For example, Was 10 and Now 7 read "−3 fixed"; a new row reads "new" whatever its
        /// counts.
        /// </summary>
        public string DeltaText => IsNew ? "new" : Delta == 0 ? "no change" : Delta > 0 ? $"+{Delta:N0} worse" : $"−{-Delta:N0} fixed";
        /// <summary>
        /// A new or unchanged row is neutral, a rise is Critical and a fall is Pass.
        /// </summary>
        public HealthSeverity Tone => IsNew || Delta == 0 ? HealthSeverity.Info : Delta > 0 ? HealthSeverity.Critical : HealthSeverity.Pass;
    }
}
