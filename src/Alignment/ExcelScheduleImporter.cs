using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using App.Resources;
using ClosedXML.Excel;
using PELBEZA.Models;

namespace Alignment
{
    /// <summary>
    /// Reads equipment schedules from an Excel workbook, one schedule per worksheet.
    /// Header blocks, units, merged cells and group label rows are resolved into
    /// columns and data rows; sheets that cannot be read are reported as warnings.
    /// </summary>
    public class ScheduleImporter
    {
        private const int TitleRowDepth = 3;

        // How many rows below the first header row can still belong to the header.
        private const int MaxHeaderRows = 12;

        public EquipmentScheduleSet ImportWorkbook(string path)
        {
            var result = new EquipmentScheduleSet { SourceFile = path };

            using (var workbook = new XLWorkbook(path))
            {
                foreach (var sheet in workbook.Worksheets)
                {
                    try
                    {
                        var schedule = ParseSheet(sheet);
                        if (schedule != null) result.Schedules.Add(schedule);
                        else result.Warnings.Add(StringTable.StringAt598() + sheet.Name + StringTable.GetStringAt1608());
                    }
                    catch (Exception ex)
                    {
                        // A failing sheet adds a warning and the loop continues with the next
                        // sheet; only the first line of the message is kept.
                        result.Warnings.Add(StringTable.StringAt598() + sheet.Name + StringTable.GetStringAt1574() + FirstLine(ex.Message));
                    }
                }
            }

            if (result.IsEmpty)
                result.Warnings.Add(StringTable.GetStringAt1609());

            return result;
        }

        // Locates the header row and the data columns on one worksheet.

