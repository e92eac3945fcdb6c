/*
 * Checks the project information element of a Revit document against configured expected values
 * and can write a wanted value back. Rows come from the ruleset's ProjectInfo list through Rows,
 * which drops null and unnamed entries. Describe and IsConfigured summarise that same list, and
 * Run walks it in order. For each row Run finds the parameter with FindProjectParam, reads it with
 * ReadString, compares it with Matches and reports problems through EmitRow, attaching a FixId
 * only when FixFor allows one. TryFix later takes such a row, finds the parameter again by the
 * name stored in the row and sets the proposed string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using WallSplitting;

namespace AuditChecks
{
    public sealed class ProjectInfoAuditCheck : IAuditCheck
    {
        public const string SetValueFixId = "info.setValue";

        /// <summary>
        /// Empty, because this check works on the single project information element rather than on
        /// categories of elements.
        /// </summary>
        private static readonly BuiltInCategory[] _categories = new BuiltInCategory[0];

        public string Title { get { return StringTable.GetCachedString4565(); } }
        public string Key { get { return "projectInfo"; } }
        public string Family { get { return "Project"; } }
        public string Summary { get { return StringTable.GetTableString4056(); } }
        public string Guidance { get { return StringTable.GetCachedString4566(); } }

        public IReadOnlyList<BuiltInCategory> SupportedCategories { get { return _categories; } }

        public string Describe(AuditRuleset spec)
        {
            // Counts come from the filtered rows, so null or unnamed entries never reach the
            // summary.
            List<ExpectedValue> rows = Rows(spec);
            if (rows.Count == 0)
                return StringTable.GetCachedString4567();
            // Rows with a non-blank Expected are value checks. The rest only require the parameter
            // to exist and, unless MustNotBeEmpty is false, to hold a value. Example: 5 rows, 3 of
            // them with expected values, give withExpect 3 and nameOnly 2.
            int withExpect = rows.Count(delegate(ExpectedValue v) { return !string.IsNullOrWhiteSpace(v.Expected); });
            int nameOnly = rows.Count - withExpect;
            // A separate suffix is chosen when the row count is exactly 1.
            string s = StringTable.GetTableString3982() + rows.Count.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4568() + (rows.Count == 1 ? StringTable.EmptyText() : StringTable.GetString2895()) + StringTable.GetCachedString4569();
            // There are three endings: a mixed split that spells out both counts, all rows with
            // expected values, or all rows name-only (the last branch also covers withExpect 0).
            if (withExpect > 0 && nameOnly > 0)
                s = s + StringTable.GetStringAt1606() + withExpect.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4570() + nameOnly.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4571();
            else if (withExpect > 0)
                s += StringTable.GetCachedString4572();
            else
                s += StringTable.GetCachedString4573();
            return s;
        }

        public bool IsConfigured(AuditRuleset spec, out string reason)
        {
            // Uses the same Rows filter as Run, so a ruleset whose entries all have blank names
            // counts as not configured.
            if (Rows(spec).Count == 0)
            {
                reason = StringTable.GetCachedString4574();
                return false;
            }
            reason = null;
            return true;
        }

        public void Run(AuditContext ctx, AuditSectionWriter sink)
        {
            // A null context or writer ends the run silently, since there is nowhere to report.
            if (ctx == null || sink == null) return;
            Document doc = ctx.Doc;
            if (doc == null) { sink.MarkSkipped(StringTable.StringAt578()); return; }

            Element pi = null;
            // Reading ProjectInformation is wrapped, so a document that throws here is treated
            // like one without the element and is marked skipped.
            try { pi = doc.ProjectInformation; } catch { pi = null; }
            if (pi == null)
            {
                sink.MarkSkipped(StringTable.GetCachedString4575());
                return;
            }

            // Configuration is checked only after the element exists, so a document without
            // project information reports skipped rather than not configured.
            List<ExpectedValue> rows = Rows(ctx.Rules);
            if (rows.Count == 0)
            {
                sink.MarkNotConfigured(StringTable.GetCachedString4576());
                return;
            }

            // Counts the raw entries that Rows dropped for a blank name (null entries excluded),
            // so they can be reported as ignored. Example: entries ["Client", " ", null] give 1
            // row and empty 1.
            int empty = ctx.Rules == null || ctx.Rules.ProjectInfo == null
                ? 0
                : ctx.Rules.ProjectInfo.Count(delegate(ExpectedValue v) { return v != null && string.IsNullOrWhiteSpace(v.ParameterName); });
            if (empty > 0)
                sink.AddNote(empty.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4577());

            // Names are grouped trimmed and ignoring case, so "Client" and " client" collide.
            // Duplicates are only noted, and every duplicate row is still checked below.
            List<string> dup = rows.GroupBy(delegate(ExpectedValue r) { return r.ParameterName.Trim(); }, StringComparer.OrdinalIgnoreCase)
                .Where(delegate(IGrouping<string, ExpectedValue> g) { return g.Count() > 1; })
                .Select(delegate(IGrouping<string, ExpectedValue> g) { return g.Key; })
                .ToList();
            if (dup.Count > 0)
                sink.AddNote(StringTable.GetCachedString4578() + string.Join(StringTable.CachedString716(), dup) + StringTable.GetCachedString4579());

            string lockedBy;
            // Edit state, lock owner and category are read once for the single element and copied
            // onto every emitted row.
            bool canEdit = ElementScope.CanEditWorkset(pi, out lockedBy);
            string bpCat = null;
            // The category name is optional context; a failure leaves it null.
            try { bpCat = pi.Category == null ? null : pi.Category.Name; } catch { }

            int verified = 0;
            int idx = 0;

            foreach (ExpectedValue row in rows)
            {
                // Cancellation and budget are checked before each row. Either one stops the loop
                // at once, keeping findings already added and skipping the final verified note.
                if (ctx.ShouldCancel != null && ctx.ShouldCancel()) { sink.MarkCancelled(); return; }
                if (ctx.OverBudget) { sink.MarkSkipped(StringTable.GetCachedString4580() + idx.ToString(StringTable.CachedString955()) + StringTable.StringAt661() + rows.Count.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4581()); return; }
                // Progress is reported with the index before it is incremented, so the first row
                // reports 0 of N and the last reports N-1 of N.
                ctx.Progress(this.Summary, 0, 0, idx, rows.Count);
                idx++;

                // The trimmed name is used for lookup, for messages and for the row subjects that
                // TryFix reads back.
                string pname = row.ParameterName.Trim();
                bool byName;
                // byName is true only when the name was found by scanning definitions rather than
                // by LookupParameter; it becomes the row's Evidence.
                Parameter p = FindProjectParam(pi, pname, out byName);

                if (p == null)
                {
                    // A missing parameter gets NotBound with no found value, no evidence and no
                    // FixId, since there is nothing to write to.
                    EmitRow(sink, row, pname, FindingState.NotBound, StringTable.GetCachedString4582() + pname,
                        StringTable.GetCachedString4583() + pname, StringTable.StringAt598() + pname + StringTable.GetCachedString4584(), null,
                        canEdit, lockedBy, bpCat, null, null);
                    continue;
                }

                // Read-only state is computed up front because FixFor needs it for both finding
                // kinds below.
                bool ro = IsReadOnly(p);
                string got = ReadString(p);
                string how = byName ? StringTable.GetCachedString4585() : null;

                // Blank covers null, empty and whitespace, and also a failed read, which
                // ReadString returns as null.
                if (string.IsNullOrWhiteSpace(got))
                {
                    // A blank value passes only when the row allows blank and expects nothing.
                    // Only these rows are counted as verified.
                    if (row.MustNotBeEmpty == false && string.IsNullOrWhiteSpace(row.Expected))
                    {
                        verified++;
                        continue;
                    }
                    // The reason text changes when an expected value exists and quotes that value
                    // trimmed.
                    string why = string.IsNullOrWhiteSpace(row.Expected)
                        ? StringTable.StringAt598() + pname + StringTable.GetCachedString4587()
                        : StringTable.StringAt598() + pname + StringTable.GetCachedString4586() + row.Expected.Trim() + StringTable.StringAt4347();
                    EmitRow(sink, row, pname, FindingState.Empty, StringTable.GetCachedString4588() + pname,
                        StringTable.GetCachedString4589() + pname, why, StringTable.EmptyText(),
                        canEdit, lockedBy, bpCat, how, FixFor(row, p, ro));
                    continue;
                }

                // A non-blank value with no Expected needs no comparison and produces no row.
                if (!string.IsNullOrWhiteSpace(row.Expected))
                {
                    string exp = row.Expected.Trim();
                    // Example: got "ABC-01", expected "abc", ExactMatch false, MatchCase false
                    // gives a substring hit and no finding. With ExactMatch true the same pair
                    // becomes Malformed.
                    bool ok = Matches(got, exp, row);
                    if (!ok)
                    {
                        // Mode and case wording are folded into the reason so it shows which
                        // comparison failed; the case part is empty when case is ignored.
                        string mode = row.ExactMatch ? StringTable.GetCachedString4591() : StringTable.GetCachedString4590();
                        string mcase = row.MatchCase ? StringTable.GetCachedString4592() : StringTable.EmptyText();
                        EmitRow(sink, row, pname, FindingState.Malformed, StringTable.GetCachedString4593() + pname,
                            StringTable.GetCachedString4594() + pname,
                            StringTable.StringAt598() + pname + StringTable.GetCachedString4595() + got.Trim() + StringTable.GetCachedString4596() + mode + StringTable.GetCachedString4597() + exp + StringTable.CachedString989() + mcase + StringTable.StringAt434(),
                            got, canEdit, lockedBy, bpCat, how, FixFor(row, p, ro));
                        continue;
                    }
                }
            }

            // The note counts only the accepted-blank rows; mismatches and missing parameters
            // appear as rows instead.
            if (verified > 0)
                sink.AddNote(verified.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4598());
        }

        public bool TryFix(AuditFixContext fx, AuditRow row, out string reason)
        {
            reason = null;
            // Checks run in order (arguments, FixId, document, value, name, element, parameter,
            // writability, storage type), and each failure returns its own reason.
            if (fx == null || row == null)
            {
                reason = StringTable.GetCachedString4599();
                return false;
            }
            if (!string.Equals(row.FixId, StringTable.GetCachedString4600(), StringComparison.Ordinal))
            {
                reason = StringTable.GetCachedString4601();
                return false;
            }
            Document doc = fx.Doc;
            if (doc == null)
            {
                reason = StringTable.GetCachedString4602();
                return false;
            }
            string value = row.ProposedValue;
            if (string.IsNullOrWhiteSpace(value))
            {
                reason = StringTable.GetCachedString4603();
                return false;
            }
            // Subject2 is preferred over SubjectText; EmitRow sets both to the trimmed parameter
            // name.
            string pname = string.IsNullOrWhiteSpace(row.Subject2) ? row.SubjectText : row.Subject2;
            if (string.IsNullOrWhiteSpace(pname))
            {
                reason = StringTable.GetCachedString4604();
                return false;
            }
            pname = pname.Trim();

            Element pi = null;
            // The element and parameter are looked up again in fx.Doc. Nothing from Run is reused
            // except the name and the proposed value.
            try { pi = doc.ProjectInformation; } catch { pi = null; }
            if (pi == null) { reason = StringTable.GetCachedString4605(); return false; }

            bool byName;
            Parameter p = FindProjectParam(pi, pname, out byName);
            if (p == null) { reason = StringTable.StringAt598() + pname + StringTable.GetCachedString4606(); return false; }
            if (IsReadOnly(p)) { reason = StringTable.StringAt598() + pname + StringTable.GetCachedString4607(); return false; }
            // Only string-storage parameters are written, matching FixFor, which offers no FixId
            // for other storage types.
            if (p.StorageType != StorageType.String) { reason = StringTable.StringAt598() + pname + StringTable.GetCachedString4608(); return false; }

            try
            {
                // Set may return false or throw. Both end in a reason and false, and an
                // exception's message is passed through unchanged.
                bool ok = p.Set(value);
                if (!ok) { reason = StringTable.GetCachedString4609() + pname + StringTable.StringAt693(); return false; }
            }
            catch (Exception ex) { reason = ex.Message; return false; }

            // Success is recorded on the context with the parameter name and the untrimmed value
            // that was written.
            fx.Note(StringTable.GetCachedString4610() + pname + StringTable.GetCachedString4611() + value + StringTable.StringAt4347());
            return true;
        }

        /// <summary>
        /// Always returns a new list, empty when the ruleset or its list is null, so callers need
        /// no null check.
        /// </summary>
        private static List<ExpectedValue> Rows(AuditRuleset spec)
        {
            if (spec == null || spec.ProjectInfo == null) return new List<ExpectedValue>();
            return spec.ProjectInfo.Where(delegate(ExpectedValue r) { return r != null && !string.IsNullOrWhiteSpace(r.ParameterName); }).ToList();
        }

        /// <summary>
        /// A FixId is offered only when all of these hold: an expected value exists, the parameter
        /// is present, writable and string-stored, and the row demands an exact match. In contains
        /// mode Expected need only appear inside the value, so it gets none.
        /// </summary>
        private static string FixFor(ExpectedValue row, Parameter p, bool ro)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Expected)) return null;
            if (p == null || ro) return null;
            if (p.StorageType != StorageType.String) return null;
            if (!row.ExactMatch) return null;
            return StringTable.GetCachedString4600();
        }

        /// <summary>
        /// expected must already be trimmed, which the caller does; only actual is trimmed here.
        /// </summary>
        private static bool Matches(string actual, string expected, ExpectedValue row)
        {
            StringComparison cmp = row.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            string got = actual.Trim();
            if (row.ExactMatch)
                return string.Equals(got, expected, cmp);
            return got.IndexOf(expected, cmp) >= 0;
        }

        /// <summary>
        /// Lookup has two stages: LookupParameter with the exact name first, then a scan of all
        /// parameters comparing trimmed definition names ignoring case. The scan is skipped when
        /// the element has no category, and any failure in it returns null.
        /// </summary>
        private static Parameter FindProjectParam(Element pi, string name, out bool byName)
        {
            byName = false;
            if (pi == null || string.IsNullOrWhiteSpace(name)) return null;

            Parameter p = null;
            try { p = pi.LookupParameter(name); } catch { p = null; }
            if (p != null) return p;

            Category pc = null;
            try { pc = pi.Category; } catch { pc = null; }
            if (pc == null) return null;

            try
            {
                foreach (Parameter pp in pi.Parameters)
                {
                    if (pp == null) continue;
                    Definition d = null;
                    try { d = pp.Definition; } catch { d = null; }
                    if (d == null || d.Name == null) continue;
                    if (string.Equals(d.Name.Trim(), name, StringComparison.OrdinalIgnoreCase))
                    {
                        byName = true;
                        return pp;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Strings are read directly; other storage types use the display value, falling back to
        /// AsString when that is empty. Any exception returns null, which Run treats as blank.
        /// </summary>
        private static string ReadString(Parameter p)
        {
            try
            {
                string s = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                if (string.IsNullOrEmpty(s) && p.StorageType != StorageType.String)
                {
                    try { s = p.AsString(); } catch { }
                }
                return s;
            }
            catch { return null; }
        }

        /// <summary>
        /// A parameter that is not user-modifiable counts as read-only. An exception also counts as
        /// read-only, so such a parameter never gets a FixId or a write.
        /// </summary>
        private static bool IsReadOnly(Parameter p)
        {
            try { return p.IsReadOnly || p.UserModifiable == false; }
            catch { return true; }
        }

        /// <summary>
        /// Detail is filled from the row only while the finding has none yet, so the first row's
        /// description is kept.
        /// </summary>
        private void EmitRow(AuditSectionWriter sink, ExpectedValue row, string pname, FindingState state,
            string short_, string action, string detail, string foundValue,
            bool canEdit, string lockedBy, string bpCat, string how, string fixId)
        {
            AuditFinding f = sink.GetOrAddFinding(short_, action, SubjectKind.Document, row.Severity);
            if (string.IsNullOrEmpty(f.Detail)) f.Detail = row.Describe();

            // Rows describe the document, so the element id is 0 with empty text. ProposedValue is
            // set only together with a FixId.
            AuditRow r = new AuditRow
            {
                Subject = SubjectKind.Document,
                ElemIdValue = 0L,
                ElemIdText = StringTable.EmptyText(),
                SubjectText = pname,
                Subject2 = pname,
                CategoryName = bpCat,
                State = state,
                Severity = row.Severity,
                Confidence = MatchConfidence.Category,
                Reason = detail,
                FoundValue = foundValue,
                ExpectedValue = row.Expected,
                Where = StringTable.GetCachedString4612(),
                Evidence = how,
                IsEditable = canEdit,
                LockedBy = lockedBy,
                FixId = fixId,
                ProposedValue = fixId == null ? null : row.Expected,
            };
            r.ApplyDefaultInclusion();
            sink.AddRow(f, r);
        }
    }
}
