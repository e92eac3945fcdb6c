using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PELBEZA.Models;

namespace WallSplitting;

/// Drives an audit: creates one ModelEnvelope, runs every enabled check in the given order,
/// records Skipped / Not-Configured per check on its own, and captures the run stamp up front
/// so a later export can't disagree with itself.
public sealed class AuditRunner
{
    /// <summary>Run the audit. Checks that are disabled in the ruleset are left out; a failing
    /// check is marked skipped and the run goes on.</summary>
    public PELBEZA.Models.AuditReport Run(Autodesk.Revit.DB.Document doc, Autodesk.Revit.UI.UIDocument uiDoc,
        PELBEZA.Models.AuditRuleset ruleset, System.Collections.Generic.IEnumerable<PELBEZA.Models.IAuditCheck> checks, System.Func<bool> shouldCancel,
        System.Action<PELBEZA.Models.AuditProgress> onProgress, int rowCap = 5000)
    {
        var rules = ruleset;
        var report = new PELBEZA.Models.AuditReport();
        var clock = new System.Diagnostics.Stopwatch();
        clock.Start();
        // With no document the report carries only a note: no stamp is set and Recompute is not
        // called.
        if (doc == null)
        {
            report.Notes.Add(StringTable.StringAt701());
            return report;
        }
        // A null ruleset falls back to Defaults(); checks receive the result of Clone() rather
        // than the caller's instance.
        rules = (rules ?? PELBEZA.Models.AuditRuleset.Defaults()).Clone();

        /* the authoritative run stamp — taken before a single check runs, so the workbook
           and the headline all agree. */
        report.Stamp = new PELBEZA.Models.AuditRunStamp
        {
            DocumentTitle = GetTitle(doc),
            PathName = GetPathName(doc),
            ProjectInfoUniqueId = GetProjectInfoId(doc),
            RevitVersion = GetRevitVersion(doc),
            RunAtLocal = System.DateTime.Now,
        };

        // Null entries and disabled checks are dropped. The list is materialised so the progress
        // Total stays fixed.
        var enabled = (checks ?? System.Linq.Enumerable.Empty<PELBEZA.Models.IAuditCheck>())
            .Where(candidate => candidate != null && rules.IsCheckEnabled(candidate.Key)).ToList();

        // one definition of the model, shared by every check.
        PELBEZA.Models.ModelEnvelope envelope;
        // An envelope that can't be built doesn't stop the run; checks receive one carrying
        // UnusableReason instead.
        try { envelope = BoundsCalculator.BuildEnvelope(doc, rules.Envelope); }
        catch (System.Exception ex) { envelope = new PELBEZA.Models.ModelEnvelope { UnusableReason = StringTable.GetTableString3961() + ex.Message }; }

        var index = 0;
        foreach (var check in enabled)
        {
            index++;
            var section = new PELBEZA.Models.AuditSection { Key = check.Key, Title = check.Title, Family = check.Family };
            // The section is added before the cancel test, so cancelled and unconfigured checks
            // still appear in the report.
            report.Sections.Add(section);

            // Cancellation is polled before each check; every check reached after it fires gets a
            // cancelled section.
            if (shouldCancel != null && shouldCancel())
            {
                section.Cancelled = true;
                section.SkippedReason = StringTable.GetTableString3962();
                report.IsPartial = true;
                continue;
            }

            try { section.Describe = check.Describe(rules); }
            catch { section.Describe = StringTable.EmptyValueText(); }

            string reason;
            bool configured;
            try { configured = check.IsConfigured(rules, out reason); }
            catch (System.Exception ex)
            {
                configured = false;
                reason = ex.Message;
            }
            // An unconfigured check is recorded but does not make the report partial.
            if (!configured)
            {
                section.IsConfigured = false;
                section.NotConfiguredReason = string.IsNullOrWhiteSpace(reason) ? StringTable.GetTableString3963() : reason;
                continue;
            }

            var checkClock = new System.Diagnostics.Stopwatch();
            checkClock.Start();
            var context = new PELBEZA.Models.AuditContext
            {
                Doc = doc,
                UiDoc = uiDoc,
                Scope = rules.Scope,
                Rules = rules,
                Envelope = envelope,
                ShouldCancel = shouldCancel,
                OnProgress = onProgress,
                Clock = checkClock,
                RowCap = rowCap,
            };
            var writer = new AuditSectionWriter(section, rowCap);
            try
            {
                // Index is 1-based and counts cancelled and unconfigured checks as well, so it can
                // jump.
                if (onProgress != null) { onProgress(new PELBEZA.Models.AuditProgress { CheckTitle = check.Title, Index = index, Total = enabled.Count }); }
                check.Run(context, writer);
            }
            catch (System.Exception ex)
            {
                section.WasSkipped = true;
                section.SkippedReason = ex.GetType().Name + StringTable.ErrorSeparatorText() + ex.Message;
                section.Error = section.SkippedReason;
            }
            finally
            {
                // Runs even when the check throws, so every run section gets its summary note and
                // elapsed time.
                writer.AddSummaryNote();
                checkClock.Stop();
                section.ElapsedMs = checkClock.ElapsedMilliseconds;
            }
            // The report becomes partial when a check failed, was cancelled, or had rows cut off
            // at the row cap.
            if (!section.WasSkipped && !section.Cancelled && !section.Findings.Any(finding => finding.RowsTruncated)) { continue; }
            report.IsPartial = true;
        }

        clock.Stop();
        report.ElapsedMs = clock.ElapsedMilliseconds;
        report.Recompute();
        return report;
    }

