using System.Collections.Generic;
using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>The result of one audit run: a section per check, the run stamp and the score.</summary>
    public class AuditReport
    {
        public AuditRunStamp Stamp { get; set; }
        public List<AuditSection> Sections { get; } = new List<AuditSection>();
        public List<string> Notes { get; } = new List<string>();
        public bool IsPartial { get; set; }
        public long ElapsedMs { get; set; }
        public AuditScore Score { get; private set; } = new AuditScore();

        /// <summary>Every row of every finding, in section order.</summary>
        public IEnumerable<AuditRow> AllRows
        {
            get { return Sections.SelectMany(s => s.Findings).SelectMany(f => f.Rows); }
        }

        /// <summary>Recounts the score from the sections that ran.</summary>
        public void Recompute()
        {
            var ran = Sections.Where(s => s.Ran).ToList();
            var findings = ran.SelectMany(s => s.Findings).ToList();
            var score = new AuditScore
            {
                Scored = ran.Count,
                Clean = ran.Count(s => s.Severity <= AuditSeverity.Info),
                Critical = findings.Count(f => f.Severity >= AuditSeverity.Error),
                Warning = findings.Count(f => f.Severity == AuditSeverity.Warning),
                Info = findings.Count(f => f.Severity == AuditSeverity.Info),
            };
            score.Value = score.Scored == 0 ? 0 : (int)System.Math.Round(100.0 * score.Clean / score.Scored);
            Score = score;
        }
    }
}
