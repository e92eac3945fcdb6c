/*
 * Writes two kinds of Excel workbooks with ClosedXML. ExcelExporter turns ElementReport entries
 * into a detail sheet and a severity summary sheet. SummaryExporter turns LinkedElementCopier
 * placement rows into a data sheet and a per-workset summary. Both public methods create the
 * folder if needed, build the file name from a fixed prefix, the caller's suffix and a fixed
 * extension, and save. On success they return the path; on empty input or any exception they
 * return null and fill the error out parameter. The severity rank decides both the detail-row
 * order and the summary counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alignment;
using App.Resources;
using ClosedXML.Excel;
namespace ElementPlacement
{
    public static class ExcelExporter
    {
        /// <summary>
        /// These eight headers must follow the order in which WriteDetailSheet writes cells: Id,
        /// Status, Details, Category, FamilyAndType, then X, Y and Z.
        /// </summary>
        private static readonly string[] Headers = new[]
        {
            StringTable.CachedString1020(),
            StringTable.GetString2492(),
            StringTable.CachedString1772(),
            StringTable.CachedString800(),
            StringTable.CachedString1022(),
            StringTable.CachedString1094(),
            StringTable.CachedString1095(),
            StringTable.CachedString1096()
        };
        public static string SaveReport(IList<ElementReport.ElementInfo> infos, string folder, string suffix, out string error)
        {
            error = null;
            // Null or empty input gives an error text without creating a folder or file.
            if (infos == null || infos.Count == 0) { error = StringTable.GetString2476(); return null; }
            try
            {
                if (!Directory.Exists(folder)) { Directory.CreateDirectory(folder); }
                string path = Path.Combine(folder, StringTable.GetString2477() + suffix + StringTable.CachedString999());
                using (var workbook = new XLWorkbook())
                {
                    // The detail sheet is added first, so it becomes the first tab.
                    WriteDetailSheet(workbook, infos);
                    WriteSummarySheet(workbook, infos);
                    workbook.SaveAs(path);
                }

                return path;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }
        /// <summary>
        /// Status is matched by prefix, ignoring case, into ranks 0 to 3. Two prefixes share rank
        /// 0, and anything unmatched falls to 3. The same rank orders detail rows and sorts the
        /// summary counts.
        /// </summary>
        private static int GetSeverityRank(ElementReport.ElementInfo info)
        {
            if (info.Status.StartsWith(StringTable.CachedString790(), StringComparison.OrdinalIgnoreCase)) { return 0; }
            if (info.Status.StartsWith(StringTable.GetString2478(), StringComparison.OrdinalIgnoreCase)) { return 0; }
            if (info.Status.StartsWith(StringTable.GetString2479(), StringComparison.OrdinalIgnoreCase)) { return 1; }
            if (info.Status.StartsWith(StringTable.GetString2480(), StringComparison.OrdinalIgnoreCase)) { return 2; }
            return 3;
        }
        private static void WriteDetailSheet(XLWorkbook workbook, IList<ElementReport.ElementInfo> infos)
        {
            IXLWorksheet sheet = workbook.Worksheets.Add(StringTable.CachedString1008());
            for (int column = 0; column < Headers.Length; column++) { sheet.Cell(1, column + 1).Value = Headers[column]; }
            int row = 2;
            // Rows are sorted by rank first, then by category text, then by numeric Id, so the
            // lowest rank comes first.
            foreach (ElementReport.ElementInfo info in infos.OrderBy(item => GetSeverityRank(item)).ThenBy(item => item.Category).ThenBy(item => item.Id))
            {
                int column = 1;
                sheet.Cell(row, column++).Value = info.Id;
                sheet.Cell(row, column++).Value = info.Status;
                sheet.Cell(row, column++).Value = info.Details;
                sheet.Cell(row, column++).Value = info.Category;
                sheet.Cell(row, column++).Value = info.FamilyAndType;
                // Entries without a location leave the last three columns blank rather than
                // writing zeros.
                if (info.HasLocation)
                {
                    sheet.Cell(row, column++).Value = info.XMillimeters;
                    sheet.Cell(row, column++).Value = info.YMillimeters;
                    sheet.Cell(row, column++).Value = info.ZMillimeters;
                }

                row++;
            }

            sheet.Row(1).Style.Font.Bold = true;
            sheet.SheetView.FreezeRows(1);
            // The filter covers the header plus every data row. Max(1, ...) keeps the range valid
            // even if no row was written.
            try { sheet.Range(1, 1, Math.Max(1, row - 1), Headers.Length).SetAutoFilter(); } catch { }
            // Each width is fitted to row 1 only, so the header text decides it rather than long
            // data values.
            try { for (int column = 1; column <= Headers.Length; column++) { sheet.Column(column).AdjustToContents(1, 1); } } catch { }
            // Column 3 holds Details. It is set to a fixed width after the fitting step, which
            // would otherwise size it to its header.
            try { sheet.Column(3).Width = 90; } catch { }
        }
        private static void WriteSummarySheet(XLWorkbook workbook, IList<ElementReport.ElementInfo> infos)
        {
            IXLWorksheet sheet = workbook.Worksheets.Add(StringTable.CachedString1003());
            // Each entry falls into exactly one of the four ranks, so the four counts add up to
            // infos.Count.
            int errors = infos.Count(item => GetSeverityRank(item) == 0);
            int warnings = infos.Count(item => GetSeverityRank(item) == 1);
            int notices = infos.Count(item => GetSeverityRank(item) == 2);
            int others = infos.Count(item => GetSeverityRank(item) == 3);
            // Traced layout: title in row 1, total in row 3, the four rank counts in rows 5 to 8,
            // then five fixed text lines in rows 11, 13, 15, 17 and 19.
            int row = 1;
            sheet.Cell(row, 1).Value = StringTable.GetString2481();
            sheet.Cell(row, 1).Style.Font.Bold = true;
            row += 2;
            row = WriteRow(sheet, row, StringTable.GetString2482(), infos.Count);
            row++;
            row = WriteRow(sheet, row, StringTable.GetString2483(), errors);
            row = WriteRow(sheet, row, StringTable.GetString2484(), warnings);
            row = WriteRow(sheet, row, StringTable.GetString2485(), notices);
            row = WriteRow(sheet, row, StringTable.GetString2486(), others);
            row += 2;
            sheet.Cell(row, 1).Value = StringTable.GetString2487();
            row += 2;
            sheet.Cell(row, 1).Value = StringTable.GetString2488();
            row += 2;
            sheet.Cell(row, 1).Value = StringTable.GetString2489();
            row += 2;
            sheet.Cell(row, 1).Value = StringTable.GetString2490();
            row += 2;
            sheet.Cell(row, 1).Value = StringTable.GetString2491();
            sheet.Column(1).Width = 100;
            sheet.Column(2).Width = 14;
        }
        /// <summary>
        /// Writes a label in column A and the value in column B, converted through
        /// XLCellValue.FromObject. It returns the next row so calls can be chained.
        /// </summary>
        private static int WriteRow(IXLWorksheet sheet, int row, string label, object value)
        {
            sheet.Cell(row, 1).Value = label;
            sheet.Cell(row, 2).Value = XLCellValue.FromObject(value);
            return row + 1;
        }
    }
    public static class SummaryExporter
    {
        /// <summary>
        /// These eleven headers must follow the order of the cell writes in WriteDataSheet, from
        /// ElementIdValue through Extra.
        /// </summary>
        private static readonly string[] Headers = new[]
        {
            StringTable.GetString2500(),
            StringTable.GetString2501(),
            StringTable.CachedString1023(),
            StringTable.GetString2502(),
            StringTable.CachedString800(),
            StringTable.CachedString1022(),
            StringTable.GetStringAt1542(),
            StringTable.GetStringAt1663(),
            StringTable.CachedString1094(),
            StringTable.CachedString1095(),
            StringTable.CachedString1096()
        };
        public static string ExportSummary(IList<LinkedElementCopier.PlacementRow> rows, string folder, string suffix, out string error)
        {
            error = null;
            // Same contract as SaveReport: on empty or null input it returns an error text and no
            // file.
            if (rows == null || rows.Count == 0) { error = StringTable.GetString2493(); return null; }
            try
            {
                if (!Directory.Exists(folder)) { Directory.CreateDirectory(folder); }
                string path = Path.Combine(folder, StringTable.GetString2494() + suffix + StringTable.CachedString999());
                using (var workbook = new XLWorkbook())
                {
                    WriteDataSheet(workbook, rows);
                    WriteSummarySheet(workbook, rows);
                    workbook.SaveAs(path);
                }

                return path;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }
        private static void WriteDataSheet(XLWorkbook workbook, IList<LinkedElementCopier.PlacementRow> rows)
        {
            IXLWorksheet sheet = workbook.Worksheets.Add(StringTable.GetString2495());
            for (int column = 0; column < Headers.Length; column++) { sheet.Cell(1, column + 1).Value = Headers[column]; }
            int rowIndex = 2;
            // Rows are listed with the largest DistanceMeters first.
            foreach (LinkedElementCopier.PlacementRow row in rows.OrderByDescending(item => item.DistanceMeters))
            {
                int column = 1;
                sheet.Cell(rowIndex, column++).Value = row.ElementIdValue;
                sheet.Cell(rowIndex, column++).Value = row.Origin;
                sheet.Cell(rowIndex, column++).Value = row.MatchStatus;
                sheet.Cell(rowIndex, column++).Value = row.DistanceMeters;
                sheet.Cell(rowIndex, column++).Value = row.Category;
                sheet.Cell(rowIndex, column++).Value = row.FamilyType;
                sheet.Cell(rowIndex, column++).Value = row.Workset;
                sheet.Cell(rowIndex, column++).Value = row.SystemName;
                sheet.Cell(rowIndex, column++).Value = row.X;
                sheet.Cell(rowIndex, column++).Value = row.Note;
                sheet.Cell(rowIndex, column++).Value = row.Extra;
                rowIndex++;
            }

            FormatSheet(sheet, rowIndex - 1, Headers.Length);
        }
        private static void WriteSummarySheet(XLWorkbook workbook, IList<LinkedElementCopier.PlacementRow> rows)
        {
            IXLWorksheet sheet = workbook.Worksheets.Add(StringTable.GetString2496());
            sheet.Cell(1, 1).Value = StringTable.GetStringAt1542();
            sheet.Cell(1, 2).Value = StringTable.GetString2497();
            sheet.Cell(1, 3).Value = StringTable.GetString2498();
            sheet.Cell(1, 4).Value = StringTable.GetString2499();
            int rowIndex = 2;
            // Rows are grouped by Workset. MatchStatus is compared by exact string equality with
            // one cached value: column 2 counts the matches and column 3 everything else. Groups
            // with the most non-matching rows come first.
            foreach (var group in rows.GroupBy(item => item.Workset).OrderByDescending(items => items.Count(item => item.MatchStatus != StringTable.GetCachedString2117())))
            {
                sheet.Cell(rowIndex, 1).Value = group.Key;
                sheet.Cell(rowIndex, 2).Value = group.Count(item => item.MatchStatus == StringTable.GetCachedString2117());
                sheet.Cell(rowIndex, 3).Value = group.Count(item => item.MatchStatus != StringTable.GetCachedString2117());
                // The largest distance in the group is rounded to two decimals; for example,
                // 3.14159 is written as 3.14.
                sheet.Cell(rowIndex, 4).Value = Math.Round(group.Max(item => item.DistanceMeters), 2);
                rowIndex++;
            }

            FormatSheet(sheet, rowIndex - 1, 4);
        }
        /// <summary>
        /// Shared by both sheets: a bold, frozen header row, an autofilter over rows 1 to lastRow,
        /// and widths fitted to the header row only.
        /// </summary>
        private static void FormatSheet(IXLWorksheet sheet, int lastRow, int columnCount)
        {
            sheet.Row(1).Style.Font.Bold = true;
            sheet.SheetView.FreezeRows(1);
            // lastRow is at least 1 in both callers because their row counters start at 2. A
            // failed filter is ignored, leaving the sheet without a filter.
            if (lastRow >= 1) { try { sheet.Range(1, 1, lastRow, columnCount).SetAutoFilter(); } catch { } }
            try { for (int column = 1; column <= columnCount; column++) { sheet.Column(column).AdjustToContents(1, 1); } } catch { }
        }
    }
}