        private EquipmentScheduleDef ParseSheet(IXLWorksheet sheet)
        {
            var used = sheet.RangeUsed();
            if (used == null) return null;

            int firstRow = used.RangeAddress.FirstAddress.RowNumber, lastRow = used.RangeAddress.LastAddress.RowNumber;
            int firstColumn = used.RangeAddress.FirstAddress.ColumnNumber, lastColumn = used.RangeAddress.LastAddress.ColumnNumber;

            var mergedValues = MapMergedCells(sheet);
            Func<int, int, string> cellText = (r, c) =>
                mergedValues.TryGetValue(CellKey(r, c), out var t) ? (t ?? StringTable.DefaultString()) : NormalizeText(sheet.Cell(r, c).GetString());

            var schedule = new EquipmentScheduleDef { SourceSheet = sheet.Name };
            schedule.Title = cellText(firstRow, firstColumn);
            if (string.IsNullOrWhiteSpace(schedule.Title)) schedule.Title = sheet.Name;

            // The first used row is the title, so the header search starts on the row below it.
            int headerFirst = firstRow + 1, headerLast = FindHeaderEnd(sheet, mergedValues, headerFirst, lastRow, firstColumn, lastColumn);
            if (headerLast < headerFirst) return null;

            schedule.HeaderFirstRow = headerFirst;
            schedule.HeaderLastRow = headerLast;
            schedule.DataFirstRow = headerLast + 1;

            // Columns: a column belongs to the schedule when its header block contains text.
            for (int c = firstColumn; c <= lastColumn; c++)
            {
                var fragments = new List<string>();
                for (int r = headerFirst; r <= headerLast; r++)
                {
                    var fragment = cellText(r, c);
                    // Blank header cells are skipped before the duplicate check, so a repeated
                    // text with a gap between keeps one fragment.
                    if (string.IsNullOrWhiteSpace(fragment)) continue;
                    // A merged multi-row header repeats the same text in each of its rows;
                    // join immediate duplicates so it stays one fragment.
                    if (fragments.Count == 0 ||
                        !fragments[fragments.Count - 1].Equals(fragment, System.StringComparison.OrdinalIgnoreCase))
                        fragments.Add(fragment);
                }

                if (fragments.Count == 0) continue;

                var column = new ScheduleColumn { Index = c };

                // The last fragment may be the unit; pull it off as a unit.
                string last = fragments[fragments.Count - 1];
                // Requires at least two fragments so a column never loses its only header text to
                // the unit.
                if (fragments.Count > 1 && IsUnitText(last))
                {
                    column.Unit = last;
                    fragments.RemoveAt(fragments.Count - 1);
                }

                // Path lists header fragments top to bottom; the last entry is the column's own
                // header, which the key pattern and the naming steps use.
                column.Path = fragments;
                column.ParameterName = BuildParameterName(column);
                schedule.Columns.Add(column);
            }

            if (schedule.Columns.Count == 0) return null;

            // Rows, each carrying the label of the group label row above it.
            string groupLabel = null;
            // Data rows above the first label row get a null GroupLabel; each label applies until
            // the next one.
            foreach (var row in ReadRows(sheet, cellText, schedule, lastRow))
            {
                if (row.IsLabel)
                {
                    groupLabel = row.LabelText;
                    continue;
                }

                row.DataRow.GroupLabel = groupLabel;
                schedule.Rows.Add(row.DataRow);
            }

            // Key column: the first column whose header matches the key pattern, else the first column.
            schedule.KeyColumn = schedule.Columns.FirstOrDefault(col =>
                   col.Path.Count > 0
                && System.Text.RegularExpressions.Regex.IsMatch(col.Path[col.Path.Count - 1], StringTable.GetCachedString4440(), System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                ?? schedule.Columns.FirstOrDefault();

            foreach (var col in schedule.Columns)
            {
                // Blank and placeholder cells count neither toward FilledCount nor toward the
                // value kind.
                var sample = schedule.Rows.Select(r => r.Value(col.Index))
                    .Where(v => !string.IsNullOrWhiteSpace(v) && !IsPlaceholder(v)).ToList();
                col.FilledCount = sample.Count;
                col.Kind = ClassifyValues(sample);
            }

            if (schedule.KeyColumn != null)
                foreach (var row in schedule.Rows)
                    row.Key = row.Value(schedule.KeyColumn.Index);

            // Runs after every column has its base name, in column order, so the leftmost column
            // keeps the plain name.
            MakeParameterNamesUnique(schedule);

            int blanks = schedule.Columns.Count(c => c.FilledCount == 0);
            if (blanks > 0)
                schedule.Warnings.Add(blanks + StringTable.GetStringAt1610());

            return schedule.Columns.Count > 0 ? schedule : null;
        }

        // Finds where the header block ends. Walks down from the first header row and
        // keeps the last row with at least two filled cells that is not data. The header names
        // its first column once; the next such row that fills that column again is data.
        private int FindHeaderEnd(IXLWorksheet sheet, Dictionary<long, string> mergedValues, int headerFirst, int lastRow,
                                int firstColumn, int lastColumn)
        {
            // Vertically merged header block: extend to the end of the merge.
            foreach (var merged in sheet.MergedRanges)
            {
                var address = merged.RangeAddress;
                // A merge in the first column spanning two or more rows, starting on
                // headerFirst, ends the header at its last row. The first such
                // merge found wins, and the row scan below is skipped.
                if (address.FirstAddress.ColumnNumber == firstColumn && address.LastAddress.ColumnNumber == firstColumn
                    && address.FirstAddress.RowNumber == headerFirst && address.LastAddress.RowNumber > address.FirstAddress.RowNumber)
                    return address.LastAddress.RowNumber;
            }

            int headerLast = headerFirst;
            bool named = false;
            // Caps the scan at MaxHeaderRows + 1 rows; with headerFirst 2 it checks rows 2 to 14,
            // or fewer if the sheet ends sooner.
            int limit = System.Math.Min(lastRow, headerFirst + MaxHeaderRows);

            for (int r = headerFirst; r <= limit; r++)
            {
                int filled = 0;
                for (int c = firstColumn; c <= lastColumn; c++)
                {
                    var value = mergedValues.TryGetValue(CellKey(r, c), out var mv) ? mv : NormalizeText(sheet.Cell(r, c).GetString());
                    if (!string.IsNullOrWhiteSpace(value)) filled++;
                }
                if (filled == 0) continue;

                // A row with at least three filled cells and two numeric ones is data, not header:
                // the header block ended on a previous row.
                if (filled >= 3 && IsNumericRow(sheet, mergedValues, r, firstColumn, lastColumn))
                    break;

                var distinct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int c = firstColumn; c <= lastColumn; c++)
                {
                    var value = mergedValues.TryGetValue(CellKey(r, c), out var mv) ? mv : NormalizeText(sheet.Cell(r, c).GetString());
                    if (!string.IsNullOrWhiteSpace(value)) distinct.Add(value);
                }

                // A row that repeats one label across several cells is a group banner;
                // it does not extend the header block.
                if (distinct.Count == 1 && filled > 1) continue;

                // Rows with a single filled cell neither extend the header nor stop the scan.
                if (filled >= 2)
                {
                    // The cell's own text is read, so a first-column label merged down the header
                    // names the column once.
                    if (!string.IsNullOrWhiteSpace(sheet.Cell(r, firstColumn).GetString()))
                    {
                        if (named) break;
                        named = true;
                    }
                    headerLast = r;
                }
            }

            return headerLast;
        }

        // True when at least two cells in the row hold numbers.
        private bool IsNumericRow(IXLWorksheet sheet, Dictionary<long, string> mergedValues, int r, int firstColumn, int lastColumn)
        {
            int numeric = 0;
            for (int c = firstColumn; c <= lastColumn; c++)
            {
                var value = mergedValues.TryGetValue(CellKey(r, c), out var mv) ? mv : NormalizeText(sheet.Cell(r, c).GetString());
                // NumberStyles.Any with the invariant culture also accepts signs, exponents,
                // currency marks and thousands separators, so a comma is read as a group separator
                // rather than a decimal mark.
                if (!string.IsNullOrWhiteSpace(value) && double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _))
                    numeric++;
            }
            return numeric >= 2;
        }

