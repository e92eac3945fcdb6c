/*
 * Reads a category-to-code table from an Excel workbook and writes grouped category rows back out
 * as a formatted workbook, using ClosedXML for both. ReadCodeMap finds a sheet, a header row and
 * two columns by their accepted header names through IsSheetNamed and FindColumn. It then collects
 * one code per category and reports conflicting codes in an error list. BuildExportRows collapses
 * FineTuneRow items into one WallTypeInfo per category through BuildRowFromGroup, and orders them
 * by the kind string from GetCategoryKind using GetSortOrder. SaveExport writes those rows plus a
 * help sheet, reusing the sheet name and header names that the reader searches for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using ClosedXML.Excel;
using PELBEZA.Models;

namespace CadWallImport
{
    public class CategoryWorkbook
    {
        public const string CategoryCodesTitle = "Category Codes";

        /// <summary>
        /// Returns a case-insensitive map from category to code, and errors is never left null. A
        /// missing sheet, header row or column adds one error and returns the empty map. Exceptions
        /// from opening the file are not caught here.
        /// </summary>
        public Dictionary<string, string> ReadCodeMap(string path, out List<string> errors)
        {
            errors = new List<string>();
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (XLWorkbook workbook = new XLWorkbook(path))
            {
                // Prefers the sheet whose name matches the export sheet name, ignoring case, and
                // otherwise falls back to the workbook's first sheet.
                IXLWorksheet sheet = workbook.Worksheets.FirstOrDefault(IsSheetNamed)
                    ?? workbook.Worksheets.FirstOrDefault();
                if (sheet == null)
                {
                    errors.Add(StringTable.CachedString798());
                    return map;
                }
                IXLRow header = sheet.FirstRowUsed();
                if (header == null)
                {
                    errors.Add(StringTable.CachedString799());
                    return map;
                }
                // Each lookup accepts several header spellings, and the leftmost matching column
                // wins regardless of the order of the names.
                int categoryColumn = FindColumn(header,
                    StringTable.CachedString800(),
                    StringTable.CachedString801(),
                    StringTable.CachedString802(),
                    StringTable.CachedString803());
                int codeColumn = FindColumn(header,
                    StringTable.CachedString804(),
                    StringTable.CachedString805(),
                    StringTable.CachedString806());
                if (categoryColumn == -1 || codeColumn == -1)
                {
                    errors.Add(StringTable.CachedString807());
                    return map;
                }
                // Skip(1) passes over the first used row as the header. Rows where either value is
                // blank after trimming are ignored.
                foreach (IXLRow row in sheet.RowsUsed(XLCellsUsedOptions.AllContents).Skip(1))
                {
                    string category = row.Cell(categoryColumn).GetString().Trim();
                    string code = row.Cell(codeColumn).GetString().Trim();
                    if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(code))
                    {
                        continue;
                    }
                    string existing;
                    // The first code seen for a category is kept. Example: rows "Walls"→"A1" then
                    // "walls"→"b2" keep A1 and add one error naming both codes. A later
                    // "WALLS"→"a1" matches ignoring case and adds nothing.
                    if (map.TryGetValue(category, out existing))
                    {
                        if (!string.Equals(existing, code, StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(StringTable.StringAt598() + category
                                + StringTable.CachedString808()
                                + StringTable.CachedString809() + existing
                                + StringTable.CachedString810() + code
                                + StringTable.CachedString811() + existing
                                + StringTable.CachedString812());
                        }
                    }
                    else
                    {
                        map[category] = code;
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// A null input gives an empty list. Rows are grouped by CategoryName ignoring case, so
        /// "Door" and "door" become one export row whose Style is the spelling seen first. Results
        /// sort by GetSortOrder of the kind, then by Style ignoring case.
        /// </summary>
        public List<WallTypeInfo> BuildExportRows(IEnumerable<FineTuneRow> rows)
        {
            return (rows ?? Enumerable.Empty<FineTuneRow>())
                .GroupBy(row => row.CategoryName, StringComparer.OrdinalIgnoreCase)
                .Select(BuildRowFromGroup)
                .OrderBy(info => GetSortOrder(info.Family))
                .ThenBy(info => info.Style, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Pattern takes precedence over annotation when a row has both flags set.
        /// </summary>
        private static string GetCategoryKind(FineTuneRow row)
        {
            if (row.IsPattern)
            {
                return StringTable.StringAt595();
            }
            if (row.IsAnnotation)
            {
                return StringTable.CachedString813();
            }
            return StringTable.Bq();
        }

        /// <summary>
        /// Maps the kind strings returned by GetCategoryKind to a sort rank, comparing ignoring
        /// case: the pattern string gives 0, the annotation string gives 1 and anything else gives
        /// 2.
        /// </summary>
        private static int GetSortOrder(string kind)
        {
            if (string.Equals(kind, StringTable.StringAt595(), StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            if (string.Equals(kind, StringTable.CachedString813(), StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }
            return 2;
        }

        /// <summary>
        /// The data sheet gets the name that IsSheetNamed looks for, so ReadCodeMap can read a
        /// saved export back. The headers in columns 2 and 3 are the first names it accepts for
        /// category and code.
        /// </summary>
        public void SaveExport(string path, List<WallTypeInfo> rows)
        {
            using (XLWorkbook workbook = new XLWorkbook())
            {
                IXLWorksheet sheet = workbook.Worksheets.Add(StringTable.CachedString814());
                sheet.Cell(1, 1).Value = StringTable.CachedString815();
                sheet.Cell(1, 2).Value = StringTable.CachedString800();
                sheet.Cell(1, 3).Value = StringTable.CachedString804();
                sheet.Cell(1, 4).Value = StringTable.CachedString816();
                IXLRange header = sheet.Range(1, 1, 1, 4);
                header.Style.Font.Bold = true;
                header.Style.Font.FontColor = XLColor.White;
                header.Style.Fill.BackgroundColor = XLColor.FromHtml(StringTable.CachedString817());
                header.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // Data starts at row 2, below the header, and rowIndex ends one past the last
                // written row.
                int rowIndex = 2;
                foreach (WallTypeInfo info in rows)
                {
                    sheet.Cell(rowIndex, 1).Value = info.Family;
                    sheet.Cell(rowIndex, 2).Value = info.Style;
                    sheet.Cell(rowIndex, 3).Value = info.Description;
                    sheet.Cell(rowIndex, 4).Value = info.Rank;
                    sheet.Cell(rowIndex, 3).Style.Font.Bold = true;
                    sheet.Cell(rowIndex, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    rowIndex++;
                }
                // Borders cover the header and data only when at least one row was written. With
                // no rows, only the styled header remains.
                if (rowIndex > 2)
                {
                    IXLRange table = sheet.Range(1, 1, rowIndex - 1, 4);
                    table.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    table.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    table.Style.Border.InsideBorderColor = XLColor.FromHtml(StringTable.CachedString818());
                    table.Style.Border.OutsideBorderColor = XLColor.FromHtml(StringTable.CachedString819());
                }
                sheet.SheetView.FreezeRows(1);
                sheet.Columns(1, 4).AdjustToContents();
                // Column 2 is widened to at least 34 even when AdjustToContents gives it less.
                sheet.Column(2).Width = Math.Max(sheet.Column(2).Width, 34d);

                // A second sheet holds fixed help text in column 1, with rows 2, 4 and 9 left
                // blank as spacing.
                IXLWorksheet help = workbook.Worksheets.Add(StringTable.CachedString820());
                help.Cell(1, 1).Value = StringTable.CachedString821();
                help.Cell(1, 1).Style.Font.Bold = true;
                help.Cell(1, 1).Style.Font.FontSize = 14d;
                help.Cell(3, 1).Value = StringTable.CachedString822();
                help.Cell(5, 1).Value = StringTable.CachedString823();
                help.Cell(6, 1).Value = StringTable.CachedString824();
                help.Cell(7, 1).Value = StringTable.CachedString825();
                help.Cell(8, 1).Value = StringTable.CachedString826();
                help.Cell(10, 1).Value = StringTable.CachedString827();
                help.Column(1).Width = 110d;

                workbook.SaveAs(path);
            }
        }

        /// <summary>
        /// Scans the header row from column 1 to its last used cell, comparing trimmed text against
        /// every accepted name, ignoring case. Returns the first matching column number, or -1 when
        /// nothing matches or the row has no used cell.
        /// </summary>
        private int FindColumn(IXLRow row, params string[] possibleNames)
        {
            IXLCell lastCell = row.LastCellUsed();
            int lastColumn = lastCell != null ? lastCell.Address.ColumnNumber : 0;
            for (int column = 1; column <= lastColumn; column++)
            {
                string text = row.Cell(column).GetString().Trim();
                foreach (string name in possibleNames)
                {
                    if (string.Equals(text, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return column;
                    }
                }
            }
            return -1;
        }

        private static bool IsSheetNamed(IXLWorksheet sheet)
        {
            return string.Equals(sheet.Name, StringTable.CachedString814(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Family comes from the first row only, so a group that mixes kinds takes that row's kind.
        /// Description is the first non-blank StandardCode, else the first non-blank DefaultCode,
        /// else a fixed fallback from StringTable, and Rank is the row count. Example: three rows
        /// with blank StandardCode and DefaultCode "X" on the second give Description "X" and Rank
        /// 3.
        /// </summary>
        private static WallTypeInfo BuildRowFromGroup(IGrouping<string, FineTuneRow> group)
        {
            WallTypeInfo info = new WallTypeInfo();
            info.Family = GetCategoryKind(group.First());
            info.Style = group.Key;
            string code = group.Select(row => row.StandardCode).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            if (code == null)
            {
                code = group.Select(row => row.DefaultCode).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                    ?? StringTable.cv();
            }
            info.Description = code;
            info.Rank = group.Count();
            return info;
        }
    }
}
