using System;

namespace PELBEZA.Models
{
    /// <summary>
    /// The audit grid's filtering, as ONE reusable object.
    /// </summary>
    public class AuditFilter
    {
        /// <summary>Free-text search. Empty = no text filter.</summary>
        public string Text { get; set; } = "";

        /// <summary>Restrict to one check (CheckKey). Null = all.</summary>
        public string CheckKey { get; set; }

        /// <summary>Restrict to one rule (FindingKey). Null = all.</summary>
        public string FindingKey { get; set; }

        /// <summary>Restrict to one severity. Null = all.</summary>
        public AuditSeverity? Severity { get; set; }

        /// <summary>Restrict by state. Null = all.</summary>
        public FindingState? State { get; set; }

        /// <summary>Only rows that can be selected in Revit.</summary>
        public bool OnlySelectable { get; set; }

        /// <summary>Only rows that have a quick fix.</summary>
        public bool OnlyFixable { get; set; }

        /// <summary>Only rows included in the report.</summary>
        public bool OnlyIncluded { get; set; }

        /// <summary>
        /// Whitespace-only Text counts as no filter here, which matches how Accepts skips the text
        /// test.
        /// </summary>
        public bool IsEmpty =>
            string.IsNullOrWhiteSpace(Text) &&
            CheckKey == null &&
            FindingKey == null &&
            Severity == null &&
            State == null &&
            !OnlySelectable &&
            !OnlyFixable &&
            !OnlyIncluded;

        /// <summary>
        /// Restores the state that IsEmpty reports as empty. Text goes back to "" rather than null.
        /// </summary>
        public void Clear()
        {
            Text = "";
            CheckKey = null;
            FindingKey = null;
            Severity = null;
            State = null;
            OnlySelectable = false;
            OnlyFixable = false;
            OnlyIncluded = false;
        }

        public bool Accepts(AuditRow r)
        {
            if (r == null) return false;
            // Key filters are exact and case-sensitive. The cheap field tests run before the text
            // search.
            if (CheckKey != null && !string.Equals(r.CheckKey, CheckKey, StringComparison.Ordinal)) return false;
            if (FindingKey != null && !string.Equals(r.FindingKey, FindingKey, StringComparison.Ordinal)) return false;
            if (Severity != null && r.Severity != Severity.Value) return false;
            if (State != null && r.State != State.Value) return false;
            if (OnlySelectable && !r.CanSelectInRevit) return false;
            if (OnlyFixable && !r.HasFix) return false;
            if (OnlyIncluded && !r.IsIncluded) return false;

            if (!string.IsNullOrWhiteSpace(Text))
            {
                // The search term is trimmed. A row passes if any one of these eight fields
                // contains it, ignoring case.
                string f = Text.Trim();
                if (!Contains(r.SubjectText, f) && !Contains(r.Reason, f) && !Contains(r.FamilyType, f)
                    && !Contains(r.CategoryName, f) && !Contains(r.FoundValue, f) && !Contains(r.Subject2, f)
                    && !Contains(r.LevelName, f) && !Contains(r.ElemIdText, f))
                    return false;
            }
            return true;
        }

        private static bool Contains(string hay, string needle)
        {
            // A null or empty field never matches, so a row with none of the searched fields fails
            // every text filter.
            return !string.IsNullOrEmpty(hay) && hay.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
