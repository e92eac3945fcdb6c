/*
 * Flattens an AuditReport into a PbiRun. The run stamp fills the file and meta fields, each
 * section becomes one PbiCheck, and the rows under its findings become PbiElement records.
 * Sections whose key CheckRegistry.FindCheck resolves take their name, group, goal and result rule
 * from that definition; other sections fall back to their own title, family and severity. The run
 * is marked partial when the report is partial or when any check ended in Error.
 */
using System;
using System.Linq;
using PELBEZA.Models;

namespace Audit.Checks
{
    /// <summary>Audit report -> Power BI run shape.</summary>
    public static class PbiRunBuilder
    {
        public static PbiRun Build(AuditReport r, string checkSetTitle, string addinVersion)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            // A missing stamp is replaced by a default one, so reading its fields cannot throw and
            // its null strings fall back to "".
            AuditRunStamp s = r.Stamp ?? new AuditRunStamp();
            PbiRun run = new PbiRun();

            run.File.ReportDateLocal = s.RunAtLocal;
            run.File.RevitFile = s.PathName ?? "";
            run.File.CheckSetTitle = string.IsNullOrWhiteSpace(checkSetTitle) ? "Audit" : checkSetTitle;
            run.File.CheckSetDescription = "Completed model audit";

            run.Meta.ModelKey = s.ProjectInfoUniqueId ?? "";
            run.Meta.ModelTitle = s.DocumentTitle ?? "";
            run.Meta.RevitVersion = s.RevitVersion ?? "";
            run.Meta.AddinVersion = addinVersion ?? "";
            run.Meta.Ruleset = run.File.CheckSetTitle;
            run.Meta.RunAtLocal = s.RunAtLocal;
            // ToUniversalTime treats a DateTime of unspecified kind as local time.
            run.Meta.RunAtUtc = s.RunAtLocal.ToUniversalTime();

            foreach (AuditSection sect in r.Sections)
            {
                McCheckDef def = CheckRegistry.FindCheck(sect.Key);
                // CountOverride wins when it is set; otherwise the finding counts are summed, so
                // findings counting 2 and 3 give 5.
                double count = sect.CountOverride ?? (double)sect.Findings.Sum(f => f.Count);

                PbiCheck c = new PbiCheck
                {
                    Key = sect.Key,
                    Name = def == null ? (sect.Title ?? sect.Key) : def.Name,
                    Description = sect.Describe,
                    Result = def == null ? ResultFromChecker(sect) : ResultFromChecks(sect, def, count),
                    Error = sect.Error,
                    Count = count,
                    Source = def == null ? "PELBEZA" : "PELBEZA_ManagedChecks",
                    Group = def == null ? sect.Family : def.Group,
                    Goal = def == null ? (double?)null : def.Goal,
                    ResultMessage = sect.ResultMessage,
                };
                // For a skipped check, the result message is replaced by the skip reason, or by
                // the not-configured reason when there is no skip reason.
                if (c.Result == "Skipped") c.ResultMessage = sect.SkippedReason ?? sect.NotConfiguredReason;
                run.Checks.Add(c);

                // A defined check that does not list rows contributes only its count. A section
                // with no definition always exports its rows.
                if (def != null && !def.ListsRows) continue;
                foreach (AuditFinding f in sect.Findings)
                    foreach (AuditRow row in f.Rows)
                    {
                        // Value prefers the measured text and falls back to the found value.
                        run.Elements.Add(new PbiElement
                        {
                            CheckKey = sect.Key,
                            ElementId = row.ElemIdValue,
                            Category = row.CategoryName,
                            Family = row.FamilyName,
                            Type = row.TypeName,
                            Name = row.SubjectText,
                            Value = row.MeasuredText ?? row.FoundValue,
                            Level = row.LevelName,
                            Workset = row.WorksetName,
                            Found = row.FoundValue,
                            Expected = row.ExpectedValue,
                            Count = RowCount(row),
                        });
                    }
            }

            run.Meta.Partial = r.IsPartial || run.Checks.Any(c => c.Result == "Error");
            return run;
        }

        /// <summary>
        /// A row measured in the unit "count" (exact, case-sensitive) weighs its rounded value,
        /// using Math.Round's default to-even rounding: 2.5 gives 2 and 3.5 gives 4. Every other
        /// row counts as 1.
        /// </summary>
        private static int RowCount(AuditRow r)
        {
            if (r.MeasuredValue.HasValue && string.Equals(r.MeasuredUnit, "count", StringComparison.Ordinal))
                return (int)Math.Round(r.MeasuredValue.Value);
            return 1;
        }

        /// <summary>
        /// An error outranks a skip, and both outrank the rule. Under FailIfAny even a count of 0.5
        /// fails. PassFailValue with no recorded value gives NotRun, and so does any other rule.
        /// </summary>
        private static string ResultFromChecks(AuditSection s, McCheckDef def, double count)
        {
            if (!string.IsNullOrEmpty(s.Error)) return "Error";
            if (s.WasSkipped || s.Cancelled || !s.IsConfigured) return "Skipped";
            switch (def.Rule)
            {
                case McRule.FailIfAny:   return count > 0 ? "Fail"    : "Pass";
                case McRule.PassFailValue: return !s.ValuePassed.HasValue ? "NotRun" : (s.ValuePassed.Value ? "Pass" : "Fail");
                default:                 return "NotRun";
            }
        }

        /// <summary>
        /// Error and skip are handled as in ResultFromChecks, then severity decides: Info gives
        /// NotRun, Warning, Error and Critical give Fail, and any other severity gives Pass.
        /// </summary>
        private static string ResultFromChecker(AuditSection s)
        {
            if (!string.IsNullOrEmpty(s.Error)) return "Error";
            if (s.WasSkipped || s.Cancelled || !s.IsConfigured) return "Skipped";
            switch (s.Severity)
            {
                case AuditSeverity.Info:    return "NotRun";
                case AuditSeverity.Warning:
                case AuditSeverity.Error:
                case AuditSeverity.Critical: return "Fail";
                default:                    return "Pass";
            }
        }
    }
}