    private static string GetTitle(Autodesk.Revit.DB.Document doc) { try { return doc.Title ?? StringTable.EmptyValueText(); } catch { return StringTable.EmptyValueText(); } }

    private static string GetPathName(Autodesk.Revit.DB.Document doc) { try { return doc.PathName ?? StringTable.EmptyValueText(); } catch { return StringTable.EmptyValueText(); } }

    private static string GetRevitVersion(Autodesk.Revit.DB.Document doc) { try { return (doc.Application.VersionName + StringTable.StringAt698() + doc.Application.VersionBuild).Trim(); } catch { return StringTable.EmptyValueText(); } }

    /// <summary>Project Information element id — the identity a previous report stamps itself
    /// with, so "compare to previous" can refuse a report from a different model instead of
    /// printing nonsense in every cell.</summary>
    public static string GetProjectInfoId(Autodesk.Revit.DB.Document doc)
    {
        try { return doc.ProjectInformation?.UniqueId ?? StringTable.EmptyValueText(); }
        catch { return StringTable.EmptyValueText(); }
    }

    /// <summary>True when <paramref name="doc"/> is the same document <paramref name="report"/> was stamped
    /// from. <paramref name="reason"/> holds the reason when it isn't. When either identity is empty
    /// the document is treated as the same one rather than as a different one.</summary>
    public static bool ValidateAgainstDocument(PELBEZA.Models.AuditReport report, Autodesk.Revit.DB.Document doc, out string reason)
    {
        reason = null;
        if (report == null || report.Stamp == null) { reason = StringTable.GetTableString3964(); return false; }
        if (doc == null) { reason = StringTable.GetTableString3965(); return false; }
        var currentId = GetProjectInfoId(doc);
        // Only two non-empty ids that differ cause a rejection. An empty id on either side is
        // treated as the same model.
        if (!string.IsNullOrEmpty(report.Stamp.ProjectInfoUniqueId) && !string.IsNullOrEmpty(currentId)
            && !string.Equals(report.Stamp.ProjectInfoUniqueId, currentId, System.StringComparison.Ordinal))
        {
            reason = StringTable.GetTableString3966(); return false;
        }
        return true;
    }
}