        // Rows below the header, either data rows or group label rows.

        private IEnumerable<ScheduleEntry> ReadRows(IXLWorksheet sheet, Func<int, int, string> cellText,
                                                   EquipmentScheduleDef schedule, int lastRow)
        {
            // Only columns that have header text are read, so values under headerless columns are
            // dropped.
            for (int r = schedule.DataFirstRow; r <= lastRow; r++)
            {
                var values = new Dictionary<int, string>();
                int filled = 0;
                foreach (var col in schedule.Columns)
                {
                    var value = cellText(r, col.Index);
                    if (string.IsNullOrWhiteSpace(value)) continue;
                    values[col.Index] = value;
                    filled++;
                }

                if (filled == 0) continue;

                var distinct = values.Values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                // Group label row: fewer than three filled columns, or one non-numeric
                // text repeated across several columns (a merged banner).
                bool isBanner = distinct.Count == 1 && filled > 1 && !IsNumber(distinct[0]);
                // Any row with fewer than three filled schedule columns is a label, even if its
                // values are numeric, so a data row needs at least three filled columns.
                if (filled < 3 || isBanner)
                {
                    var first = distinct.FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(first)
                        && System.Text.RegularExpressions.Regex.IsMatch(first, StringTable.GetCachedString4441(), System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        yield break; // a label matching the end pattern ends the schedule
                    yield return new ScheduleEntry { IsLabel = true, LabelText = first };
                    continue;
                }

                yield return new ScheduleEntry { DataRow = new ScheduleDataRow { Values = values, SourceRow = r } };
            }
        }

        // Header text and unit -> parameter name.
        private static string BuildParameterName(ScheduleColumn column)
        {
            string header = column.Path.Count > 0 ? column.Path[column.Path.Count - 1] : StringTable.GetStringAt1611() + (column.Index + 1);
            string unit = (column.Unit ?? StringTable.DefaultString()).Trim();

            var name = ToDisplayCase(header);
            if (unit.Length > 0)
            {
                // Wrap the unit unless it already starts with the opening mark.
                string wrapped = unit.Trim();
                // Only the opening mark is checked; a unit that starts with it is appended as is.
                if (!wrapped.StartsWith(StringTable.GetStringAt1605())) wrapped = StringTable.GetStringAt1605() + wrapped + StringTable.StringAt697();
                name += StringTable.StringAt698() + wrapped;
            }

            return SanitizeParameterName(name);
        }

        // Keeps parameter names unique within a schedule; prepends the section
        // above a repeated header when that yields an unused name.

        private static void MakeParameterNamesUnique(EquipmentScheduleDef schedule)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var col in schedule.Columns)
            {
                string name = col.ParameterName;

                if (seen.Contains(name) && col.Path.Count > 1)
                {
                    // The section prefix is used only when the name repeats and a fragment sits
                    // above the header. If that name is also taken, numeric suffixes follow.
                    var group = SanitizeParameterName(ToDisplayCase(col.Path[col.Path.Count - 2]) + StringTable.StringAt698() + name);
                    if (!seen.Contains(group)) name = group;
                }

                var candidate = name;
                int i = 2;
                // seen.Add both tests and records the name. A third "Flow" becomes "Flow", then
                // separator, then 3, since suffixes start at 2.
                while (!seen.Add(candidate))
                    candidate = name + StringTable.StringAt698() + (i++);

                col.ParameterName = candidate;
            }
        }

