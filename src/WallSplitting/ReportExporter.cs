/*
 * Writes an AuditReport to an .xlsx file with ClosedXML and reads that file's baseline back for
 * comparison. Export builds the workbook in memory, adds the summary, findings and baseline sheets
 * in that order, and saves once at the end. The baseline sheet has a fixed layout: a marker in A1,
 * the stamp in rows 2–5, headers in row 7 and one row per finding from row 8. ReadBaseline relies
 * on that layout to rebuild finding counts keyed by section key and finding key. Export
 * dereferences report.Stamp and report.Score, so both must be set, while ruleset may be null.
 */
using System.Collections.Generic;
using App.Resources;
using ClosedXML.Excel;
using PELBEZA.Models;

namespace WallSplitting;

/// Writes an AuditReport to an .xlsx workbook: a summary sheet, a findings sheet with one row
/// per finding row (frozen header + auto-filter) and a baseline sheet.
/// Plus a tiny reader of our own export for "compare to previous".
public static class ReportExporter
{
    public const string BaselineTag = "PELBEZA_AuditBaseline";

    public static void Export(PELBEZA.Models.AuditReport report, PELBEZA.Models.AuditRuleset ruleset, string path)
    {
        // A null report throws before any workbook is created. The parameter name shown in the
        // exception comes from the string table.
        if (report == null) { throw new System.ArgumentNullException(StringTable.GetTableString3939()); }
        // The workbook is disposed when Export returns. If a sheet writer throws, SaveAs is never
        // reached and this call writes no file.
        using var workbook = new ClosedXML.Excel.XLWorkbook();
        // The order of adds sets the tab order, so the summary is the first sheet.
        WriteSummarySheet(workbook, report, ruleset);
        WriteFindingsSheet(workbook, report);
        WriteBaselineSheet(workbook, report);
        workbook.SaveAs(path);
    }

    private static void WriteSummarySheet(ClosedXML.Excel.XLWorkbook workbook, PELBEZA.Models.AuditReport report, PELBEZA.Models.AuditRuleset ruleset)
    {
        var sheet = workbook.Worksheets.Add(StringTable.CachedString1003());
        var row = 1;
        sheet.Cell(row, 1).Value = StringTable.GetTableString3940();
        sheet.Cell(row, 1).Style.Font.Bold = true;
        sheet.Cell(row, 1).Style.Font.FontSize = 15;
        // Skipping two rows leaves a blank row under the title, so the stamp lines start at row 3.
        row += 2;
        // The row++ in the value cell moves to the next line only after both the label and the
        // value are written.
        sheet.Cell(row, 1).Value = StringTable.DocumentLabelText(); sheet.Cell(row++, 2).Value = (report.Stamp.DocumentTitle ?? StringTable.EmptyValueText());
        sheet.Cell(row, 1).Value = StringTable.GetTableString3941(); sheet.Cell(row++, 2).Value = (report.Stamp.PathName ?? StringTable.EmptyValueText());
        sheet.Cell(row, 1).Value = StringTable.GetTableString3942(); sheet.Cell(row++, 2).Value = report.Stamp.RunAtLocal.ToString(StringTable.GetStringAt1553());
        sheet.Cell(row, 1).Value = StringTable.CachedString1763(); sheet.Cell(row++, 2).Value = report.Score.Headline;
        sheet.Cell(row, 1).Value = StringTable.GetTableString3943(); sheet.Cell(row++, 2).Value = ruleset == null ? StringTable.EmptyValueText() : (ruleset.Title ?? StringTable.EmptyValueText());
        // This flag row appears only for partial runs, so the section table below sits one row
        // lower when it is present.
        if (report.IsPartial)
        {
            sheet.Cell(row, 1).Value = StringTable.GetTableString3944(); sheet.Cell(row, 2).Value = StringTable.GetTableString3945();
            sheet.Cell(row, 1).Style.Font.Bold = true;
            row++;
        }
        row++;
        sheet.Cell(row, 1).Value = StringTable.SectionHeaderText(); sheet.Cell(row, 2).Value = StringTable.GetTableString3946(); sheet.Cell(row, 3).Value = StringTable.CachedString909();
        sheet.Cell(row, 4).Value = StringTable.CachedString1765(); sheet.Cell(row, 5).Value = StringTable.GetTableString3947(); sheet.Cell(row, 6).Value = StringTable.GetTableString3948();
        sheet.Range(row, 1, row, 6).Style.Font.Bold = true;
        row++;
        foreach (var section in report.Sections)
        {
            sheet.Cell(row, 1).Value = (section.Title ?? section.Key);
            sheet.Cell(row, 2).Value = (section.Describe ?? StringTable.EmptyValueText());
            sheet.Cell(row, 3).Value = section.StatusText;
            sheet.Cell(row, 4).Value = section.Findings.Count;
            sheet.Cell(row, 5).Value = section.RowCount;
            // Milliseconds become seconds rounded to two places: 1234 ms shows as 1.23.
            sheet.Cell(row, 6).Value = System.Math.Round(section.ElapsedMs / 1000.0, 2);
            row++;
            // Each note goes on its own italic row in column 2, under the section it belongs to.
            foreach (var note in section.Notes) { sheet.Cell(row, 2).Value = note; sheet.Cell(row, 2).Style.Font.Italic = true; row++; }
        }
        sheet.Columns(1, 6).AdjustToContents();
    }

