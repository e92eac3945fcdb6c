/*
 * Carries every rule an audit reads, split into blocks that each start as an empty list or a fresh
 * rules object, so a new instance can be used without null checks. Lookups by key ignore case, and
 * a check with no toggle counts as enabled, so the rule set only needs entries for checks that
 * differ from the fallback. Clone rebuilds each list and block so that the copy can be edited
 * without changing the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;

namespace PELBEZA.Models
{
    /// <summary>Everything an audit checks against, in blocks that merge from defaults, company and project.</summary>
    public class AuditRuleset
    {
        public int Version { get; set; } = 1;
        public string Title { get; set; }
        public string Organisation { get; set; }
        public DateTime SavedUtc { get; set; }

        public List<CheckToggle> Checks { get; set; } = new List<CheckToggle>();
        public List<CodeRule> Codes { get; set; } = new List<CodeRule>();
        public List<ExpectedValue> ProjectInfo { get; set; } = new List<ExpectedValue>();
        public CoordinateRules Coordinates { get; set; } = new CoordinateRules();
        public List<WorksetMapEntry> WorksetMap { get; set; } = new List<WorksetMapEntry>();
        public ModelCheckerRules ModelChecker { get; set; } = new ModelCheckerRules();
        public EnvelopeRules Envelope { get; set; } = new EnvelopeRules();
        public NamingRules Naming { get; set; } = new NamingRules();
        public AuditScope Scope { get; set; } = new AuditScope();

        /// <summary>Which layer each block came from, after a merge.</summary>
        public Dictionary<string, RuleBlockSource> BlockSource { get; set; } = new Dictionary<string, RuleBlockSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The built-in rules: every check on, and the two code rules waiting for a parameter and format.</summary>
        public static AuditRuleset Defaults()
        {
            var r = new AuditRuleset();
            // Keys and titles both come from the string table. These rules start disabled, with no
            // parameter or format, so CodeRule.NotConfiguredReason reports them as switched off
            // until they are edited.
            r.Codes.Add(new CodeRule { Key = StringTable.GetTableString3911(), Title = StringTable.StringAt4266() });
            r.Codes.Add(new CodeRule { Key = StringTable.GetCachedString4564(), Title = StringTable.StringAt4267() });
            return r;
        }

        /// <summary>The code rule with this key (or title), or null.</summary>
        public CodeRule Code(string key)
        {
            if (string.IsNullOrEmpty(key) || Codes == null) return null;
            // Keys are matched first, and titles are compared only when no key matches, so a title
            // never shadows another rule's key; for example, Code("x") returns the rule keyed "X"
            // even when a different rule is titled "x".
            return Codes.FirstOrDefault(c => c != null && string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase))
                ?? Codes.FirstOrDefault(c => c != null && string.Equals(c.Title, key, StringComparison.OrdinalIgnoreCase));
        }

        private CheckToggle Toggle(string key)
        {
            // Duplicate keys are not rejected, and the first toggle in list order wins.
            if (string.IsNullOrEmpty(key) || Checks == null) return null;
            return Checks.FirstOrDefault(c => c != null && string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A check without a toggle is enabled.</summary>
        public bool IsCheckEnabled(string key)
        {
            var t = Toggle(key);
            return t == null || t.Enabled;
        }

        /// <summary>The severity the toggle for this key sets, or the fallback.</summary>
        public AuditSeverity SeverityFor(string key, AuditSeverity fallback)
        {
            var t = Toggle(key);
            // The fallback applies only when no toggle exists; a disabled toggle still supplies
            // its own Severity.
            return t == null ? fallback : t.Severity;
        }

        public AuditRuleset Clone()
        {
            // MemberwiseClone carries Version, Title, Organisation and SavedUtc, and every list
            // and block is then rebuilt below.
            var c = (AuditRuleset)MemberwiseClone();
            // A null list or block on the source becomes an empty list or a default object on the
            // copy, so the clone never carries nulls there.
            c.Checks = (Checks ?? new List<CheckToggle>()).Select(x => new CheckToggle { Key = x.Key, Enabled = x.Enabled, Severity = x.Severity }).ToList();
            c.Codes = (Codes ?? new List<CodeRule>()).Select(x => x.Clone()).ToList();
            c.ProjectInfo = (ProjectInfo ?? new List<ExpectedValue>()).Select(x => x.Clone()).ToList();
            c.Coordinates = (Coordinates ?? new CoordinateRules()).Clone();
            c.WorksetMap = (WorksetMap ?? new List<WorksetMapEntry>()).Select(x => x.Clone()).ToList();
            c.ModelChecker = (ModelChecker ?? new ModelCheckerRules()).Clone();
            c.Envelope = (Envelope ?? new EnvelopeRules()).Clone();
            c.Naming = (Naming ?? new NamingRules()).Clone();
            c.Scope = (Scope ?? new AuditScope()).Clone();
            // The copy keeps the case-insensitive comparer; copying the dictionary without passing
            // it would make block lookups case-sensitive.
            c.BlockSource = new Dictionary<string, RuleBlockSource>(BlockSource ?? new Dictionary<string, RuleBlockSource>(), StringComparer.OrdinalIgnoreCase);
            return c;
        }
    }
}
