/*
 * Loads a setup workbook through ClosedXML into in-memory lookup tables and answers queries
 * against them. Load rebuilds both value dictionaries and both section lists, collects non-fatal
 * issues in problems, and sets HasData only when there are primary sections and at least one
 * non-empty value table. LookupSection picks the primary or secondary sheet by AlignMode, finds
 * the header column and returns the integer from the first row whose range contains the value.
 * GetLimit reads a value dictionary by key. ParseTrend does not use the loaded data and classifies
 * free text as primary, secondary or undecided.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Resources;
using ClosedXML.Excel;
using PELBEZA.Models;

namespace Alignment
{
    /// <summary>
    /// Reads lookup tables from a setup workbook:
    ///   two value sheets, each mapping an integer key (column A) to a number (column B);
    ///   a primary and an optional secondary section sheet, whose rows hold a range
    ///   in column A ("10" or "10-20") and one integer per header column.
    /// Row 1 is the header row; data starts at row 2.
    /// </summary>
    public class SectionTable
    {
        /// <summary>Reads the setup workbook and populates all lookup tables.</summary>
        public void Load(string path, out List<string> problems)
        {
            problems = new List<string>();
            // Cleared first so a load that throws partway leaves HasData false. The workbook
            // constructor is not wrapped, so its exception propagates out of Load.
            HasData = false;
            using (XLWorkbook workbook = new XLWorkbook(path))
            {
                PrimaryValues = ReadValueSheet(workbook, StringTable.GetStringAt1494(), problems);
                SecondaryValues = ReadValueSheet(workbook, StringTable.GetStringAt1495(), problems);
                ReadSectionSheets(workbook, problems);
            }
            // Secondary sections are not required. With no primary sections, every lookup,
            // secondary ones included, returns null.
            HasData = PrimarySections.Count > 0 && (PrimaryValues.Count > 0 || SecondaryValues.Count > 0);
        }

        private static Dictionary<int, double> ReadValueSheet(XLWorkbook workbook, string sheetName, List<string> problems)
        {
            Dictionary<int, double> values = new Dictionary<int, double>();
            // A missing sheet is reported in problems and yields an empty table rather than
            // failing the load.
            if (!workbook.Worksheets.TryGetWorksheet(sheetName, out IXLWorksheet sheet))
            {
                problems.Add(StringTable.StringAt593() + sheetName + StringTable.GetStringAt1496() + sheetName + StringTable.GetStringAt1497());
                return values;
            }
            // Skip(1) drops the first used row as the header, wherever that row starts.
            foreach (IXLRow row in sheet.RowsUsed().Skip(1))
            {
                string keyText = row.Cell(1).GetString().Trim();
                IXLCell valueCell = row.Cell(2);
                string valueText = valueCell.GetString().Trim();
                // Rows whose key or value does not parse are dropped, and a repeated key keeps the
                // later row's value. Numeric cells are read as numbers; text is parsed with
                // invariant culture, which makes the point the decimal separator.
                bool isNumber = valueCell.DataType == XLDataType.Number;
                double value = 0;
                // NumberStyles.Any also accepts thousands separators and currency symbols in the
                // key and value text.
                if (int.TryParse(keyText, NumberStyles.Any, CultureInfo.InvariantCulture, out int key)
                    && (isNumber || double.TryParse(valueText, NumberStyles.Any, CultureInfo.InvariantCulture, out value)))
                    values[key] = isNumber ? valueCell.GetDouble() : value;
            }
            return values;
        }

        private void ReadSectionSheets(XLWorkbook workbook, List<string> problems)
        {
            PrimarySections = new List<SectionRange>();
            PrimaryHeaders = new List<string>();
            SecondarySections = new List<SectionRange>();
            SecondaryHeaders = new List<string>();
            IXLWorksheet primarySheet = null, secondarySheet = null;
            // Sheet names are trimmed and lower-cased before the substring tests. Each sheet
            // matching both substrings overwrites the secondary choice, so the last one wins; the
            // primary is the first match lacking the second substring.
            foreach (IXLWorksheet sheet in workbook.Worksheets)
            {
                string name = sheet.Name.Trim().ToLowerInvariant();
                if (!name.Contains(StringTable.GetStringAt1498()))
                    continue;
                if (name.Contains(StringTable.GetStringAt1499()))
                    secondarySheet = sheet;
                else if (primarySheet == null)
                    primarySheet = sheet;
            }
            // Without a primary sheet both section lists stay empty, even if a secondary sheet
            // exists.
            if (primarySheet == null)
            {
                problems.Add(StringTable.GetStringAt1500());
                return;
            }
            ReadSectionSheet(primarySheet, PrimarySections, PrimaryHeaders, problems);
            if (secondarySheet != null)
                ReadSectionSheet(secondarySheet, SecondarySections, SecondaryHeaders, problems);
        }

        private static void ReadSectionSheet(IXLWorksheet sheet, List<SectionRange> sections, List<string> headers, List<string> problems)
        {
            // FirstRowUsed is taken as the header even if it is not row 1.
            IXLRow headerRow = sheet.FirstRowUsed();
            if (headerRow == null)
            {
                problems.Add(StringTable.StringAt598() + sheet.Name + StringTable.GetStringAt1501());
                return;
            }
            IXLCell lastCell = headerRow.LastCellUsed();
            // Headers run from column 2 to the last used header cell, so header index 0 maps to
            // column 2 and to ColumnValues index 0.
            int lastColumn = lastCell?.Address.ColumnNumber ?? 0;
            for (int column = 2; column <= lastColumn; column++)
                headers.Add(headerRow.Cell(column).GetString().Trim());
            foreach (IXLRow row in sheet.RowsUsed().Skip(1))
            {
                string rangeText = row.Cell(1).GetString().Trim();
                if (string.IsNullOrEmpty(rangeText))
                    continue;
                // A range that fails to parse becomes (0, 0), so the row is still stored and
                // matches only a value of exactly 0.
                var (start, end) = ParseRange(rangeText);
                SectionRange section = new SectionRange { RangeStart = start, RangeEnd = end };
                // Every row gets exactly one value per header column. An empty or non-integer cell
                // becomes 0, because TryParse sets its out value to 0 on failure, and
                // LookupSection treats 0 as no value.
                for (int column = 2; column <= lastColumn; column++)
                {
                    int.TryParse(row.Cell(column).GetString().Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out int cellValue);
                    section.ColumnValues.Add(cellValue);
                }
                sections.Add(section);
            }
        }

        /// <summary>Parses "10" or "10-20" thickness keys.</summary>
        private static (double low, double high) ParseRange(string text)
        {
            // En and em dashes are turned into hyphens first, so ranges written with either dash
            // still split.
            text = text.Replace('–', '-').Replace('—', '-');
            string[] parts = text.Split('-');
            if (parts.Length == 2 && double.TryParse(parts[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double low) && double.TryParse(parts[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double high))
                return (low, high);
            // A single number n means the range 0 to n; for example 10 gives (0, 10).
            if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out double single))
                return (0, single);
            return (0, 0);
        }

        public int? LookupSection(double value, string header, AlignMode mode = AlignMode.Left)
        {
            // AlignMode.Right selects the secondary sheet; every other mode uses the primary one.
            List<SectionRange> sections = mode == AlignMode.Right ? SecondarySections : PrimarySections;
            List<string> headers = mode == AlignMode.Right ? SecondaryHeaders : PrimaryHeaders;
            if (!HasData || sections.Count == 0)
                return null;
            int column = headers.FindIndex(name => string.Equals(name, header, StringComparison.OrdinalIgnoreCase));
            if (column < 0)
                return null;
            // Rows are tried in sheet order with both bounds inclusive, and the first containing
            // row wins; for rows 0-10 and 10-20, a value of 10 uses the first row.
            foreach (SectionRange section in sections)
            {
                if (!(value >= section.RangeStart && value <= section.RangeEnd))
                    continue;
                // A stored value of zero or below means no section and returns null.
                return section.ColumnValues[column] <= 0 ? (int?)null : section.ColumnValues[column];
            }
            // A value outside every range falls back to the last row, so 25 with the rows above
            // uses the 10-20 row.
            SectionRange last = sections[^1];
            return last.ColumnValues[column] <= 0 ? (int?)null : last.ColumnValues[column];
        }

        public double? GetLimit(bool primary, int key)
        {
            Dictionary<int, double> values = primary ? PrimaryValues : SecondaryValues;
            // A key not in the sheet gives null rather than zero.
            return values.TryGetValue(key, out double value) ? value : (double?)null;
        }

        public static bool? ParseTrend(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            // Text is split on hyphen, underscore and space. Whole tokens are compared with the
            // primary value sheet name, the secondary value sheet name and one more keyword, while
            // further keywords are searched anywhere in the text.
            string[] tokens = text.Split(new[] { '-', '_', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            bool primaryToken = tokens.Any(token => string.Equals(token, StringTable.GetStringAt1494(), StringComparison.OrdinalIgnoreCase) || string.Equals(token, StringTable.GetCachedString4438(), StringComparison.OrdinalIgnoreCase));
            bool secondaryToken = tokens.Any(token => string.Equals(token, StringTable.GetStringAt1495(), StringComparison.OrdinalIgnoreCase));
            bool primaryText = text.IndexOf(StringTable.GetStringAt1502(), StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf(StringTable.GetStringAt1503(), StringComparison.OrdinalIgnoreCase) >= 0;
            bool secondaryText = text.IndexOf(StringTable.GetStringAt1504(), StringComparison.OrdinalIgnoreCase) >= 0;
            bool isPrimary = primaryToken | primaryText;
            bool isSecondary = secondaryToken | secondaryText;
            // Only an unambiguous result is returned: true for primary only, false for secondary
            // only, and null when both or neither appear.
            if (isPrimary && !isSecondary)
                return true;
            if (isSecondary && !isPrimary)
                return false;
            return null;
        }

        public List<string> PrimaryHeaders { get; private set; } = new List<string>();

        public List<SectionRange> PrimarySections { get; private set; } = new List<SectionRange>();

        public List<string> SecondaryHeaders { get; private set; } = new List<string>();

        public List<SectionRange> SecondarySections { get; private set; } = new List<SectionRange>();

        /// <summary>
        /// True only after a load has read data rows from a secondary section sheet.
        /// </summary>
        public bool HasSecondarySections => SecondarySections.Count > 0;

        public Dictionary<int, double> PrimaryValues { get; private set; } = new Dictionary<int, double>();

        public Dictionary<int, double> SecondaryValues { get; private set; } = new Dictionary<int, double>();

        public bool HasData { get; private set; }

        public class SectionRange
        {
            public double RangeStart;

            public double RangeEnd;

            /// <summary>
            /// One entry per header column of the sheet, in the same order as the headers list.
            /// </summary>
            public List<int> ColumnValues = new List<int>();
        }
    }
}
