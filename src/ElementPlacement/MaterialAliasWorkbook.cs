using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using ClosedXML.Excel;

namespace ElementPlacement
{
    /// <summary>
    /// Material alias workbook maintenance (pure service): reads and writes the alias sheet that
    /// maps a material name to a code. Only two columns: material / code.
    /// </summary>
    public static class MaterialAliasWorkbook
    {
        public const string AliasSheetName = "L_Material Aliases";
        private const string HeaderCode1 = "Material";
        private const string HeaderCode2 = "Code";

        /// <summary>
        /// Read all rows from the alias sheet as a material -> code dictionary. A missing file /
        /// engine failure / missing sheet all return an empty dictionary (never throws).
        /// </summary>
        public static Dictionary<string, string> ReadAliases(string path)
        {
            // Keys are case-insensitive, so "Steel" and "STEEL" rows fold into one entry, and the
            // first of them wins.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) { return result; }

            try
            {
                using (var wb = new XLWorkbook(path))
                {
                    if (!wb.TryGetWorksheet(StringTable.GetCachedString2220(), out var ws)) { return result; }
                    var used = ws.RangeUsed();
                    // An empty sheet has no used range.
                    if (used == null) { return result; }
                    // Blank rows inside the used range are skipped by the length check below.
                    int lastRow = used.RangeAddress.LastAddress.RowNumber;
                    for (int row = 2; row <= lastRow; row++) // skip header row 1
                    {
                        string material = (ws.Cell(row, 1).GetString() ?? StringTable.GetSharedString()).Trim();
                        string code = (ws.Cell(row, 2).GetString() ?? StringTable.GetSharedString()).Trim();
                        if (material.Length == 0 || code.Length == 0) { continue; }
                        if (!result.ContainsKey(material)) { result[material] = code; } // first row wins
                    }
                }
            }
            catch
            {
                // Unreadable workbook -> empty dictionary.
            }

            return result;
        }

        /// <summary>
        /// Overwrite the alias sheet in an existing workbook (drop the old sheet, write a styled
        /// header and the rows sorted by material ascending, freeze the header row). Returns false
        /// with an error message when the path is empty, the file does not exist or saving fails.
        /// </summary>
        public static bool WriteAliases(string path, Dictionary<string, string> snapshot, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(path)) { error = StringTable.GetCachedString2221(); return false; }
            // The workbook must already exist, because this method never creates one.
            if (!System.IO.File.Exists(path)) { error = StringTable.GetCachedString2222() + path; return false; }

            try
            {
                using (var wb = new XLWorkbook(path))
                {
                    if (wb.TryGetWorksheet(StringTable.GetCachedString2220(), out var oldSheet))
                    {
                        // The old sheet is dropped and rebuilt so stale rows cannot survive. Other
                        // sheets in the workbook are kept.
                        oldSheet.Delete();
                    }

                    var ws = wb.Worksheets.Add(StringTable.GetCachedString2220());
                    ws.Cell(1, 1).Value = StringTable.GetCachedString2223();
                    ws.Cell(1, 2).Value = StringTable.CachedString804();
                    var header = ws.Range(1, 1, 1, 2);
                    header.Style.Font.Bold = true;
                    header.Style.Fill.BackgroundColor = XLColor.FromHtml(StringTable.CachedString912());
                    header.Style.Font.FontColor = XLColor.White;

                    int row = 2;
                    // The row only advances on a written pair, so skipped blank keys or values
                    // leave no gaps.
                    foreach (var pair in snapshot.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        if (string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value)) { continue; }
                        ws.Cell(row, 1).Value = pair.Key;
                        ws.Cell(row, 2).Value = pair.Value;
                        row++;
                    }

                    ws.Column(1).Width = 46;
                    ws.Column(2).Width = 10;
                    ws.SheetView.FreezeRows(1);
                    wb.Save();
                }
                return true;
            }
            catch (System.IO.IOException)
            {
                // I/O failures get a fixed message, while any other exception reports its own
                // text.
                error = StringTable.GetCachedString2224();
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
