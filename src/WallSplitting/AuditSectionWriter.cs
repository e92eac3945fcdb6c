/*
 * Collects one check's output into an AuditSection. A finding is created once per key and reused
 * after that. Each row is attached to a finding with its check and finding keys stamped on, and
 * notes and status flags are written straight onto the section. Refused rows are counted three
 * ways: element rows without an id, rows dropped because the finding truncated its list, and rows
 * the finding rejected for any other reason. AddSummaryNote turns the first two counts into notes,
 * so it belongs after all rows have been added.
 */
using App.Resources;
using PELBEZA.Models;
using System;
using System.Collections.Generic;

#nullable enable
namespace WallSplitting;

/// <summary>Writes findings, rows and notes into an <see cref="T:PELBEZA.Models.AuditSection" /> and counts
///       the rows it could not keep.</summary>
public sealed class AuditSectionWriter
{
    private readonly AuditSection section;
    private readonly int rowCap;
    private readonly Dictionary<string, AuditFinding> findingsByKey = new Dictionary<string, AuditFinding>(StringComparer.Ordinal);
    /// <summary>
    /// These subjects do not stand for a single element, so their rows may carry an element id of
    /// zero.
    /// </summary>
    private static readonly SubjectKind[] subjectsWithoutElement = new SubjectKind[6]
    {
      SubjectKind.Document,
      SubjectKind.Ruleset,
      SubjectKind.Link,
      SubjectKind.Datum,
      SubjectKind.Parameter,
      SubjectKind.Workset
    };
    private int rejectedRowCount;
    private int truncatedRowCount;
    private int unmatchedSubjectCount;

    internal AuditSectionWriter(AuditSection section, int rowCap)
    {
        this.section = section;
        this.rowCap = rowCap;
    }

    public AuditSection GetSection()
    {
        return this.section;
    }

    public int GetRejectedRowCount()
    {
        return this.rejectedRowCount;
    }

    private void SetRejectedRowCount(int value)
    {
        this.rejectedRowCount = value;
    }

    public int GetTruncatedRowCount()
    {
        return this.truncatedRowCount;
    }

    private void SetTruncatedRowCount(int value)
    {
        this.truncatedRowCount = value;
    }

    public int GetUnmatchedSubjectCount()
    {
        return this.unmatchedSubjectCount;
    }

    private void SetUnmatchedSubjectCount(int value)
    {
        this.unmatchedSubjectCount = value;
    }

    public AuditFinding GetOrAddFinding(string key, string title, SubjectKind subject, AuditSeverity severity)
    {
        // An empty key falls back to the title, and to a string-table default when the title is
        // also null. Untitled, unkeyed findings therefore merge into one.
        if (string.IsNullOrEmpty(key))
        {
            key = title ?? StringTable.GetTableString3968();
        }

        AuditFinding auditFinding;
        if (this.findingsByKey.TryGetValue(key, out auditFinding))
        {
            // A repeated key keeps the first title and subject. Severity is only ever raised to
            // the highest requested, never lowered.
            if (severity > auditFinding.Severity)
            {
                auditFinding.Severity = severity;
            }

            return auditFinding;
        }

        AuditFinding created = new AuditFinding();
        created.Key = key;
        created.Title = title;
        created.Subject = subject;
        created.Severity = severity;
        // Every finding in this section gets the same cap, copied from the writer.
        created.RowCap = this.rowCap;
        this.findingsByKey[key] = created;
        this.section.Findings.Add(created);
        return created;
    }

    public bool AddRow(AuditFinding finding, AuditRow row)
    {
        if (finding == null || row == null)
        {
            return false;
        }

        // For example, an Element row with ElemIdValue 0 is counted as unmatched and dropped,
        // while a Workset row with id 0 passes on.
        if (row.ElemIdValue == 0L && Array.IndexOf<SubjectKind>(AuditSectionWriter.subjectsWithoutElement, row.Subject) < 0)
        {
            this.SetUnmatchedSubjectCount(this.GetUnmatchedSubjectCount() + 1);
            return false;
        }

        row.CheckKey = this.section.Key;
        row.FindingKey = finding.Key;
        // A row without a severity of its own inherits the finding's severity.
        if (row.Severity == AuditSeverity.None)
        {
            row.Severity = finding.Severity;
        }

        // SeenTotal counts every row offered, including ones that are then refused.
        ++finding.SeenTotal;
        int count = finding.Rows.Count;
        bool added = finding.Add(row);
        if (!added)
        {
            // Tells the two refusals apart. If Add left the row count unchanged and the finding
            // reports truncation, the row went past the cap. Anything else counts as rejected.
            if (finding.Rows.Count == count && finding.RowsTruncated)
            {
                this.SetTruncatedRowCount(this.GetTruncatedRowCount() + 1);
                return added;
            }

            this.SetRejectedRowCount(this.GetRejectedRowCount() + 1);
        }

        return added;
    }

    public void AddNote(string note)
    {
        // Blank or whitespace notes are dropped, so callers can pass optional text without
        // checking it.
        if (string.IsNullOrWhiteSpace(note))
        {
            return;
        }

        this.section.Notes.Add(note);
    }

    public void SetCountOverride(double count)
    {
        this.section.CountOverride = count;
    }

    public void SetResultMessage(string message)
    {
        this.section.ResultMessage = message;
    }

    public void SetValuePassed(bool? passed)
    {
        this.section.ValuePassed = passed;
    }

    public void MarkSkipped(string reason)
    {
        this.section.WasSkipped = true;
        this.section.SkippedReason = reason;
    }

    public void MarkNotConfigured(string reason)
    {
        this.section.IsConfigured = false;
        this.section.NotConfiguredReason = reason;
    }

    public void MarkCancelled()
    {
        this.section.Cancelled = true;
        this.section.SkippedReason = StringTable.GetTableString3969();
    }

    internal void AddSummaryNote()
    {
        if (this.GetTruncatedRowCount() > 0)
        {
            // Reports the cap and how many rows were dropped beyond it. Both numbers are formatted
            // with the same string-table format.
            this.AddNote(StringTable.GetTableString3970() + this.rowCap.ToString(StringTable.CachedString955()) + StringTable.GetTableString3971() + this.GetTruncatedRowCount().ToString(StringTable.CachedString955()) + StringTable.GetTableString3972());
        }

        if (this.GetUnmatchedSubjectCount() <= 0)
        {
            return;
        }

        this.AddNote(this.GetUnmatchedSubjectCount().ToString(StringTable.CachedString955()) + StringTable.GetTableString3973());
    }
}
