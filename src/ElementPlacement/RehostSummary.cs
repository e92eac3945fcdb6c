/*
 * Collects warnings, errors, per-key counts and status flags for a rehost run and renders them as
 * text. DescribeMode returns a short message for two special cases and null otherwise. BuildReport
 * always produces a multi-line report. The constructor creates the collections once, and callers
 * fill them. WarningCount and ErrorCount are separate settable numbers, not derived from the list
 * sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELBEZA.Models;
using App.Resources;

namespace ElementPlacement
{
    public sealed class RehostSummary
    {
        public string Title        { get; set; }
        public bool   IsReady      { get; set; }
        public string Footer       { get; set; }
        public bool   IsLocked     { get; set; }
        public bool   IsComplete   { get; set; }
        public bool   IsArchived   { get; set; }
        public int    WarningCount { get; set; }
        public int    ErrorCount   { get; set; }
        public List<string>            Warnings { get; private set; }
        public List<string>            Errors   { get; private set; }
        public Dictionary<string, int> Counts   { get; private set; }
        public int    ExtraCount   { get; set; }

        public RehostSummary()
        {
            Warnings = new List<string>();
            Errors = new List<string>();
            Counts = new Dictionary<string, int>();
        }

        public string DescribeMode(RehostMode mode)
        {
            string modeLabel = mode == default(RehostMode) ? StringTable.GetString2964() : StringTable.OtherModeLabel();

            // The decision uses the counters, but the joined text comes from the Warnings list
            // itself.
            if (WarningCount > 0 && ErrorCount == 0)
            {
                return StringTable.GetString2965() + string.Join(StringTable.CachedString716(), Warnings) + StringTable.GetString2966();
            }

            // The total is ExtraCount plus every Counts value; for example Counts {a: 0} with
            // ExtraCount 0 gives 0 and selects the empty-run message.
            if (ExtraCount + Counts.Values.Sum() == 0)
            {
                return StringTable.GetString2967() + modeLabel + StringTable.GetString2968();
            }

            // Null means no special message applies, so callers must check for it before use.
            return null;
        }

        public string BuildReport()
        {
            var fields = new List<string>
            {
                StringTable.GetString2969() + Title + StringTable.CachedString989(),
                StringTable.GetString2970() + (IsReady ? StringTable.GetString2972() : StringTable.GetString2971()),
                StringTable.GetString2973() + (string.IsNullOrEmpty(Footer) ? StringTable.GetString2974() : Footer),
                StringTable.GetString2975() + (IsLocked ? StringTable.GetString2976() : StringTable.GetString2537()),
                StringTable.GetString2977() + (IsComplete ? StringTable.GetString2976() : StringTable.GetString2537()),
                StringTable.GetString2978() + (IsArchived ? StringTable.GetString2979() : StringTable.GetString2971())
            };

            // The first report line is all six status fields joined with one separator.
            var lines = new List<string> { string.Join(StringTable.StringAt640(), fields) };

            // The second line always shows both counters; it appends the warnings list only when
            // the list is non-empty.
            lines.Add(WarningCount.ToString() + StringTable.GetString2980() + ErrorCount.ToString() + StringTable.GetString2981()
                + (Warnings.Count > 0
                    ? StringTable.GetString2982() + string.Join(StringTable.CachedString716(), Warnings)
                    : StringTable.EmptyText()));

            // Each pair becomes key, separator and formatted value, in dictionary enumeration
            // order, and ExtraCount is appended last when above zero.
            if (Counts.Count > 0 || ExtraCount > 0)
            {
                List<string> parts = Counts
                    .Select(pair => pair.Key + StringTable.CachedString897() + pair.Value.ToString(StringTable.CachedString955()))
                    .ToList();
                if (ExtraCount > 0)
                {
                    parts.Add(StringTable.GetString2983() + ExtraCount.ToString(StringTable.CachedString955()));
                }
                lines.Add(StringTable.GetString2984() + string.Join(StringTable.StringAt640(), parts));
            }

            // The errors line is left out when the list is empty.
            if (Errors.Count > 0)
            {
                lines.Add(StringTable.GetString2985() + string.Join(StringTable.CachedString716(), Errors));
            }

            // Joining with Environment.NewLine gives a report of two to four lines, depending on
            // the optional counts and errors lines.
            return string.Join(Environment.NewLine, lines);
        }
    }
}
