using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>
    /// Tally of one re-level run. Callers fill the counters and lists, and Summary prints only the
    /// categories whose count is above zero.
    /// </summary>
    public sealed class LevelReassignResult
    {
        public int Attempted;
        public int Changed;

        // How many of the changed ones could NOT be confirmed as staying put,
        // because they have no position to measure against. They are reported
        // as unverified rather than as confirmed.
        public int ChangedUnverified;
        public int AlreadyThere;
        public int RefusedNoLevelParam;
        public int RefusedReadOnly;
        public int RefusedPinned;
        public int RefusedInGroup;
        public int RefusedHosted;
        public int RefusedWouldMove;
        public int RefusedSetFailed;
        public int RefusedOwnedByOther;

        // Duct and pipe centrelines. Their parent draws them, so they are left
        // alone and reported as such rather than as a failure.
        public int SkippedCentreline;

        // Elements Revit would not accept when the change was applied one by one.
        public int RefusedByRevit;

        // The first Revit refusal caught, kept in full. Everything else is counted.
        public string FirstError = "";
        public readonly List<string> Notes = new List<string>();

        // The ids of every element that ended up on the new level, and of every
        // one that was refused.
        public readonly List<ElementId> ChangedIds = new List<ElementId>();
        public readonly List<ElementId> RefusedIds = new List<ElementId>();

        public void Note(string text)
        {
            // Null or empty text is ignored, and exact duplicates are kept once, so repeated
            // refusals with the same wording add one note.
            if (string.IsNullOrEmpty(text) || Notes.Contains(text)) return;
            Notes.Add(text);
        }

        public string Summary()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Re-levelled {Changed} of {Attempted} element(s).");
            // Printed only when some elements went through and some were refused.
            if (Changed > 0 && RefusedByRevit > 0)
                sb.AppendLine("The run is done in batches and a refused batch is split down to the individual element, so only the ones Revit genuinely would not take were left out.");
            if (ChangedUnverified > 0)
                sb.AppendLine($"Of those, {ChangedUnverified} have no position to measure, so they were changed but not proved to have stayed put.");
            if (AlreadyThere > 0) sb.AppendLine($"Already on that level: {AlreadyThere}.");
            Line(sb, "No level parameter to set", RefusedNoLevelParam);
            Line(sb, "Level is read-only on them", RefusedReadOnly);
            Line(sb, "Pinned", RefusedPinned);
            Line(sb, "In a model group (edit the group to change these)", RefusedInGroup);
            Line(sb, "Hosted by something else - re-level the host instead", RefusedHosted);
            Line(sb, "Would have moved, so they were put back untouched", RefusedWouldMove);
            if (SkippedCentreline > 0)
                sb.AppendLine($"Centrelines left alone: {SkippedCentreline}. Their parent draws them, so re-level the duct or pipe instead.");
            Line(sb, "Owned by someone else - see the names below", RefusedOwnedByOther);
            Line(sb, "Revit refused the change", RefusedSetFailed);
            // Printed straight after the "Revit refused the change" line and indented, so it reads
            // as the detail of that line.
            if (FirstError.Length > 0)
                sb.AppendLine($"    first reason: {FirstError}");
            Line(sb, "Revit would not accept, one by one (its own words below)", RefusedByRevit);

            if (Notes.Count > 0)
            {
                sb.AppendLine();
                // At most 8 notes are listed. With 11 notes, 8 lines are printed and then "...and
                // 3 more."
                for (int i = 0; i < Notes.Count && i < 8; i++)
                    sb.AppendLine("  - " + Notes[i]);
                if (Notes.Count > 8)
                    sb.AppendLine($"  ...and {Notes.Count - 8} more.");
            }
            // Removes the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// A zero count prints nothing, so empty categories never show.
        /// </summary>
        private static void Line(StringBuilder sb, string label, int n)
        {
            if (n > 0) sb.AppendLine($"{label}: {n}");
        }

        public override string ToString() => Summary();
    }
}