        // Decides how to store a column after its non-blank cells are known.
        // Text wins unless every value is numeric; an all-whole column becomes Integer.

        private static ScheduleValueKind ClassifyValues(List<string> samples)
        {
            // A column with no usable values is stored as Text.
            if (samples.Count == 0) return ScheduleValueKind.Text;

            bool allWhole = true;
            foreach (var sample in samples)
            {
                if (!double.TryParse(sample, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v)) return ScheduleValueKind.Text;
                // Values within 1e-9 of a whole number count as whole: "12" and "3.0" give
                // Integer, "12" and "3.5" give Number, and any non-number gives Text.
                if (System.Math.Abs(v - System.Math.Round(v)) > 1e-9) allWhole = false;
            }

            return allWhole ? ScheduleValueKind.Integer : ScheduleValueKind.Number;
        }

        // True when the string reads as a single number.
        private static bool IsNumber(string text)
        {
            return double.TryParse((text ?? StringTable.DefaultString()).Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _);
        }

        // Placeholder markers do not count as filled values.
        private static bool IsPlaceholder(string text)
        {
            string t = (text ?? StringTable.DefaultString()).Trim();
            return t == StringTable.StringAt544() || t == StringTable.GetStringAt1612() || t == StringTable.GetStringAt1613()
                || t == StringTable.GetStringAt1614() || t == StringTable.GetStringAt1615();
        }

        // True when the text reads as a unit on a schedule header: short text that
        // matches one of the unit patterns or is wrapped in the unit marks.
        private static bool IsUnitText(string text)
        {
            string t = (text ?? StringTable.DefaultString()).Trim();
            // Units longer than 28 characters are never split off as units.
            if (t.Length == 0 || t.Length > 28) return false;
            if (System.Text.RegularExpressions.Regex.IsMatch(t, StringTable.GetStringAt1616(), System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return true;
            if (t.StartsWith(StringTable.GetStringAt1605()) && t.EndsWith(StringTable.StringAt697())) return true;
            return System.Text.RegularExpressions.Regex.IsMatch(t, StringTable.GetStringAt1617());
        }

        private static string ToDisplayCase(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return StringTable.DefaultString();
            string t = NormalizeText(text);
            // All-caps text reads better as title case.
            if (t == t.ToUpperInvariant() && t.Any(char.IsLetter))
                t = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(t.ToLowerInvariant());
            return t;
        }

        // Parameter names are non-empty and at most 100 characters.
        private static string SanitizeParameterName(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return StringTable.GetStringAt1618();
            string safe = System.Text.RegularExpressions.Regex.Replace(text, StringTable.GetStringAt1619(), StringTable.StringAt698());
            safe = System.Text.RegularExpressions.Regex.Replace(safe, StringTable.GetStringAt1620(), StringTable.StringAt698()).Trim();
            // Trims again after cutting, so a separator left at the cut point does not end the
            // name.
            if (safe.Length > 100) safe = safe.Substring(0, 100).Trim();
            return safe.Length > 0 ? safe : StringTable.GetStringAt1618();
        }

        /// <summary>
        /// Packs row and column into one key, with the row in the upper bits and the column in the
        /// low 20 bits. Worksheet columns stay below 2^20, so keys never collide; row 3, column 5
        /// gives 3 × 1048576 + 5 = 3145733.
        /// </summary>
        private static long CellKey(int r, int c) => ((long)r << 20) | (uint)c;

        // Cells covered by a merged range resolve to the range's top-left value.
        private static Dictionary<long, string> MapMergedCells(IXLWorksheet sheet)
        {
            var map = new Dictionary<long, string>();
            foreach (var merged in sheet.MergedRanges)
            {
                var address = merged.RangeAddress;
                // Every cell of the merge takes the top-left cell's text; text in the other cells
                // is ignored.
                var value = NormalizeText(sheet.Cell(address.FirstAddress.RowNumber, address.FirstAddress.ColumnNumber).GetString());
                for (int r = address.FirstAddress.RowNumber; r <= address.LastAddress.RowNumber; r++)
                    for (int c = address.FirstAddress.ColumnNumber; c <= address.LastAddress.ColumnNumber; c++)
                        map[CellKey(r, c)] = value;
            }
            return map;
        }

        // Trims cell text and replaces matches of the line-break pattern.
        private static string NormalizeText(string text)
        {
            if (string.IsNullOrEmpty(text)) return StringTable.DefaultString();
            return System.Text.RegularExpressions.Regex.Replace(text, StringTable.GetStringAt1442(), StringTable.StringAt698()).Trim();
        }

        // First line of a possibly multi-line message, for user-facing warnings.
        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return StringTable.DefaultString();
            int lineEnd = text.IndexOfAny(new[] { '\r', '\n' });
            return (lineEnd < 0 ? text : text.Substring(0, lineEnd)).Trim();
        }

        private class ScheduleEntry
        {
            public bool IsLabel;
            public string LabelText;
            public ScheduleDataRow DataRow;
        }
    }


