using System;
using System.Collections.Generic;

namespace PELBEZA.Models
{
    /// <summary>One finding of a check section: a keyed issue with the rows that show it.</summary>
    public class AuditFinding
    {
        private readonly List<AuditRow> _rows = new List<AuditRow>();

        public string Key { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public SubjectKind Subject { get; set; }
        public AuditSeverity Severity { get; set; }

        /// <summary>Most rows kept; zero or less keeps every row.</summary>
        public int RowCap { get; set; }
        public int SeenTotal { get; set; }
        public bool RowsTruncated { get; private set; }
        public int? EvidenceCount { get; set; }
        public string EvidenceLabel { get; set; }

        public List<AuditRow> Rows { get { return _rows; } }

        /// <summary>Rows offered, including those cut off at the cap.</summary>
        public int Count { get { return Math.Max(SeenTotal, _rows.Count); } }

        public bool Add(AuditRow row)
        {
            if (row == null) return false;
            if (RowCap > 0 && _rows.Count >= RowCap)
            {
                RowsTruncated = true;
                return false;
            }
            _rows.Add(row);
            return true;
        }

        public override string ToString()
        {
            return (Title ?? Key) + " (" + Count + ")";
        }
    }
}