    private static void WriteFindingsSheet(ClosedXML.Excel.XLWorkbook workbook, PELBEZA.Models.AuditReport report)
    {
        var sheet = workbook.Worksheets.Add(StringTable.CachedString1765());
        var headers = new[] { StringTable.SectionHeaderText(), StringTable.CachedString1770(), StringTable.CachedString1769(), StringTable.CachedString1074(), StringTable.GetTableString3949(), StringTable.GetStringAt1459(), StringTable.CachedString800(),
                       StringTable.CachedString1022(), StringTable.LevelHeaderText(), StringTable.GetStringAt1542(), StringTable.GetTableString3950(), StringTable.GetTableString3951(), StringTable.GetTableString3952(), StringTable.GetStringAt1581(),
                       StringTable.GetTableString3953(), StringTable.GetTableString3954(), StringTable.GetTableString3955(), StringTable.CachedString909() };
        // There are 18 headers in row 1, and every data row below fills the same 18 columns in the
        // same order.
        for (var i = 0; i < headers.Length; i++) { sheet.Cell(1, i + 1).Value = headers[i]; }
        sheet.Range(1, 1, 1, headers.Length).Style.Font.Bold = true;
        // Freezing row 1 keeps the headers visible while scrolling.
        sheet.SheetView.FreezeRows(1);
        var row = 2;
        foreach (var section in report.Sections)
        {
            foreach (var finding in section.Findings)
            {
                // Each finding row becomes one sheet row, so a finding with no rows adds nothing
                // to this sheet.
                foreach (var item in finding.Rows)
                {
                    var col = 1;
                    sheet.Cell(row, col++).Value = (section.Title ?? section.Key);
                    sheet.Cell(row, col++).Value = (finding.Title ?? finding.Key);
                    sheet.Cell(row, col++).Value = item.Severity.ToString();
                    sheet.Cell(row, col++).Value = item.State.ToString();
                    sheet.Cell(row, col++).Value = (item.SubjectText ?? StringTable.EmptyValueText());
                    // An element id value of 0 means no element, and the cell shows the
                    // empty-value text instead of the id.
                    sheet.Cell(row, col++).Value = item.ElemIdValue == 0 ? StringTable.EmptyValueText() : item.ElemIdText;
                    sheet.Cell(row, col++).Value = (item.CategoryName ?? StringTable.EmptyValueText());
                    sheet.Cell(row, col++).Value = (item.FamilyType ?? StringTable.EmptyValueText());
                    sheet.Cell(row, col++).Value = (item.LevelName ?? StringTable.EmptyValueText());
                    sheet.Cell(row, col++).Value = (item.WorksetName ?? StringTable.EmptyValueText());
                    sheet.Cell(row, col++).Value = (item.FoundValue ?? StringTable.EmptyValueText());
                    sheet.Cell(row, col++).Value = (item.ExpectedValue ?? StringTable.EmptyValueText());
                    // A missing measurement leaves the cell blank. The col++ sits outside the if
                    // so later columns stay aligned.
                    if (item.MeasuredValue.HasValue) { sheet.Cell(row, col).Value = item.MeasuredValue.Value; }
                    col++;
                    sheet.Cell(row, col++).Value = (item.MeasuredUnit ?? StringTable.EmptyValueText());
                    sheet.Cell(row, col++).Value = (item.Where ?? StringTable.EmptyValueText());
                    sheet.Cell(row, col++).Value = (item.Reason ?? StringTable.EmptyValueText());
                    sheet.Cell(row, col++).Value = (item.ProposedValue ?? StringTable.EmptyValueText());
                    sheet.Cell(row, col++).Value = (item.StatusText ?? StringTable.EmptyValueText());
                    row++;
                }
            }
        }
        // The auto-filter is added only when at least one data row was written below the header.
        if (row > 2) { sheet.RangeUsed().SetAutoFilter(); }
        sheet.Columns(1, headers.Length).AdjustToContents();
    }