    /// <summary>
    /// Reads a category-mapping workbook: the first sheet's header row names a
    /// discipline, a category and a code column, one mapping per following row.
    /// </summary>
    public class CategoryMappingReader
    {
        /// <summary>
        /// Builds category rows from the workbook's first sheet, with columns found by
        /// header name rather than fixed positions. Codes used by more than one row
        /// are reported in <paramref name="warnings"/>.
        /// </summary>
        public List<CategoryMapping> ReadCategoryMappings(string path, out List<string> warnings)
        {
            warnings = new List<string>();
            var mappings = new List<CategoryMapping>();

            using (var workbook = new XLWorkbook(path))
            {
                var sheet = workbook.Worksheets.FirstOrDefault();
                if (sheet == null) { warnings.Add(StringTable.CachedString798()); return mappings; }

                var headerRow = sheet.FirstRowUsed();
                if (headerRow == null) { warnings.Add(StringTable.CachedString799()); return mappings; }

                int disciplineColumn = FindColumn(headerRow, StringTable.GetStringAt1621());
                int categoryColumn  = FindColumn(headerRow, StringTable.CachedString801(), StringTable.CachedString802(), StringTable.CachedString800());
                int codeColumn  = FindColumn(headerRow, StringTable.CachedString804(), StringTable.CachedString806());
                // The discipline column is optional; without a category or code column no rows are
                // read.
                if (categoryColumn == -1 || codeColumn == -1)
                {
                    warnings.Add(StringTable.GetStringAt1622());
                    return mappings;
                }

                // The first used row is the header, so mapping rows start after it. Rows with a
                // blank category or code are dropped without a warning.
                foreach (var row in sheet.RowsUsed().Skip(1))
                {
                    string category = row.Cell(categoryColumn).GetString().Trim();
                    string code = row.Cell(codeColumn).GetString().Trim();
                    // FindColumn returns -1 or a 1-based column, so any value above zero is a
                    // found column.
                    string discipline = disciplineColumn > 0 ? row.Cell(disciplineColumn).GetString().Trim() : StringTable.GetStringAt1623();
                    if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(code)) continue;
                    mappings.Add(new CategoryMapping { Discipline = discipline, CategoryName = category, Code = code });
                }
            }

            // Codes are compared ignoring case; each duplicate code is reported once, spelled as
            // in its first row.
            var duplicates = mappings.GroupBy(m => m.Code, System.StringComparer.OrdinalIgnoreCase)
                                     .Where(g => g.Count() > 1)
                                     .Select(g => g.Key);
            foreach (var dup in duplicates)
                warnings.Add(StringTable.GetStringAt1624() + dup + StringTable.GetStringAt1625());

            return mappings;
        }

        // Case-insensitive match for a header cell against any of the accepted names.
        private int FindColumn(IXLRow row, params string[] possibleNames)
        {
            // A header row with no used cell gives 0, so the loop is skipped and -1 is returned.
            // The leftmost matching cell wins, whatever the order of the names.
            int lastColumn = row.LastCellUsed()?.Address.ColumnNumber ?? 0;
            for (int c = 1; c <= lastColumn; c++)
            {
                string t = row.Cell(c).GetString().Trim();
                foreach (var name in possibleNames)
                    if (string.Equals(t, name, System.StringComparison.OrdinalIgnoreCase)) return c;
            }
            return -1;
        }
    }
}
