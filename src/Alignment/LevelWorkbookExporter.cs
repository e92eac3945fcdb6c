/*
 * Converts between a level-naming Excel workbook (via ClosedXML) and in-memory code lists. Export
 * builds five sheets in a fixed tab order: a guide, two code tables, a names table and a text-only
 * sheet. Import looks up sheets by case-insensitive name, finds each header row by matching header
 * text near the top, and reads the data rows beneath it. The two code-table sheets and the names
 * sheet use the same sheet names and header texts that import searches for, so an exported
 * workbook can be read back. Import reports missing headers and duplicate codes as text in the
 * bundle's Issues list and keeps going.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Resources;
using ClosedXML.Excel;
using PELBEZA.Models;

namespace Alignment
{
    /// <summary>
    /// Exports and imports the level naming workbook. Workbooks are built with ClosedXML.
    /// </summary>
    public class LevelWorkbookExporter
    {
        public const string NamingConventionTitle = "Levels Naming Convention";
        public const string AbbreviationsTitle = "Levels Abbreviations";
        public const string LevelTypesTitle = "Level Types";
        public const string LevelsSheetName = "Levels";
        public const string HowToUseTitle = "How to use";

        /// <summary>
        /// Parsed once when the type loads and shared by every export. HeaderTint fills guide rows
        /// 3 to 5, TitleColor colours titles, and GuideTint fills the guide's second row.
        /// </summary>
        private static readonly XLColor HeaderTint    = XLColor.FromHtml(StringTable.CachedString1867());
        private static readonly XLColor TitleColor    = XLColor.FromHtml(StringTable.CachedString1779());
        private static readonly XLColor GuideTint     = XLColor.FromHtml(StringTable.CachedString1866());
        /// <summary>
        /// Used both as the fill behind code-table header rows and as the text colour of proposed
        /// names on the names sheet.
        /// </summary>
        private static readonly XLColor AccentColor   = XLColor.FromHtml(StringTable.CachedString817());

        // -------------------------------------------------------------------
        // Import one workbook's code lists. Missing sheets are simply skipped.
        // -------------------------------------------------------------------
        public ImportBundle ReadLevelWorkbook(string filePath)
        {
            // Every list and the Issues collection collect into this one bundle, and each reader
            // below fills its own part of it.
            var result = new ImportBundle();
            // The using block closes the workbook file once all three readers are done, so nothing
            // may keep a reference to wb or its sheets after this block.
            using (var wb = new XLWorkbook(filePath))
            {
                // The first sheet read becomes LevelCodes, with each row tagged by the second
                // argument as its Kind. Each header array lists the accepted spellings for one
                // column, and the first matching column wins.
                result.LevelCodes = Read(
                    wb,
                    StringTable.CachedString1812(),
                    StringTable.CachedString1813(),
                    new[] { StringTable.CachedString1814(), StringTable.CachedString804(), StringTable.CachedString805(), StringTable.CachedString1815() },
                    new[] { StringTable.MeaningHeader(), StringTable.CachedString1816(), StringTable.GetStringAt1449(), StringTable.CachedString1813() },
                    result.Issues);
                // Same reader pointed at the grid-code sheet. Its sheet name and header texts
                // match what AddGridAbbreviationsSheet writes.
                result.ExtraLevelCodes = Read(
                    wb,
                    StringTable.CachedString1817(),
                    StringTable.CachedString918(),
                    new[] { StringTable.CachedString804(), StringTable.CachedString805(), StringTable.CachedString1818() },
                    new[] { StringTable.CachedString1819(), StringTable.CachedString1816(), StringTable.GetStringAt1449() },
                    result.Issues);
                // Fills Title and SheetsByName from the names sheet, if one is present.
                ReadReference(wb, result);
            }
            // IsEmpty is checked only after all three readers have run, so one extra issue is
            // added on top of any per-sheet warnings.
            if (result.IsEmpty)
                result.Issues.Add(StringTable.CachedString1820());
            return result;
        }

        /// <summary>
        /// Reads one kind's code rows (Code/Meaning) from the sheet named
        /// <paramref name="sheetName"/>. Headers are located by name, so column order never matters.
        /// </summary>
        private List<LevelCodeRow> Read(
            XLWorkbook wb, string sheetName, string kind, string[] codeHeaders, string[] meaningHeaders, List<string> warnings)
        {
            List<LevelCodeRow> rows = new List<LevelCodeRow>();
            // Matching is case-insensitive, so a sheet renamed only in letter case is still found.
            // A missing sheet gives an empty list with no warning.
            IXLWorksheet ws = wb.Worksheets.FirstOrDefault(sheet => string.Equals(sheet.Name, sheetName, StringComparison.OrdinalIgnoreCase));
            if (ws == null)
            {
                return rows;
            }

            // The header is searched for using only the code spellings. A sheet whose header row
            // names only the meaning column counts as having no header.
            IXLRow headerRow = FindHeaderRow(ws, codeHeaders);
            if (headerRow == null)
            {
                warnings.Add(StringTable.StringAt598() + sheetName + StringTable.CachedString1821());
                return rows;
            }

            // FindHeaderRow already confirmed this row holds a code header, so numberCol is a real
            // 1-based column at this point.
            int numberCol  = ColumnOf(headerRow, codeHeaders);    // -1 when the sheet lacks this column
            int meaningCol = ColumnOf(headerRow, meaningHeaders);
            if (numberCol == -1)
            {
                return rows;
            }

            // The code is what matters; a row with no code is skipped.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // RowsUsed skips fully empty rows, and anything on or above the header row, such as a
            // title row, is excluded.
            foreach (IXLRow row in ws.RowsUsed().Where(row => row.RowNumber() > headerRow.RowNumber()))
            {
                string number = row.Cell(numberCol).GetString().Trim();
                // A code that contains the marker text anywhere, not just one equal to it, is
                // treated as a placeholder and dropped.
                if (string.IsNullOrWhiteSpace(number) || number.Contains(StringTable.StringAt544()))
                {
                    // Blank or a placeholder - not a real code.
                    continue;
                }

                // ColumnOf returns -1 for a missing meaning column, so the > 0 test gives every
                // row an empty meaning instead of reading column -1.
                string meaning = meaningCol > 0 ? row.Cell(meaningCol).GetString().Trim() : StringTable.EmptyText();
                // The first occurrence of a code is kept. Later ones differing only in case are
                // not added and produce one warning each. For example, rows B1, b1, B1 keep the
                // first row and warn twice.
                if (!seen.Add(number))
                {
                    warnings.Add(StringTable.StringAt598() + sheetName + StringTable.CachedString1822() + number + StringTable.CachedString1823());
                }
                else
                {
                    rows.Add(new LevelCodeRow { Code = number, Meaning = meaning, Kind = kind });
                }
            }

            return rows;
        }

        /// <summary>
        /// Reads the names sheet: the title and, per row key, the sheet reference details.
        /// </summary>
        private void ReadReference(XLWorkbook wb, ImportBundle store)
        {
            // This is the same sheet name AddNamesSheet creates, which is how exported names
            // round-trip.
            IXLWorksheet ws = wb.Worksheets.FirstOrDefault(sheet => string.Equals(sheet.Name, StringTable.CachedString1844(), StringComparison.OrdinalIgnoreCase));
            if (ws == null)
            {
                return;
            }

            // The first spelling is the header AddNamesSheet writes in column A. The key column is
            // required, but the other columns below are optional.
            string[] keyHeaders = { StringTable.CachedString1824(), StringTable.CachedString907(), StringTable.StringAt439() };
            IXLRow headerRow = FindHeaderRow(ws, keyHeaders);
            if (headerRow == null)
            {
                return;
            }

            int keyCol   = ColumnOf(headerRow, keyHeaders);
            // Each lookup accepts several spellings. AddNamesSheet's headers land on these as name
            // = column D, path = column E, code = column F and title = column C.
            int nameCol  = ColumnOf(headerRow, StringTable.CachedString1825(), StringTable.CachedString1826());
            int pathCol  = ColumnOf(headerRow, StringTable.CachedString1819(), StringTable.CachedString918());
            int codeCol  = ColumnOf(headerRow, StringTable.CachedString1827(), StringTable.CachedString1828(), StringTable.CachedString1814(), StringTable.CachedString804());
            int titleCol = ColumnOf(headerRow, StringTable.CachedString1829(), StringTable.CachedString1830());
            if (keyCol == -1)
            {
                return;
            }

            foreach (IXLRow row in ws.RowsUsed().Where(row => row.RowNumber() > headerRow.RowNumber()))
            {
                string key = row.Cell(keyCol).GetString().Trim();
                // Rows without a key are ignored entirely, including for title detection.
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                // The first non-blank title wins.
                if (titleCol > 0 && string.IsNullOrWhiteSpace(store.Title))
                {
                    string title = row.Cell(titleCol).GetString().Trim();
                    if (!string.IsNullOrWhiteSpace(title))
                    {
                        store.Title = title;
                    }
                }

                // A missing optional column yields null here, while a present but blank cell
                // yields an empty string. Both count as blank in the test below.
                SheetInfo info = new SheetInfo
                {
                    Name = nameCol > 0 ? row.Cell(nameCol).GetString().Trim() : null,
                    Path = pathCol > 0 ? row.Cell(pathCol).GetString().Trim() : null,
                    Code = codeCol > 0 ? row.Cell(codeCol).GetString().Trim() : null
                };

                // Rows with a key but no details are not stored. A repeated key overwrites the
                // earlier entry through the indexer, so the last row wins.
                if (!string.IsNullOrWhiteSpace(info.Name) || !string.IsNullOrWhiteSpace(info.Path) || !string.IsNullOrWhiteSpace(info.Code))
                {
                    store.SheetsByName[key] = info;
                }
            }
        }

        /// <summary>
        /// Returns the first row (within the top dozen) holding at least one of the
        /// given column names.
        /// </summary>
        private IXLRow FindHeaderRow(IXLWorksheet ws, string[] headerNames)
        {
            // Take(12) counts used rows, not sheet rows. Blank rows above the table do not use up
            // the budget, but a title plus more than eleven preamble rows would hide the header.
            foreach (IXLRow row in ws.RowsUsed().Take(12))
            {
                // ColumnOf returns a 1-based column or -1, so > 0 means at least one name matched
                // somewhere in the row.
                if (ColumnOf(row, headerNames) > 0)
                {
                    return row;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the column whose header cell matches one of the given names
        /// (case-insensitive); returns -1 when the sheet has no such column.
        /// </summary>
        private int ColumnOf(IXLRow headerRow, params string[] possibleNames)
        {
            // A row with no used cells gives lastCol 0, the loop never runs, and the result is -1.
            IXLCell lastCell = headerRow.LastCellUsed();
            var lastCol = lastCell != null ? lastCell.Address.ColumnNumber : 0;

            // Columns are scanned left to right and the first match to any name is returned.
            // Column position decides, not the order of possibleNames.
            for (var col = 1; col <= lastCol; col++)
            {
                var cellValue = headerRow.Cell(col).GetString().Trim();
                if (cellValue.Length == 0)
                {
                    continue;
                }

                foreach (var name in possibleNames)
                {
                    // Matching is exact after trimming, apart from case, so a header with extra
                    // words or inner spacing does not match.
                    if (string.Equals(cellValue, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return col;
                    }
                }
            }

            return -1;
        }

        // -------------------------------------------------------------------
        // Export the naming conventions as a workbook.
        // -------------------------------------------------------------------
        public void SaveWorkbook(string filePath, string sample, string separator, List<LevelCodeRow> levelCodes, List<LevelCodeRow> gridCodes, List<LevelNameRow> onExportLevels)
        {
            // Null lists are replaced with empty ones so the sheet builders can enumerate and
            // index them without null checks.
            levelCodes = levelCodes ?? new List<LevelCodeRow>();
            gridCodes = gridCodes ?? new List<LevelCodeRow>();
            onExportLevels = onExportLevels ?? new List<LevelNameRow>();

            // Fall back to the defaults when none is supplied.
            sample = string.IsNullOrWhiteSpace(sample) ? StringTable.CachedString1803() : sample.Trim();
            separator = string.IsNullOrWhiteSpace(separator) ? StringTable.CachedString1831() : separator.Trim();

            // Worksheets are appended in call order, which fixes the tab order of the saved file:
            // guide, level codes, grid codes, names, text sheet.
            using (XLWorkbook wb = new XLWorkbook())
            {
                AddHowToUseSheet(wb, sample, separator, levelCodes, gridCodes);
                AddAbbreviationsSheet(wb, levelCodes);
                AddGridAbbreviationsSheet(wb, gridCodes);

                AddNamesSheet(wb, sample, onExportLevels);

                AddSettingsSheet(wb);
                // The workbook is written only after every sheet is built. An exception in any
                // builder leaves no file.
                wb.SaveAs(filePath);
            }
        }

        /// <summary>
        /// The guide sheet: a title, a heading row, four labelled columns,
        /// both code tables side by side and a sample name built from the first codes.
        /// </summary>
        private void AddHowToUseSheet(XLWorkbook wb, string sample, string separator, List<LevelCodeRow> levelCodes, List<LevelCodeRow> gridCodes)
        {
            IXLWorksheet ws = wb.Worksheets.Add(StringTable.CachedString1832());

            // Row 1 is merged across A:I, the full width of the guide table, so the title centres
            // over it.
            ws.Range(1, 1, 1, 9).Merge();
            ws.Cell(1, 1).Value = StringTable.CachedString1832();
            ws.Cell(1, 1).Style.Font.Bold         = true;
            ws.Cell(1, 1).Style.Font.FontSize     = 20;
            ws.Cell(1, 1).Style.Font.FontColor    = TitleColor;
            ws.Cell(1, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Row(1).Height = 30;

            ws.Range(2, 1, 2, 9).Merge();
            ws.Cell(2, 1).Value = StringTable.CachedString1833();
            ws.Cell(2, 1).Style.Font.Bold              = true;
            ws.Cell(2, 1).Style.Fill.BackgroundColor   = GuideTint;
            ws.Cell(2, 1).Style.Alignment.Horizontal   = XLAlignmentHorizontalValues.Center;

            // Columns B, D, F and H start the four labelled sections. Each is merged with the
            // column to its right over rows 3 to 5, and column A holds the row captions.
            int[] cols     = { 2, 4, 6, 8 };
            string[] labels = { StringTable.CachedString1834(), StringTable.CachedString1835(), StringTable.CachedString1836(), StringTable.CachedString1837() };
            string[] descs  = { StringTable.CachedString1829(), StringTable.CachedString1825(), StringTable.CachedString1819(), StringTable.CachedString1828() };

            ws.Cell(3, 1).Value = StringTable.CachedString1838();
            ws.Cell(4, 1).Value = StringTable.CachedString1839();
            ws.Cell(5, 1).Value = StringTable.CachedString1840();

            for (int i = 0; i < cols.Length; i++)
            {
                int col = cols[i];
                ws.Range(3, col, 3, col + 1).Merge();
                ws.Range(4, col, 4, col + 1).Merge();
                ws.Range(5, col, 5, col + 1).Merge();

                ws.Cell(3, col).Value = labels[i];
                ws.Cell(4, col).Value = descs[i];
                ws.Cell(5, col).Value = StringTable.CachedString1841();
            }

            // All three heading rows get the tint, and only row 3 also takes the title colour.
            var header = ws.Range(3, 1, 5, 9);
            header.Style.Font.Bold                  = true;
            header.Style.Alignment.Horizontal       = XLAlignmentHorizontalValues.Center;
            header.Style.Fill.BackgroundColor       = HeaderTint;
            ws.Range(3, 1, 3, 9).Style.Font.FontColor = TitleColor;

            // Row 6 under the first two sections holds the sample and separator. The grid and
            // level code lists start on the same row in F:G and H:I.
            ws.Cell(6, 2).Value = sample;
            ws.Cell(6, 3).Value = StringTable.CachedString1842();
            ws.Cell(6, 4).Value = separator;

            int row6Data = 6;
            // Each counter ends one past its last written row. With no codes, it stays at 6.
            foreach (LevelCodeRow gridLevel in gridCodes)
            {
                ws.Cell(row6Data, 6).Value = gridLevel.Code ?? StringTable.EmptyText();
                ws.Cell(row6Data, 7).Value = gridLevel.Meaning ?? StringTable.EmptyText();
                row6Data++;
            }

            int row8Data = 6;
            foreach (LevelCodeRow levelLevel in levelCodes)
            {
                ws.Cell(row8Data, 8).Value = levelLevel.Code ?? StringTable.EmptyText();
                ws.Cell(row8Data, 9).Value = levelLevel.Meaning ?? StringTable.EmptyText();
                row8Data++;
            }

            // The table ends at the longer list's last row but never above row 6. For example, 3
            // grid codes give 9 and 5 level codes give 11, so lastDataRow is 10. With no codes
            // both are 6, so Max(5, 6) is 6.
            int lastDataRow = System.Math.Max(System.Math.Max(row6Data, row8Data) - 1, 6);
            var dataRange = ws.Range(3, 1, lastDataRow, 9);
            dataRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            dataRange.Style.Border.InsideBorderColor = XLColor.FromHtml(StringTable.CachedString818());
            dataRange.Style.Border.OutsideBorderColor = XLColor.FromHtml(StringTable.CachedString819());

            ws.Range(6, 2, lastDataRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Range(6, 4, lastDataRow, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Range(6, 6, lastDataRow, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Range(6, 8, lastDataRow, 8).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // The sample line goes directly below the table, so its row moves with the length of
            // the longer code list.
            int row12Start = lastDataRow + 1;
            ws.Range(row12Start, 1, row12Start, 9).Merge();
            // The first grid code and first level code feed the example. Fallback texts stand in
            // when either list is empty, so this works with no codes.
            string sampleLabel = LevelNamer.JoinNameParts(
                sample, separator,
                gridCodes.Count > 0 ? gridCodes[0].Code : StringTable.CachedString1843(),
                levelCodes.Count > 0 ? levelCodes[0].Code : StringTable.StringAt610() );
            ws.Cell(row12Start, 1).Value = sampleLabel;
            ws.Cell(row12Start, 1).Style.Font.Bold = true;
            ws.Cell(row12Start, 1).Style.Font.FontSize = 14;
            ws.Cell(row12Start, 1).Style.Font.FontColor = TitleColor;
            ws.Cell(row12Start, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Widths are fitted to content first, then raised to a floor. Math.Max keeps an auto
            // width wider than the floor.
            ws.Columns(1, 9).AdjustToContents();
            ws.Column(3).Width = System.Math.Max(ws.Column(3).Width, 26);
            ws.Column(7).Width = System.Math.Max(ws.Column(7).Width, 22);
            ws.Column(9).Width = System.Math.Max(ws.Column(9).Width, 40);
        }

        /// <summary>
        /// A plain two-column code table (Code | Meaning) with a header row.
        /// </summary>
        private void AddGridAbbreviationsSheet(XLWorkbook wb, List<LevelCodeRow> gridCodes)
        {
            // Sheet name and headers match what ReadLevelWorkbook's second Read call searches for,
            // so these rows are read back as extra level codes.
            IXLWorksheet ws = wb.Worksheets.Add(StringTable.CachedString1817());

            ws.Cell(1, 1).Value = StringTable.CachedString804();
            ws.Cell(1, 2).Value = StringTable.CachedString1819();
            // The header sits in row 1 here, unlike the level-code sheet, which has a title above
            // its header.
            StyleHeaderRow(ws.Range(1, 1, 1, 2));

            int row = 2;

            foreach (LevelCodeRow gridLevel in gridCodes)
            {
                ws.Cell(row, 1).Value = gridLevel.Code ?? StringTable.EmptyText();
                ws.Cell(row, 2).Value = gridLevel.Meaning ?? StringTable.EmptyText();
                ws.Cell(row, 1).Style.Font.Bold     = true;
                ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                row++;
            }

            // row - 1 is the last written row. With no codes it is 1, so only the header row is
            // bordered.
            StyleDataBorders(ws, 1, 1, row - 1, 2);
            // Freezing row 1 keeps the header visible while scrolling.
            ws.SheetView.FreezeRows(1);
            ws.Columns(1, 2).AdjustToContents();
            ws.Column(2).Width = System.Math.Max(ws.Column(2).Width, 30);
        }

        /// <summary>
        /// Writes the level-code table under a merged title row. The sheet name and header texts
        /// match the first Read call in ReadLevelWorkbook, so the title in row 1 is skipped and row
        /// 2 is found as the header.
        /// </summary>
        private void AddAbbreviationsSheet(XLWorkbook wb, List<LevelCodeRow> levelCodes)
        {
            IXLWorksheet ws = wb.Worksheets.Add(StringTable.CachedString1812());

            ws.Cell(1, 1).Value = StringTable.CachedString1812();
            ws.Cell(1, 1).Style.Font.Bold      = true;
            ws.Cell(1, 1).Style.Font.FontSize  = 18;
            ws.Cell(1, 1).Style.Font.FontColor = TitleColor;
            ws.Cell(1, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Row(1).Height = 26;
            ws.Range(1, 1, 1, 2).Merge();

            ws.Cell(2, 1).Value = StringTable.CachedString1814();
            ws.Cell(2, 2).Value = StringTable.MeaningHeader();
            StyleHeaderRow(ws.Range(2, 1, 2, 2));

            int row = 3;
            foreach (LevelCodeRow level in levelCodes)
            {
                ws.Cell(row, 1).Value = level.Code ?? StringTable.EmptyText();
                ws.Cell(row, 2).Value = level.Meaning ?? StringTable.EmptyText();
                ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                row++;
            }

            // The border block starts at the header row 2 and, with an empty list, covers just
            // that row.
            StyleDataBorders(ws, 2, 1, row - 1, 2);
            ws.SheetView.FreezeRows(2);
            ws.Columns(1, 2).AdjustToContents();
            ws.Column(2).Width = System.Math.Max(ws.Column(2).Width, 46);
        }

        /// <summary>
        /// One row per level, sorted by elevation, under seven headers. Columns A and C to F carry
        /// the headers ReadReference looks for, so this sheet round-trips into SheetsByName and
        /// Title.
        /// </summary>
        private void AddNamesSheet(XLWorkbook wb, string sample, List<LevelNameRow> onExportLevels)
        {
            IXLWorksheet ws = wb.Worksheets.Add(StringTable.CachedString1844());

            ws.Cell(1, 1).Value = StringTable.CachedString1824();
            ws.Cell(1, 2).Value = StringTable.CachedString1845();
            ws.Cell(1, 3).Value = StringTable.CachedString1829();
            ws.Cell(1, 4).Value = StringTable.CachedString1825();
            ws.Cell(1, 5).Value = StringTable.CachedString1819();
            ws.Cell(1, 6).Value = StringTable.CachedString1827();
            ws.Cell(1, 7).Value = StringTable.CachedString908();
            StyleHeaderRow(ws.Range(1, 1, 1, 7));

            int row = 2;
            // OrderBy is stable, so levels at equal elevation keep their input order.
            foreach (LevelNameRow level in onExportLevels.OrderBy(l => l.ElevationMm))
            {
                // OriginalName is preferred, then Name, then empty text. A cell is never left
                // null.
                ws.Cell(row, 1).Value = level.OriginalName ?? level.Name ?? StringTable.EmptyText();
                ws.Cell(row, 2).Value = System.Math.Round(level.ElevationMm, 1);
                // The same sample is written on every row. On import, the first non-blank one
                // becomes the title.
                ws.Cell(row, 3).Value = sample;
                ws.Cell(row, 4).Value = level.Building ?? StringTable.EmptyText();
                ws.Cell(row, 5).Value = level.LevelType ?? StringTable.EmptyText();
                ws.Cell(row, 6).Value = level.FloorCode ?? StringTable.EmptyText();
                ws.Cell(row, 7).Value = level.ProposedName ?? StringTable.EmptyText();
                ws.Cell(row, 7).Style.Font.Bold = true;
                ws.Cell(row, 7).Style.Font.FontColor = AccentColor;
                row++;
            }

            // With no levels, the header row gets no border, unlike the two code sheets, but it is
            // still styled and frozen.
            if (row > 2)
            {
                StyleDataBorders(ws, 1, 1, row - 1, 7);
            }
            ws.SheetView.FreezeRows(1);
            ws.Columns(1, 7).AdjustToContents();
            ws.Column(1).Width = System.Math.Max(ws.Column(1).Width, 28);
            ws.Column(7).Width = System.Math.Max(ws.Column(7).Width, 30);
        }

        /// <summary>
        /// A text-only sheet: one bold heading in A1 and a fixed list of lines below it. None of it
        /// is read by import.
        /// </summary>
        private void AddSettingsSheet(XLWorkbook wb)
        {
            IXLWorksheet ws = wb.Worksheets.Add(StringTable.CachedString820());
            ws.Cell(1, 1).Value = StringTable.CachedString1846();
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 14;

            string[] lines =
            {
                StringTable.EmptyText(),
                StringTable.CachedString1847(),
                StringTable.EmptyText(),
                StringTable.CachedString1848(),
                StringTable.CachedString1849(),
                StringTable.CachedString1850(),
                StringTable.CachedString1851(),
                StringTable.CachedString1852(),
                StringTable.EmptyText(),
                StringTable.CachedString1853(),
                StringTable.CachedString1854(),
                StringTable.CachedString1855(),
                StringTable.CachedString1856(),
                StringTable.CachedString1857(),
                StringTable.EmptyText(),
                StringTable.CachedString1858(),
                StringTable.CachedString1859(),
                StringTable.CachedString1860(),
                StringTable.CachedString1861(),
                StringTable.EmptyText(),
                StringTable.GetStringAt1396(),
                StringTable.CachedString1862(),
                StringTable.CachedString1863(),
                StringTable.CachedString1864(),
                StringTable.CachedString1865()
            };

            // Lines start under the heading in row 2. The empty entries become blank spacer rows.
            var r = 2;
            foreach (string line in lines)
            {
                ws.Cell(r, 1).Value = line;
                r++;
            }

            // A fixed width is used, with no auto-fit, so every line sits in one wide column.
            ws.Column(1).Width = 104;
        }

        /// <summary>
        /// Paints a header with a solid fill and white text. Shared by every code-table sheet.
        /// </summary>
        private void StyleHeaderRow(IXLRange range)
        {
            // Applies to whatever range is passed. Callers pass only the header cells, so data
            // rows keep default styling.
            range.Style.Font.Bold                = true;
            range.Style.Font.FontColor           = XLColor.White;
            range.Style.Fill.BackgroundColor     = AccentColor;
            range.Style.Alignment.Horizontal     = XLAlignmentHorizontalValues.Center;
        }

        /// <summary>
        /// Draws a thin table grid around a block of cells.
        /// </summary>
        private void StyleDataBorders(IXLWorksheet ws, int firstRow, int firstCol, int lastRow, int lastCol)
        {
            // Guards against inverted ranges. The code-sheet callers pass row - 1 after their
            // loop, which is never less than the header row, so they always border at least the
            // header.
            if (lastRow < firstRow)
            {
                return;
            }

            IXLRange block = ws.Range(firstRow, firstCol, lastRow, lastCol);
            block.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            block.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            block.Style.Border.InsideBorderColor = XLColor.FromHtml(StringTable.CachedString818());
            block.Style.Border.OutsideBorderColor = XLColor.FromHtml(StringTable.CachedString819());
        }
    }
}
