/*
 * Tallies the elements the checker collected, set aside by reason, and actually examined, and
 * turns those tallies into display text. TotalSkipped sums the five skip buckets; Headline puts
 * that total after the in-scope count, and Lines gives one sentence for each bucket that is not
 * zero. Add folds another instance into this one field by field, so counts from separate passes
 * can be merged.
 */
namespace PELBEZA.Models
{
    /// <summary>
    /// Counts of what the checker did NOT look at, so "0 issues" is read as
    /// "checked and fine" rather than "nothing was checked".
    /// </summary>
    public class AuditScopeStats
    {
        public int Collected { get; set; }
        public int SkippedNoCategory { get; set; }
        public int SkippedDemolished { get; set; }
        public int SkippedDesignOption { get; set; }
        public int SkippedWorkset { get; set; }
        public int SkippedLink { get; set; }

        /// <summary>Elements the checks actually examined.</summary>
        public int InScope { get; set; }

        /// <summary>
        /// Only the five Skipped counters are summed; Collected and InScope are left out.
        /// </summary>
        public int TotalSkipped =>
            SkippedNoCategory + SkippedDemolished + SkippedDesignOption + SkippedWorkset + SkippedLink;

        /// <summary>Human sentences, one per non-zero bucket.</summary>
        public System.Collections.Generic.IEnumerable<string> Lines()
        {
            // A bucket is yielded only when it is above zero, so an all-zero instance yields no
            // lines at all; "N0" groups digits by the current culture, e.g. 1234 becomes "1,234"
            // under en-US.
            if (SkippedNoCategory > 0)
                yield return SkippedNoCategory.ToString("N0") + " with no category (internal Revit objects)";
            if (SkippedDemolished > 0)
                yield return SkippedDemolished.ToString("N0") + " demolished in this phase";
            if (SkippedDesignOption > 0)
                yield return SkippedDesignOption.ToString("N0") + " in a non-primary design option";
            if (SkippedWorkset > 0)
                yield return SkippedWorkset.ToString("N0") + " on an excluded workset";
            if (SkippedLink > 0)
                yield return SkippedLink.ToString("N0") + " linked instances";
        }

        public string Headline
        {
            get
            {
                // Example: InScope 1 with 3 skipped gives "1 element in scope - 3 set aside"; when
                // nothing is skipped the suffix is left off.
                string head = InScope.ToString("N0") + " element" + (InScope == 1 ? "" : "s") + " in scope";
                if (TotalSkipped > 0)
                    head += " - " + TotalSkipped.ToString("N0") + " set aside";
                return head;
            }
        }

        public void Add(AuditScopeStats other)
        {
            // A null argument leaves every count unchanged.
            if (other == null) return;
            Collected += other.Collected;
            SkippedNoCategory += other.SkippedNoCategory;
            SkippedDemolished += other.SkippedDemolished;
            SkippedDesignOption += other.SkippedDesignOption;
            SkippedWorkset += other.SkippedWorkset;
            SkippedLink += other.SkippedLink;
            InScope += other.InScope;
        }
    }
}
