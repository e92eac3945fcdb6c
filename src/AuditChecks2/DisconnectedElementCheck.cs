/*
 * Reports elements that DisconnectedFinder flags as disconnected, together with their count of
 * open ends. Run collects the in-scope elements, passes their ids to the finder and turns each
 * result into a row under a finding keyed by the element's category, summing open ends per
 * category. After the rows are written, those sums are copied onto the matching findings as
 * evidence counts, and notes are added for truncated rows and for results whose element could not
 * be resolved. Run also fills the counters Describe reports, which are reset at the start of every
 * run and shown only once _ran is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Alignment;
using App.Resources;
using ElementPlacement;
using PELBEZA.Models;
using WallSplitting;

namespace AuditChecks2
{
    public sealed partial class DisconnectedElementCheck : AuditCheckBase
    {
        /// <summary>
        /// Set only when Run finishes normally or finds nothing in scope; cancellation, over-budget
        /// and finder errors leave it false, so Describe falls back to its generic text.
        /// </summary>
        private bool _ran;
        /// <summary>
        /// Assigned only at the end of Run, while the flagged and open-end counts grow row by row
        /// during the loop.
        /// </summary>
        private int _checkedCount;
        private int _flaggedCount;
        private int _openEndCount;

        public override string Key { get { return StringTable.GetStringAt1712(); } }
        public override string Title { get { return StringTable.GetCachedString4620(); } }
        public override string Family { get { return StringTable.GetCachedString4621(); } }
        public override IReadOnlyList<BuiltInCategory> DefaultCategories { get { return CheckedCategories; } }

        public override bool IsConfigured(AuditRuleset rules, out string reason) { reason = null; return true; }
        /// <summary>
        /// After a run, builds a summary of checked, flagged and open-end counts; a count of
        /// exactly 1 gets a blank suffix and any other count, including 0, the table plural suffix.
        /// </summary>
        public override string Describe(AuditRuleset rules)
        {
            if (!_ran) return StringTable.GetCachedString4622();
            return StringTable.GetCachedString4623() + _checkedCount.ToString(StringTable.CachedString955()) + StringTable.GetTableString3983() +
                (_checkedCount == 1 ? StringTable.BlankString() : StringTable.GetString2895()) +
                StringTable.GetCachedString4624() + _flaggedCount.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4625() +
                _openEndCount.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4626() +
                (_openEndCount == 1 ? StringTable.BlankString() : StringTable.GetString2895()) + StringTable.GetCachedString4627();
        }

        /// <summary>
        /// No automatic fix exists for this check: it always returns false with a fixed message.
        /// </summary>
        public override bool TryFix(AuditFixContext context, AuditRow row, out string message)
        {
            message = StringTable.GetCachedString4628();
            return false;
        }

        public override void Run(AuditContext context, AuditSectionWriter writer)
        {
            // Everything is reset before the early returns so Describe cannot show counts from an
            // earlier run.
            _ran = false; _checkedCount = 0; _flaggedCount = 0; _openEndCount = 0;
            Document doc = context == null ? null : context.Doc;
            if (doc == null) { writer.MarkSkipped(StringTable.StringAt701()); return; }
            if (context.Cancelled) { writer.MarkCancelled(); return; }

            AuditScopeStats stats;
            List<Element> elements = ElementScope.CollectInScopeElements(doc, context.Scope, out stats);
            // Each line of scope statistics becomes a note, even when the scope turns out to be
            // empty.
            foreach (string line in stats.Lines())
                writer.AddNote(StringTable.GetCachedString4629() + line + StringTable.StringAt434());
            List<ElementId> all = new List<ElementId>(elements.Count);
            foreach (Element e in elements) if (e != null) all.Add(e.Id);
            // An empty scope counts as a completed run with all counts at zero, so Describe
            // reports zeros rather than its generic text.
            if (all.Count == 0)
            { writer.AddNote(StringTable.GetCachedString4630()); _ran = true; return; }
            if (context.OverBudget) { writer.MarkSkipped(StringTable.GetCachedString4631()); return; }

            List<DisconnectedItem> rows;
            // A finder exception skips the whole section with its message; a null result is
            // treated as no disconnected elements.
            try { rows = new DisconnectedFinder().FindDisconnected(doc, all); }
            catch (Exception ex) { writer.MarkSkipped(StringTable.GetCachedString4632() + ex.Message); return; }
            if (rows == null) rows = new List<DisconnectedItem>();

            int total = rows.Count, done = 0, noElement = 0;
            Dictionary<string, int> openEnds = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (DisconnectedItem g in rows)
            {
                if (context.Cancelled) { writer.MarkCancelled(); return; }
                // Cancellation and budget are checked before each item; the skip note reports how
                // many of the total were processed, and rows already written stay in the section.
                if (context.OverBudget)
                { writer.MarkSkipped(StringTable.GetCachedString4633() + done.ToString(StringTable.CachedString955()) + StringTable.StringAt661() + total.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4634()); return; }
                done++;
                // done is incremented before the test, so progress is reported after every 500th
                // item, for example at 500 and 1000 of 1200, and never at the start.
                if (done % 500 == 0) context.Progress(Title, 0, 0, done, total);
                // Results without an id, whose element can no longer be fetched, or whose element
                // has no category are counted instead of reported and produce one note after the
                // loop.
                if (g == null || g.Id == null) { noElement++; continue; }

                Element element = null;
                try { element = doc.GetElement(g.Id); } catch { }
                if (element == null) { noElement++; continue; }

                Category category = null;
                try { category = element.Category; } catch { }
                if (category == null) { noElement++; continue; }

                string categoryText = CategoryText(category);
                AuditSeverity severity = SeverityOf(g.Severity);
                // Findings are keyed by the category text, so all elements of one category share a
                // single finding; its detail text is set only while it is still empty.
                AuditFinding finding = writer.GetOrAddFinding(categoryText, category.Name + StringTable.GetCachedString4635(),
                    SubjectKind.Element, severity);
                if (string.IsNullOrEmpty(finding.Detail)) finding.Detail = StringTable.GetCachedString4636();
                AuditRow row = new AuditRow
                {
                    Subject = SubjectKind.Element,
                    ElemIdValue = ElementSelection.ToIdValue(element.Id), ElemIdText = ElementSelection.ToIdText(element.Id),
                    SubjectText = Noun(g, category), CategoryName = category.Name,
                    FamilyName = FamilyName(element), TypeName = g.TypeName, LevelName = g.Level,
                    WorksetName = ElementScope.GetWorksetName(doc, element), SystemName = SystemName(element),
                    Severity = severity,
                    State = FindingState.OutOfTolerance,
                    Confidence = MatchConfidence.Category,
                    Reason = OpenEndsText(g.OpenEnds),
                    MeasuredValue = g.OpenEnds,
                    MeasuredUnit = StringTable.GetCachedString4637(),
                    MeasuredText = g.OpenEnds.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4638()
                };
                string lockedBy;
                // Elements whose workset cannot be edited get a non-editable row with the returned
                // lock owner, before the default inclusion is applied.
                row.IsEditable = ElementScope.CanEditWorkset(element, out lockedBy);
                row.LockedBy = lockedBy;
                row.ApplyDefaultInclusion();
                writer.AddRow(finding, row);
                // Sums open ends per category key; a missing key reads as 0, so two elements of
                // one category with 2 and 1 open ends give 3.
                int n; openEnds.TryGetValue(categoryText, out n); openEnds[categoryText] = n + g.OpenEnds;
                _flaggedCount++;
                _openEndCount += g.OpenEnds;
            }

            bool capped = false;
            // Only findings whose key is one of this run's category keys receive the evidence
            // count; any such finding with truncated rows triggers a single note.
            foreach (AuditFinding f in writer.GetSection().Findings)
            {
                int n;
                if (openEnds.TryGetValue(f.Key, out n))
                {
                    f.EvidenceCount = n;
                    f.EvidenceLabel = StringTable.GetCachedString4639();
                    if (f.RowsTruncated) capped = true;
                }
            }
            if (capped) writer.AddNote(StringTable.GetCachedString4640());
            if (noElement > 0) writer.AddNote(noElement.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4641());
            writer.AddNote(StringTable.GetCachedString4642());
            writer.AddNote(StringTable.GetCachedString4643());
            _checkedCount = all.Count;
            _ran = true;
        }

        /// <summary>
        /// Produces the finding key for a category: the category id cast to BuiltInCategory, kept
        /// when its enum name starts with the table prefix, otherwise a table prefix followed by
        /// the numeric id. If the id cannot be read, the value stays -1.
        /// </summary>
        private static string CategoryText(Category category)
        {
            long value = -1;
            try { value = ElementSelection.ToIdValue(category.Id); } catch { }
            string id = null;
            try { id = ((BuiltInCategory)value).ToString(); } catch { }
            if (!String.IsNullOrEmpty(id) && id.StartsWith(StringTable.GetTableString3967(), StringComparison.Ordinal)) return id;
            return StringTable.GetCachedString4644() + value.ToString();
        }

        /// <summary>
        /// Maps the finder's severity text case-insensitively to Critical or Warning; any other
        /// text, including null, becomes Info.
        /// </summary>
        private static AuditSeverity SeverityOf(string severity)
        {
            if (string.Equals(severity, StringTable.GetStringAt1490(), StringComparison.OrdinalIgnoreCase)) return AuditSeverity.Critical;
            if (string.Equals(severity, StringTable.GetStringAt1491(), StringComparison.OrdinalIgnoreCase)) return AuditSeverity.Warning;
            return AuditSeverity.Info;
        }

        /// <summary>
        /// Exactly 1 uses the singular text; every other count, including 0, uses the number
        /// followed by the plural suffix.
        /// </summary>
        private static string OpenEndsText(int count)
        {
            if (count == 1) return StringTable.GetCachedString4645();
            return count.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4646();
        }

        /// <summary>
        /// Picks the first of the item's name, its type name and the category name that is not null
        /// or whitespace.
        /// </summary>
        private static string Noun(DisconnectedItem row, Category category)
        {
            if (!String.IsNullOrWhiteSpace(row.Name)) return row.Name;
            if (!String.IsNullOrWhiteSpace(row.TypeName)) return row.TypeName;
            return category.Name;
        }

        /// <summary>
        /// Only family instances with a symbol and family yield a name; other elements and any
        /// exception give a blank string.
        /// </summary>
        private static string FamilyName(Element element)
        {
            try
            {
                FamilyInstance instance = element as FamilyInstance;
                if (instance != null && instance.Symbol != null && instance.Symbol.Family != null)
                    return instance.Symbol.Family.Name;
            }
            catch { }
            return StringTable.BlankString();
        }

        /// <summary>
        /// Prefers the system name parameter's string value, then its display string, then blank; a
        /// missing parameter or an exception also gives blank.
        /// </summary>
        private static string SystemName(Element element)
        {
            try
            {
                Parameter parameter = element.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
                if (parameter != null) return parameter.AsString() ?? parameter.AsValueString() ?? StringTable.BlankString();
                return StringTable.BlankString();
            }
            catch { return StringTable.BlankString(); }
        }
    }
}
