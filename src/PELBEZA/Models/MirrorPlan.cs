using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>
    /// One element the mirror will copy, or one it will not and why.
    /// Kept as data so what the window shows and what the mirror acts on
    /// describe the same run.
    /// </summary>
    public sealed class MirrorPlanItem
    {
        /// <summary>
        /// In the run because it is connected to the selection, not because the
        /// user ticked it.
        /// </summary>
        public bool WasPulledIn { get; set; }

        /// <summary>
        /// The element sits on a host that is NOT in the set. A warning rather
        /// than an exclusion, so it is shown and the user decides.
        /// </summary>
        public bool HostOutsideSet { get; set; }

        /// <summary>
        /// The host is a LINK rather than this document's own geometry. Links are
        /// never mirrored.
        /// </summary>
        public bool HostIsLink { get; set; }

        /// <summary>Set when the element cannot be copied at all.</summary>
        public MirrorExcludeReason Exclude { get; set; }

        /// <summary>
        /// Any reason other than None excludes the item.
        /// </summary>
        public bool IsExcluded => Exclude != MirrorExcludeReason.None;

        /// <summary>
        /// What <see cref="Exclude"/> means, in the words the plan shows.
        /// </summary>
        public string ExcludeReasonText
        {
            get
            {
                // None, or any value not listed, gives "".
                switch (Exclude)
                {
                    case MirrorExcludeReason.Locked:
                        return "locked in Revit";
                    case MirrorExcludeReason.CannotMirror:
                        return "Revit cannot mirror this element";
                    case MirrorExcludeReason.ViewSpecific:
                        return "drawn in one view only — not model content";
                    case MirrorExcludeReason.LinkedFile:
                        return "a linked file — use Align Link instead";
                    case MirrorExcludeReason.GeneratedByParent:
                        return "a centreline its parent draws — it moves with the pipe on its own";
                    default: return "";
                }
            }
        }

        public string StatusText
        {
            get
            {
                // Order matters. An exclusion wins over host warnings, a link host wins over a
                // plain outside host, and "pulled in" shows only when there is no host warning.
                if (IsExcluded) return ExcludeReasonText;
                // HostIsLink is only reported when HostOutsideSet is also true.
                if (HostOutsideSet && HostIsLink)
                    return "hosted on the LINK " + HostDescription + " — links are never mirrored, so the copy has no face to sit on";
                if (HostOutsideSet) return "host not mirrored — " + HostDescription;
                if (WasPulledIn) return "pulled in — connected to your selection";
                return "";
            }
        }

        public string IdText { get; set; } = "";
        public string Description { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public string HostDescription { get; set; } = "";
    }

    /// <summary>
    /// What the whole-model sweep set aside before the plan, by kind.
    /// </summary>
    public sealed class MirrorSweepStats
    {
        /// <summary>Elements scanned in the document.</summary>
        public int Scanned;

        /// <summary>Centrelines their owning duct or pipe draws.</summary>
        public int Centrelines;

        /// <summary>Detail items, lines, text - exist in one view only.</summary>
        public int ViewSpecific;

        /// <summary>Linked files. Align Link is the tool for those.</summary>
        public int LinkedFiles;

        /// <summary>
        /// No model geometry. Reported by category (<see cref="NotModelContentByCategory"/>)
        /// rather than listed one by one.
        /// </summary>
        public int NotModelContent;

        /// <summary>
        /// Elements that went into the mirror. SkippedLines prints it next to Scanned.
        /// </summary>
        public int Kept;

        /// <summary>
        /// Keys here match case-sensitively, unlike the category dictionaries in the other models.
        /// </summary>
        public readonly Dictionary<string, int> NotModelContentByCategory =
            new Dictionary<string, int>();

        /// <summary>
        /// One line saying what the gather set aside, or "" when it set nothing aside.
        /// </summary>
        public string SkippedLine()
        {
            // Each kind is added only when its count is above zero, in a fixed order.
            var parts = new List<string>();
            if (Centrelines > 0) parts.Add(Centrelines + " centrelines their parents draw");
            if (ViewSpecific > 0) parts.Add(ViewSpecific + " drawn in one view only");
            if (LinkedFiles > 0) parts.Add(LinkedFiles + " linked files");
            if (NotModelContent > 0)
            {
                // Top five categories by count. For example, {Rooms 40, Areas 12} gives "40 Rooms,
                // 12 Areas".
                var top = NotModelContentByCategory
                    .OrderByDescending(kv => kv.Value)
                    .Take(5)
                    .Select(kv => kv.Value + " " + kv.Key)
                    .ToArray();
                // With an empty category dictionary, the count is shown without brackets.
                parts.Add(NotModelContent + " with no model geometry"
                    + (top.Length > 0 ? " (" + string.Join(", ", top) + ")" : ""));
            }
            // "" when every count is zero.
            if (parts.Count == 0) return "";
            return "Skipped before the plan: " + string.Join(", ", parts) + ".";
        }

        /// <summary>
        /// The same findings, one per line, with the top categories listed.
        /// </summary>
        public List<string> SkippedLines()
        {
            var lines = new List<string>();
            // Returns an empty list when Scanned is zero or below, even if other counts are set.
            if (Scanned <= 0) return lines;
            lines.Add(Scanned + " model elements in the document  ·  " + Kept + " went into the mirror");
            if (Centrelines > 0)
                lines.Add("   " + Centrelines + " centrelines their parents draw (not independent elements)");
            if (ViewSpecific > 0)
                lines.Add("   " + ViewSpecific + " drawn in one view only (detail items, lines, text)");
            if (LinkedFiles > 0)
                lines.Add("   " + LinkedFiles + " linked files");
            if (NotModelContent > 0)
            {
                lines.Add("   " + NotModelContent + " with no model geometry:");
                // Up to ten categories, where the single-line form shows five.
                foreach (var kv in NotModelContentByCategory
                    .OrderByDescending(k => k.Value).Take(10))
                    lines.Add("      · " + kv.Value + " " + kv.Key);
            }
            return lines;
        }
    }

    /// <summary>
    /// The result of scanning a selection - what WOULD be copied, before any of it is.
    /// </summary>
    public sealed class MirrorPlan
    {
        /// <summary>
        /// Every count below is recomputed from Items on each read, so it always matches the list.
        /// </summary>
        public readonly List<MirrorPlanItem> Items = new List<MirrorPlanItem>();

        /// <summary>Ticked directly, so not counted as pulled in.</summary>
        public int SeedCount;

        /// <summary>True when the host walk stopped at its ceiling rather than running out.</summary>
        public bool HitExpansionCap;

        public int ToMirror => Items.Count(i => !i.IsExcluded);
        /// <summary>
        /// Pulled-in items that are excluded are not counted.
        /// </summary>
        public int PulledIn => Items.Count(i => i.WasPulledIn && !i.IsExcluded);
        public int ExcludedLocked => Items.Count(i => i.Exclude == MirrorExcludeReason.Locked);
        public int ExcludedCannotMirror => Items.Count(i => i.Exclude == MirrorExcludeReason.CannotMirror);
        public int ExcludedViewSpecific => Items.Count(i => i.Exclude == MirrorExcludeReason.ViewSpecific);
        public int ExcludedLinkedFile => Items.Count(i => i.Exclude == MirrorExcludeReason.LinkedFile);
        public int ExcludedGenerated => Items.Count(i => i.Exclude == MirrorExcludeReason.GeneratedByParent);
        /// <summary>
        /// Link-hosted items are included here, and HostedOnLink is the subset of them. Excluded
        /// items never count as warnings.
        /// </summary>
        public int HostWarnings => Items.Count(i => i.HostOutsideSet && !i.IsExcluded);
        public int HostedOnLink => Items.Count(i => i.HostOutsideSet && i.HostIsLink && !i.IsExcluded);
    }
}
