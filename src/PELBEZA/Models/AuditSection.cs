/*
 * Gathers what one check produced in a run: its findings and notes, status flags, timing and
 * optional value results. Ran, Severity, RowCount and StatusText are worked out from those fields
 * on every read rather than stored.
 */
using System.Collections.Generic;
using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>What one check produced in one audit run.</summary>
    public class AuditSection
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Family { get; set; }
        public string Describe { get; set; }

        /// <summary>
        /// Findings and Notes have no setter, so they are filled in place and are never null.
        /// </summary>
        public List<AuditFinding> Findings { get; } = new List<AuditFinding>();
        public List<string> Notes { get; } = new List<string>();

        public bool IsConfigured { get; set; } = true;
        public string NotConfiguredReason { get; set; }
        public bool WasSkipped { get; set; }
        public bool Cancelled { get; set; }
        public string SkippedReason { get; set; }
        public string Error { get; set; }
        public long ElapsedMs { get; set; }

        public double? CountOverride { get; set; }
        public string ResultMessage { get; set; }
        public bool? ValuePassed { get; set; }
        public AuditScopeStats Scope { get; set; }

        /// <summary>True when the check ran to its end.</summary>
        public bool Ran { get { return IsConfigured && !WasSkipped && !Cancelled; } }

        /// <summary>The worst finding's severity, or Pass when there is none.</summary>
        public AuditSeverity Severity
        {
            // Max compares AuditSeverity values, so "worst" means the highest value in that enum's
            // order.
            get { return Findings.Count == 0 ? AuditSeverity.Pass : Findings.Max(f => f.Severity); }
        }

        public int RowCount { get { return Findings.Sum(f => f.Rows.Count); } }

        public string StatusText
        {
            get
            {
                // Order matters here: a cancelled section reads Cancelled even when it is also
                // unconfigured or skipped, and only a section that ran shows its severity.
                if (Cancelled) return "Cancelled";
                if (!IsConfigured) return "Not configured";
                if (WasSkipped) return "Skipped";
                return Severity.ToString();
            }
        }
    }
}