    private static void WriteBaselineSheet(ClosedXML.Excel.XLWorkbook workbook, PELBEZA.Models.AuditReport report)
    {
        var sheet = workbook.Worksheets.Add(StringTable.CachedString1773());
        // ReadBaseline compares A1 with this same string to decide whether a file is one of these
        // exports.
        sheet.Cell(1, 1).Value = StringTable.GetTableString3956();                            // marker for the diff reader
        sheet.Cell(1, 2).Value = 1;
        sheet.Cell(2, 1).Value = StringTable.GetStringAt1551(); sheet.Cell(2, 2).Value = (report.Stamp.DocumentTitle ?? StringTable.EmptyValueText());
        sheet.Cell(3, 1).Value = StringTable.GetTableString3867(); sheet.Cell(3, 2).Value = (report.Stamp.ProjectInfoUniqueId ?? StringTable.EmptyValueText());
        sheet.Cell(4, 1).Value = StringTable.CachedString1775(); sheet.Cell(4, 2).Value = report.Stamp.RunAtLocal.ToString(StringTable.StringAt463());
        // The score's numeric value is stored here, while the summary sheet shows its headline
        // text.
        sheet.Cell(5, 1).Value = StringTable.CachedString1776(); sheet.Cell(5, 2).Value = report.Score.Value;
        // Row 6 stays blank. Headers go in row 7, and data starts in row 8, which is where
        // ReadBaseline begins reading.
        var row = 7;
        sheet.Cell(row, 1).Value = StringTable.GetTableString3957(); sheet.Cell(row, 2).Value = StringTable.GetTableString3958();
        sheet.Cell(row, 3).Value = StringTable.StringAt467(); sheet.Cell(row, 4).Value = StringTable.GetTableString3900(); sheet.Cell(row, 5).Value = StringTable.StringAt460();
        sheet.Range(row, 1, row, 5).Style.Font.Bold = true;
        row++;
        foreach (var section in report.Sections)
        {
            foreach (var finding in section.Findings)
            {
                // Columns 1 and 2 hold the raw keys, not titles, because ReadBaseline joins them
                // into its lookup key.
                sheet.Cell(row, 1).Value = (section.Key ?? StringTable.EmptyValueText());
                sheet.Cell(row, 2).Value = (finding.Key ?? StringTable.EmptyValueText());
                sheet.Cell(row, 3).Value = finding.Severity.ToString();
                sheet.Cell(row, 4).Value = finding.Count;
                sheet.Cell(row, 5).Value = (finding.Title ?? StringTable.EmptyValueText());
                row++;
            }
        }
        sheet.Columns(1, 5).AdjustToContents();
    }

    /// <summary>Reads our own exported workbook back into a "section key|finding key -> count" map. Returns
    /// null with a reason in <paramref name="reason"/> when the file isn't an audit we wrote.</summary>
    public static System.Collections.Generic.Dictionary<string, int> ReadBaseline(string path, out string reason)
    {
        reason = null;
        try
        {
            using var workbook = new ClosedXML.Excel.XLWorkbook(path);
            // A workbook without the baseline sheet returns null with a reason, and no exception
            // is raised.
            if (!workbook.TryGetWorksheet(StringTable.CachedString1773(), out var sheet)) { reason = StringTable.GetTableString3959(); return null; }
            // The marker must match exactly; any other A1 value rejects the file.
            if (sheet.Cell(1, 1).GetString() != StringTable.GetTableString3956()) { reason = StringTable.GetTableString3960(); return null; }
            var counts = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
            int row;
            // Reading stops at the first row whose column A is empty.
            for (row = 8; !sheet.Cell(row, 1).IsEmpty(); row++)
            {
                // The key is section key, separator, finding key. A repeated key keeps the count
                // from the later row.
                var key = sheet.Cell(row, 1).GetString() + StringTable.CachedString771() + sheet.Cell(row, 2).GetString();
                // The TryParse result is ignored, so a count cell that is not an integer reads as
                // 0.
                int.TryParse(sheet.Cell(row, 4).GetString(), out var count);
                counts[key] = count;
            }
            return counts;
        }
        catch (System.Exception ex)
        {
            // Any failure, such as a missing file or one that is not a workbook, comes back as
            // null with the exception message as the reason.
            reason = ex.Message;
            return null;
        }
    }
}
