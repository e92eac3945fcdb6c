/*
 * Writes result rows to an Excel workbook through ClosedXML, one worksheet per non-empty row list,
 * and reads element rows back from the sheets of any workbook. WriteSheets drops empty lists,
 * cleans and de-duplicates sheet names, writes a fixed five-column header, and colours each status
 * cell from the row's compliance and match state. ReadSheets finds columns by header text rather
 * than position, using the same StringTable header lookups as WriteSheets, so a written file can
 * be read back even if its columns are reordered. Rows without a parsable, non-negative ID are
 * skipped on read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using ClosedXML.Excel;

namespace CadWallImport
{
    public class SheetWorkbook
    {
        public const string ElementIdHeader = "Element ID";

        public void WriteSheets(string filePath,
            IEnumerable<(string sheetName, List<ExportRow> rows)>? sheets)
        {
            // A null sequence, or a sheet whose row list is null or empty, is dropped here rather
            // than producing an empty worksheet.
            List<(string sheetName, List<ExportRow> rows)> nonEmptySheets =
                (sheets?.Where(s => s.rows != null && s.rows.Count > 0))
                ?.ToList() ?? new List<(string sheetName, List<ExportRow> rows)>();

            // Throws before any workbook is created, so no file is written when nothing remains to
            // export.
            if (nonEmptySheets.Count == 0)
            {
                throw new InvalidOperationException(StringTable.CachedString905());
            }

            using XLWorkbook workbook = new XLWorkbook();
            // Case-insensitive, so names differing only in letter case count as clashes.
            HashSet<string> usedNames = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);

            foreach ((string sheetName, List<ExportRow> rows) in nonEmptySheets)
            {
                // Cleaning comes before the uniqueness check, so "A/B" and "A:B" both become "A_B"
                // and the second one gets a numeric suffix.
                string uniqueName = MakeUniqueSheetName(SanitizeSheetName(sheetName), usedNames);
                // Registering the name makes every later sheet in this loop compare against it.
                usedNames.Add(uniqueName);
                IXLWorksheet worksheet = workbook.Worksheets.Add(uniqueName);

                worksheet.Cell(1, 1).Value = StringTable.CachedString906();
                worksheet.Cell(1, 2).Value = StringTable.CachedString800();
                worksheet.Cell(1, 3).Value = StringTable.CachedString907();
                worksheet.Cell(1, 4).Value = StringTable.CachedString908();
                worksheet.Cell(1, 5).Value = StringTable.CachedString909();

                IXLRange headerRange = worksheet.Range(1, 1, 1, 5);
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Fill.BackgroundColor = HeaderFill;
                headerRange.Style.Font.FontColor = XLColor.White;
                worksheet.Column(1).Style.Fill.BackgroundColor =
                    XLColor.FromHtml(StringTable.CachedString910());

                int rowIndex = 2;
                foreach (ExportRow row in rows)
                {
                    // A missing ElementId is written as -1, which ReadSheets later skips because
                    // it rejects negative IDs.
                    worksheet.Cell(rowIndex, 1).Value = row.ElementId?.IntegerValue ?? -1;
                    worksheet.Cell(rowIndex, 2).Value = row.TypeName ?? StringTable.cv();
                    worksheet.Cell(rowIndex, 3).Value = row.ExpectedValue ?? StringTable.cv();
                    // The actual value is shown only for compliant rows; non-compliant rows get
                    // the fallback text even if ActualValue is set.
                    worksheet.Cell(rowIndex, 4).Value = row.IsCompliant
                        ? (row.ActualValue ?? StringTable.cv())
                        : StringTable.cv();

                    IXLCell statusCell = worksheet.Cell(rowIndex, 5);
                    statusCell.Value = row.StatusText;
                    statusCell.Style.Font.Bold = true;
                    // The colour follows the same order as StatusText: not compliant gives
                    // UnsetColor, otherwise IsMatch chooses MatchColor or MismatchColor.
                    statusCell.Style.Font.FontColor = !row.IsCompliant
                        ? UnsetColor
                        : row.IsMatch
                            ? MatchColor
                            : MismatchColor;
                    rowIndex++;
                }

                // Runs after all rows are written, so the column widths account for the data as
                // well as the header.
                worksheet.Columns().AdjustToContents();
                // rowIndex ends at rows.Count + 2, so this is true once any data row was written.
                if (rowIndex > 2)
                {
                    worksheet.SheetView.FreezeColumns(1);
                }
                worksheet.SheetView.FreezeRows(1);
            }

            // First() cannot fail here because the check above guarantees at least one sheet.
            workbook.Worksheets.First().SetTabActive();
            workbook.SaveAs(filePath);
        }

        public List<ImportRow> ReadSheets(string filePath)
        {
            List<ImportRow> result = new List<ImportRow>();

            using (XLWorkbook workbook = new XLWorkbook(filePath))
            {
                foreach (IXLWorksheet worksheet in workbook.Worksheets)
                {
                    // The first used row is taken as the header, even if it is not row 1.
                    IXLRow headerRow = worksheet.FirstRowUsed();
                    if (headerRow == null)
                    {
                        continue;
                    }

                    Dictionary<string, int> columns = new Dictionary<string, int>(
                        StringComparer.OrdinalIgnoreCase);
                    IXLCell lastCell = headerRow.LastCellUsed();
                    // A header row with no used cell gives 0, so the loop is skipped and the sheet
                    // is later dropped for lacking an ID column.
                    int lastColumn = lastCell?.Address.ColumnNumber ?? 0;
                    for (int column = 1; column <= lastColumn; column++)
                    {
                        string header = headerRow.Cell(column).GetString().Trim();
                        // When a header text repeats, the first column with that text wins.
                        if (!string.IsNullOrEmpty(header) &&
                            !columns.ContainsKey(header))
                        {
                            columns[header] = column;
                        }
                    }

                    // A sheet without the ID header is skipped entirely.
                    if (!columns.TryGetValue(StringTable.CachedString906(), out int idColumn))
                    {
                        continue;
                    }
                    // A missing optional column leaves its index at 0, which the checks below turn
                    // into the fallback text.
                    columns.TryGetValue(StringTable.CachedString800(), out int descriptionColumn);
                    columns.TryGetValue(StringTable.CachedString907(), out int categoryColumn);
                    columns.TryGetValue(StringTable.CachedString908(), out int levelColumn);
                    columns.TryGetValue(StringTable.CachedString909(), out int commentColumn);

                    // Skip(1) passes over the header row, and RowsUsed leaves out blank rows.
                    foreach (IXLRow dataRow in worksheet.RowsUsed().Skip(1))
                    {
                        string idText = dataRow.Cell(idColumn).GetString().Trim();
                        // NumberStyles.Any under the invariant culture accepts group separators,
                        // so "1,234" parses as 1234; negative values, including the -1 written for
                        // missing IDs, are rejected.
                        if (!int.TryParse(idText, NumberStyles.Any,
                                CultureInfo.InvariantCulture,
                                out int id) ||
                            id < 0)
                        {
                            continue;
                        }

                        result.Add(new ImportRow
                        {
                            ElementId = new ElementId(id),
                            SheetName = worksheet.Name,
                            Description = descriptionColumn > 0 ? dataRow.Cell(descriptionColumn).GetString() : StringTable.cv(),
                            Category = categoryColumn > 0 ? dataRow.Cell(categoryColumn).GetString() : StringTable.cv(),
                            Level = levelColumn > 0 ? dataRow.Cell(levelColumn).GetString() : StringTable.cv(),
                            Comment = commentColumn > 0 ? dataRow.Cell(commentColumn).GetString() : StringTable.cv()
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Whitespace-only or null names get a default name; the seven characters Excel forbids in
        /// sheet names become underscores, and the result is cut to Excel's 31-character limit.
        /// </summary>
        private static string SanitizeSheetName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return StringTable.CachedString911();
            }

            foreach (char invalid in new[] { '\\', '/', '*', '?', ':', '[', ']' })
            {
                name = name.Replace(invalid, '_');
            }

            const int MaxSheetNameLength = 31;
            return name.Length > MaxSheetNameLength ? name.Substring(0, MaxSheetNameLength) : name;
        }

        /// <summary>
        /// An unused name is returned as is; otherwise the name is cut to 28 characters and
        /// suffixes 2 through 999 are tried, so a second "Walls" becomes "Walls" plus the separator
        /// and "2", leaving room within 31 characters. After 999 tries, four characters of a new
        /// GUID are appended to the uncut name.
        /// </summary>
        private static string MakeUniqueSheetName(string name, HashSet<string> usedNames)
        {
            if (!usedNames.Contains(name))
            {
                return name;
            }
            for (int suffix = 2; suffix < 1000; suffix++)
            {
                string candidate = $"{name.Substring(0, Math.Min(name.Length, 28))}{StringTable.StringAt698()}{suffix}";
                if (!usedNames.Contains(candidate))
                {
                    return candidate;
                }
            }
            return name + Guid.NewGuid().ToString(StringTable.StringAt699()).Substring(0, 4);
        }

        /// <summary>
        /// The colours are parsed once, when the class is first used, and shared by every sheet
        /// written.
        /// </summary>
        private static readonly XLColor HeaderFill =
            XLColor.FromHtml(StringTable.CachedString912());

        private static readonly XLColor MatchColor =
            XLColor.FromHtml(StringTable.CachedString913());

        private static readonly XLColor MismatchColor =
            XLColor.FromHtml(StringTable.CachedString914());

        private static readonly XLColor UnsetColor =
            XLColor.FromHtml(StringTable.CachedString915());

        /// <summary>
        /// One row to export; WriteSheets reads its values and its two derived properties.
        /// </summary>
        public class ExportRow
        {
            public ElementId? ElementId { get; set; }
            public string? TypeName { get; set; }
            public string? ExpectedValue { get; set; }
            public string? ActualValue { get; set; }
            public bool IsCompliant { get; set; }
            public bool? MatchOverride { get; set; }

            /// <summary>
            /// MatchOverride, when set, replaces the computed result; otherwise a match needs
            /// compliance and an ordinal-equal expected and actual value, so two null values count
            /// as a match.
            /// </summary>
            public bool IsMatch => MatchOverride ??
                (IsCompliant &&
                 string.Equals(ExpectedValue, ActualValue, StringComparison.Ordinal));

            /// <summary>
            /// Not compliant takes priority, then mismatch, then match, the same order as the
            /// status colour.
            /// </summary>
            public string StatusText => !IsCompliant
                ? StringTable.GetCachedString4426()
                : !IsMatch
                    ? StringTable.GetCachedString4424()
                    : StringTable.GetCachedString4425();
        }

        /// <summary>
        /// One data row read back, tagged with the name of the worksheet it came from; columns
        /// missing from that sheet hold the fallback text.
        /// </summary>
        public class ImportRow
        {
            public ElementId? ElementId { get; set; }
            public string? SheetName { get; set; }
            public string? Description { get; set; }
            public string? Category { get; set; }
            public string? Level { get; set; }
            public string? Comment { get; set; }
        }
    }
}
