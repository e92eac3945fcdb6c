/*
 * Turns a NamingSchemaSet into a multi-sheet Excel workbook with ClosedXML, and reads a binding
 * index back out of such a workbook. Export first reserves the index and how-to sheet names, then
 * gives each schema and lookup a unique tab name before any sheet is written, because the index
 * sheet lists the schema tabs. The index, schema, lookup, browser and how-to sheets are then added
 * in that order and saved. Import hands the file to NamingSchemaReader and then overlays the
 * Target and Disciplines edited in the index sheet onto the schemas it returned. Both directions
 * depend on the same index-sheet column layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using App.Resources;

using ClosedXML.Excel;

using PELBEZA.Models;

namespace ElementPlacement
{
    public class NamingWorkbookExporter
    {
        /// <summary>
        /// Colors are parsed once per process from StringTable HTML color strings and shared by
        /// every sheet writer.
        /// </summary>
        private static readonly XLColor AccentColor = XLColor.FromHtml(StringTable.CachedString817());
        private static readonly XLColor TitleColor = XLColor.FromHtml(StringTable.CachedString1779());
        private static readonly XLColor BandColor = XLColor.FromHtml(StringTable.CachedString1867());

        public const string BindingsTitle = "PELBEZA Bindings";
        public const string HowToUseLabel = "How to use";
        public const string SchemaSheetPrefix = "S_";
        public const string LookupSheetPrefix = "L_";
        public const string BrowserSheetPrefix = "B_";

        // ============== Write ==============

        public void ExportToFile(string path, NamingSchemaSet schemaSet)
        {
            // A null set throws before any workbook is created. A null path is left for SaveAs to
            // handle.
            if (schemaSet == null) { throw new ArgumentNullException(StringTable.GetString2685()); }
            using (var workbook = new XLWorkbook())
            {
                // Reserving the index and how-to sheet names up front keeps any schema, lookup or
                // browser tab from taking them, even though those two sheets are added later. The
                // set ignores case, as Excel sheet names do.
                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { StringTable.GetString2686(), StringTable.CachedString820() };
                foreach (var schema in schemaSet.Schemas)
                {
                    // The tab name is written onto the schema itself, which changes the caller's
                    // object. It must be set before WriteIndexSheet runs, because the index prints
                    // ExportedTab in column 2.
                    schema.ExportedTab = UniqueSheetName(StringTable.GetString2687() + schema.SourceSheet, usedNames);
                }
                // This list runs in parallel with schemaSet.Lookups. Entry i names the tab for
                // lookup i, which the write loop below relies on.
                var lookupTabs = new List<string>();
                foreach (var lookup in schemaSet.Lookups)
                {
                    lookupTabs.Add(UniqueSheetName(StringTable.GetString2688() + ShortLookupName(lookup.Name), usedNames));
                }

                // Worksheets appear in the order they are added, so the index comes first and the
                // how-to sheet last.
                this.WriteIndexSheet(workbook, schemaSet);
                foreach (var schema in schemaSet.Schemas)
                {
                    this.WriteSchemaSheet(workbook, schema.ExportedTab, schema);
                }
                for (int i = 0; i < schemaSet.Lookups.Count; i++)
                {
                    this.WriteLookupSheet(workbook, lookupTabs[i], schemaSet.Lookups[i]);
                }
                foreach (var plan in schemaSet.BrowserPlans)
                {
                    // Browser tab names are reserved only here, after the schema and lookup names.
                    // On a clash, the browser tab is the one that gets the numeric suffix.
                    this.WriteBrowserSheet(workbook, UniqueSheetName(StringTable.GetString2689() + plan.SourceSheet, usedNames), plan);
                }
                this.WriteHowToSheet(workbook, schemaSet);

                workbook.SaveAs(path);
            }
        }

        /// <summary>
        /// Writes the title, source file and read time, a nine-column header at row 5 and one row
        /// per schema from row 6. ApplyBindings reads columns 2, 3, 5 and 6 of this layout back, so
        /// moving a column breaks import.
        /// </summary>
        private void WriteIndexSheet(XLWorkbook workbook, NamingSchemaSet schemaSet)
        {
            var sheet = workbook.Worksheets.Add(StringTable.GetString2686());

            sheet.Range(1, 1, 1, 9).Merge();
            sheet.Cell(1, 1).Value = StringTable.GetString2690();
            sheet.Cell(1, 1).Style.Font.Bold = true;
            sheet.Cell(1, 1).Style.Font.FontSize = 16;
            sheet.Cell(1, 1).Style.Font.FontColor = TitleColor;
            sheet.Row(1).Height = 24;

            sheet.Cell(2, 1).Value = StringTable.GetString2691();
            // A null SourceFile becomes the StringTable fallback, so the cell is never left unset.
            sheet.Cell(2, 2).Value = schemaSet.SourceFile ?? StringTable.cv();
            sheet.Cell(3, 1).Value = StringTable.GetString2692();
            sheet.Cell(3, 2).Value = schemaSet.ReadAt.ToString(StringTable.GetStringAt1553());

            string[] headers =
            {
                StringTable.GetString2693(),  StringTable.GetString2694(),      StringTable.GetString2695(),
                StringTable.CachedString1778(),      StringTable.GetString2696(),    StringTable.GetString2697(),
                StringTable.GetString2698(),   StringTable.GetString2699(),   StringTable.GetString2700()
            };
            // ApplyBindings finds the header row by matching the first header text in column 1, so
            // that text has to stay the same on both sides.
            for (int i = 0; i < headers.Length; i++) { sheet.Cell(5, i + 1).Value = headers[i]; }
            var headerRange = sheet.Range(5, 1, 5, headers.Length);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Font.FontColor = XLColor.White;
            headerRange.Style.Fill.BackgroundColor = AccentColor;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            int row = 6;
            foreach (var schema in schemaSet.Schemas)
            {
                sheet.Cell(row, 1).Value = schema.Key ?? StringTable.cv();
                sheet.Cell(row, 2).Value = schema.ExportedTab ?? StringTable.cv();
                sheet.Cell(row, 3).Value = schema.SourceSheet ?? StringTable.cv();
                sheet.Cell(row, 4).Value = schema.Title ?? StringTable.cv();
                // The enum name is written here so that TryParseTarget can read it back by name
                // after the user edits it.
                sheet.Cell(row, 5).Value = schema.Target.ToString();
                sheet.Cell(row, 6).Value = schema.Disciplines ?? StringTable.cv();
                sheet.Cell(row, 7).Value = schema.Segments.Count;
                sheet.Cell(row, 9).Value = schema.Example ?? StringTable.cv();
                sheet.Cell(row, 5).Style.Font.Bold = true;
                sheet.Cell(row, 5).Style.Font.FontColor = AccentColor;
                sheet.Cell(row, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                // The separator is placed between two StringTable strings. A null separator falls
                // back to the same default that BuildExample uses.
                sheet.Cell(row, 8).Value = StringTable.GetString2701() + (schema.Separator ?? StringTable.StringAt544()) + StringTable.CachedString1191();
                sheet.Cell(row, 8).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                row++;
            }
            // Row stays at 6 when there are no schemas. Borders and the dropdown are added only
            // when at least one data row exists.
            if (row > 6)
            {
                this.ApplyBorders(sheet, 5, 1, row - 1, headers.Length);

                // The Target column gets a dropdown of the valid binding targets; a failure here must not abort the export.
                try
                {
                    // The dropdown lists every SchemaTarget name, joined and then wrapped with the
                    // same string on both sides to form the list source. Passing true to List
                    // turns on the in-cell dropdown.
                    var targets = string.Join(StringTable.CachedString785(), Enum.GetNames(typeof(SchemaTarget)));
                    var targetRange = sheet.Range(6, 5, row - 1, 5);
                    targetRange.CreateDataValidation().List(StringTable.CachedString989() + targets + StringTable.CachedString989(), true);
                }
                catch
                {
                }
            }

            // Freezing five rows keeps the title, source info and header in view while scrolling.
            sheet.SheetView.FreezeRows(5);
            sheet.Columns(1, 9).AdjustToContents();
            // Auto-fit runs first, then the Title and Example columns are widened to at least 34
            // and 40 if they came out narrower. They are never shrunk.
            sheet.Column(4).Width = Math.Max(sheet.Column(4).Width, 34);
            sheet.Column(9).Width = Math.Max(sheet.Column(9).Width, 40); // Example column can be long.
        }

        /// <summary>
        /// Lays out one schema as a grid: column A holds the row labels, and each segment gets a
        /// merged two-column header over rows 3 to 5, with its values listed from row 6.
        /// </summary>
        private void WriteSchemaSheet(XLWorkbook workbook, string sheetName, NamingSchema schema)
        {
            var sheet = workbook.Worksheets.Add(sheetName);

            // Each segment is a 2-column block (CODE | MEANING); column A holds the row labels.
            int segmentCount = schema.Segments.Count;
            // With three segments, lastColumn is 7, and segment i = 2 uses code column 6 and
            // meaning column 7. With zero segments only column 1 is used.
            int lastColumn = 1 + segmentCount * 2;

            sheet.Range(1, 1, 1, lastColumn).Merge();
            sheet.Cell(1, 1).Value = schema.Title ?? schema.Key;
            sheet.Cell(1, 1).Style.Font.Bold = true;
            sheet.Cell(1, 1).Style.Font.FontSize = 14;
            sheet.Cell(1, 1).Style.Font.FontColor = TitleColor;

            sheet.Range(2, 1, 2, lastColumn).Merge();
            sheet.Cell(2, 1).Value = StringTable.GetString2702() + schema.Key + StringTable.GetString2703() + schema.SourceSheet + StringTable.GetString2704();
            sheet.Cell(2, 1).Style.Font.Italic = true;

            sheet.Cell(3, 1).Value = StringTable.CachedString1838();
            sheet.Cell(4, 1).Value = StringTable.CachedString1839();
            sheet.Cell(5, 1).Value = StringTable.CachedString1840();

            int maxEntryRows = 0; // most entry rows used by any segment — drives how far the border box extends
            for (int i = 0; i < segmentCount; i++)
            {
                var segment = schema.Segments[i];
                int codeColumn = 2 + i * 2;
                int meaningColumn = codeColumn + 1;

                sheet.Range(3, codeColumn, 3, meaningColumn).Merge();
                sheet.Range(4, codeColumn, 4, meaningColumn).Merge();
                sheet.Range(5, codeColumn, 5, meaningColumn).Merge();

                // The segment number is formatted with a StringTable format string and prefixed
                // with a StringTable label.
                sheet.Cell(3, codeColumn).Value = StringTable.GetString2530() + segment.Index.ToString(StringTable.CachedString1915());
                sheet.Cell(4, codeColumn).Value = segment.Name ?? StringTable.cv();
                sheet.Cell(5, codeColumn).Value = segment.Format ?? StringTable.cv();

                int entryRow = 6;
                foreach (var entry in segment.Values)
                {
                    sheet.Cell(entryRow, codeColumn).Value = entry.Code ?? StringTable.cv();
                    sheet.Cell(entryRow, meaningColumn).Value = entry.Meaning ?? StringTable.cv();
                    entryRow++;
                }
                // A segment with no values shows its LookupHint, or a fallback text, in italics.
                // That keeps every segment column from being empty.
                if (segment.Values.Count == 0)
                {
                    sheet.Cell(entryRow, codeColumn).Value = string.IsNullOrWhiteSpace(segment.LookupHint) ? StringTable.GetStringAt1449() : segment.LookupHint;
                    sheet.Cell(entryRow, codeColumn).Style.Font.Italic = true;
                    entryRow++; // The lookup-hint note takes a row of its own.
                }
                // Worked example: a segment with four values ends with entryRow at 10 and counts 4
                // rows, and an empty segment counts 1 for its hint.
                maxEntryRows = Math.Max(maxEntryRows, entryRow - 6);
            }

            // Header band: rows 3 to 5.
            var band = sheet.Range(3, 1, 5, lastColumn);
            band.Style.Font.Bold = true;
            band.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            band.Style.Fill.BackgroundColor = BandColor;
            sheet.Range(3, 1, 3, lastColumn).Style.Font.FontColor = TitleColor;

            // Max(…, 1) keeps at least one body row inside the border, even when there are no
            // segments. With four entry rows, lastRow is 9.
            int lastRow = 5 + System.Math.Max(maxEntryRows, 1); // the header band plus the segment entries/hint
            ApplyBorders(sheet, 3, 1, lastRow, lastColumn);

            // Example reconstruction
            int exampleRow = lastRow + 1;
            // Only a null Example is rebuilt by BuildExample. An empty string is written as it is.
            sheet.Cell(exampleRow, 1).Value = schema.Example ?? BuildExample(schema);
            sheet.Cell(exampleRow, 1).Style.Font.Bold = true;
            sheet.Cell(exampleRow, 1).Style.Font.FontSize = 12;
            sheet.Cell(exampleRow, 1).Style.Font.FontColor = TitleColor;

            // Warnings
            if (schema.Warnings.Count > 0)
            {
                int warningRow = exampleRow + 2; // Add a blank row.
                sheet.Cell(warningRow, 1).Value = StringTable.GetString2705();
                sheet.Cell(warningRow, 1).Style.Font.Bold = true;
                foreach (var warning in schema.Warnings)
                {
                    warningRow++;
                    sheet.Cell(warningRow, 1).Value = warning;
                }
            }

            sheet.Columns(1, lastColumn).AdjustToContents();
            // After auto-fit, no column is allowed wider than 34, so a long meaning wraps the
            // layout less widely. Narrower columns keep their fitted width.
            for (int column = 1; column <= lastColumn; column++) { if (sheet.Column(column).Width > 34) { sheet.Column(column).Width = 34; } }
        }

        /// <summary>
        /// Builds a sample name from the first code of each segment. A segment without values uses
        /// its upper-cased name, or a placeholder when the name is blank. The parts are joined with
        /// the schema separator or the shared default.
        /// </summary>
        private static string BuildExample(NamingSchema schema)
        {
            var parts = schema.Segments.Select(segment => segment.Values.Count > 0 ? segment.Values[0].Code : (string.IsNullOrWhiteSpace(segment.Name) ? StringTable.GetCachedString4507() : segment.Name.ToUpperInvariant()));
            return string.Join(schema.Separator ?? StringTable.StringAt544(), parts);
        }

        /// <summary>
        /// Lists a lookup as meaning, code and optional group columns under a title, with a frozen
        /// header at row 2.
        /// </summary>
        private void WriteLookupSheet(XLWorkbook workbook, string sheetName, LookupTable lookup)
        {
            var sheet = workbook.Worksheets.Add(sheetName);
            sheet.Range(1, 1, 1, 3).Merge();
            sheet.Cell(1, 1).Value = lookup.Name;
            sheet.Cell(1, 1).Style.Font.Bold = true;
            sheet.Cell(1, 1).Style.Font.FontSize = 13;
            sheet.Cell(1, 1).Style.Font.FontColor = TitleColor;

            // The group column exists only if at least one group is non-blank. Otherwise the
            // header and borders stop at column 2.
            bool hasGroups = lookup.Groups.Any(group => !string.IsNullOrWhiteSpace(group));
            sheet.Cell(2, 1).Value = string.IsNullOrWhiteSpace(lookup.MeaningHeader) ? StringTable.CachedString1816() : lookup.MeaningHeader;
            sheet.Cell(2, 2).Value = StringTable.CachedString804();
            if (hasGroups) { sheet.Cell(2, 3).Value = string.IsNullOrWhiteSpace(lookup.GroupHeader) ? StringTable.CachedString815() : lookup.GroupHeader; }
            var headerRange = sheet.Range(2, 1, 2, hasGroups ? 3 : 2);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Font.FontColor = XLColor.White;
            headerRange.Style.Fill.BackgroundColor = AccentColor;

            int row = 3;
            // Meaning goes in column 1 and code in column 2, the reverse of the code-then-meaning
            // order used on schema sheets.
            for (int i = 0; i < lookup.Values.Count; i++)
            {
                sheet.Cell(row, 1).Value = lookup.Values[i].Meaning ?? StringTable.cv();
                sheet.Cell(row, 2).Value = lookup.Values[i].Code ?? StringTable.cv();
                // Groups may be shorter than Values. Rows past its end get no group cell instead
                // of throwing.
                if (hasGroups && i < lookup.Groups.Count) { sheet.Cell(row, 3).Value = lookup.Groups[i] ?? StringTable.cv(); }
                sheet.Cell(row, 2).Style.Font.Bold = true;
                sheet.Cell(row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                row++;
            }

            // Borders are drawn only when at least one value row was written. Otherwise the header
            // is left unboxed.
            if (row > 3) { this.ApplyBorders(sheet, 2, 1, row - 1, hasGroups ? 3 : 2); }
            sheet.SheetView.FreezeRows(2);
            sheet.Columns(1, 3).AdjustToContents();
            // The meaning column keeps at least width 32 after auto-fit.
            sheet.Column(1).Width = Math.Max(sheet.Column(1).Width, 32);
        }

        /// <summary>
        /// Writes a browser plan as two independent lists that share rows from row 4: the plan rows
        /// in columns 1 to 4 and the abbreviations in column 5.
        /// </summary>
        private void WriteBrowserSheet(XLWorkbook workbook, string sheetName, BrowserPlan plan)
        {
            var sheet = workbook.Worksheets.Add(sheetName);
            sheet.Range(1, 1, 1, 5).Merge();
            sheet.Cell(1, 1).Value = plan.Title ?? plan.SourceSheet;
            sheet.Cell(1, 1).Style.Font.Bold = true;
            sheet.Cell(1, 1).Style.Font.FontSize = 14;
            sheet.Cell(1, 1).Style.Font.FontColor = TitleColor;

            sheet.Range(2, 1, 2, 5).Merge();
            // The discipline part is appended only when Discipline is non-blank.
            sheet.Cell(2, 1).Value = StringTable.GetString2706() + (string.IsNullOrWhiteSpace(plan.Discipline) ? StringTable.cv() : StringTable.GetString2707() + plan.Discipline);
            sheet.Cell(2, 1).Style.Font.Italic = true;

            string[] headers = { StringTable.GetString2708(), StringTable.GetString2709(), StringTable.GetString2710(), StringTable.GetString2711(), StringTable.GetString2712() };
            for (int i = 0; i < headers.Length; i++) { sheet.Cell(3, i + 1).Value = headers[i]; }
            var headerRange = sheet.Range(3, 1, 3, headers.Length);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Font.FontColor = XLColor.White;
            headerRange.Style.Fill.BackgroundColor = AccentColor;

            // After this loop, rowEnd points one past the last plan row.
            int rowEnd = 4;
            foreach (var planRow in plan.Rows)
            {
                sheet.Cell(rowEnd, 1).Value = planRow.MajorGroup ?? StringTable.cv();
                sheet.Cell(rowEnd, 2).Value = planRow.MinorGroup ?? StringTable.cv();
                sheet.Cell(rowEnd, 3).Value = planRow.SubMinorGroup ?? StringTable.cv();
                sheet.Cell(rowEnd, 4).Value = planRow.ViewName ?? StringTable.cv();
                rowEnd++;
            }

            int abbreviationEnd = 4;
            foreach (var abbreviation in plan.Abbreviations)
            {
                // Each abbreviation cell joins the code and the meaning with a StringTable
                // separator. Null parts are left to string concatenation.
                sheet.Cell(abbreviationEnd, 5).Value = abbreviation.Code + StringTable.D() + abbreviation.Meaning;
                abbreviationEnd++;
            }

            // The border must cover the longer of the two lists. For example, 3 plan rows and 5
            // abbreviations give rowEnd 7 and abbreviationEnd 9, so lastRow is 8.
            int lastRow = Math.Max(rowEnd, abbreviationEnd) - 1;
            // When both lists are empty, lastRow is 3 and no border is drawn.
            if (lastRow >= 4) { this.ApplyBorders(sheet, 3, 1, lastRow, 5); }
            sheet.SheetView.FreezeRows(3);
            sheet.Columns(1, 5).AdjustToContents();
            // Columns are capped at width 36 after auto-fit.
            for (int column = 1; column <= 5; column++) { if (sheet.Column(column).Width > 36) { sheet.Column(column).Width = 36; } }
        }

        /// <summary>
        /// Writes fixed instruction text, then a summary line per schema and per lookup, then the
        /// set's warnings, one line per row in column A.
        /// </summary>
        private void WriteHowToSheet(XLWorkbook workbook, NamingSchemaSet schemaSet)
        {
            var sheet = workbook.Worksheets.Add(StringTable.CachedString820());
            sheet.Cell(1, 1).Value = StringTable.GetString2713();
            sheet.Cell(1, 1).Style.Font.Bold = true;
            sheet.Cell(1, 1).Style.Font.FontSize = 14;

            var lines = new List<string>
            {
                StringTable.cv(),
                StringTable.GetString2714(),
                StringTable.GetString2715(),
                StringTable.cv(),
                StringTable.GetString2716(),
                StringTable.GetString2717(),
                StringTable.GetString2718(),
                StringTable.GetString2719(),
                StringTable.GetString2720(),
                StringTable.GetString2721(),
                StringTable.cv(),
                StringTable.GetString2722(),
                StringTable.GetString2723(),
                StringTable.GetString2724(),
                StringTable.GetString2725(),
                StringTable.GetString2726(),
                StringTable.cv(),
                StringTable.GetString2727(),
                StringTable.GetString2728(),
                StringTable.GetString2729(),
                StringTable.GetString2730(),
                StringTable.GetString2731(),
                StringTable.cv(),
                StringTable.GetString2732(),
                StringTable.GetString2733(),
                StringTable.GetString2734(),
                StringTable.GetString2735(),
                StringTable.GetString2736(),
                StringTable.GetString2737(),
                StringTable.GetString2738(),
                StringTable.cv(),
                StringTable.GetString2739(),
                StringTable.GetString2740(),
                StringTable.GetString2741(),
                StringTable.cv(),
                StringTable.GetString2742(),
            };
            foreach (var schema in schemaSet.Schemas)
            {
                // The target text is padded to 16 characters so that the source sheet names that
                // follow start at the same character position. Unassigned schemas show a
                // StringTable label in place of the enum name.
                lines.Add(
                    StringTable.CachedString784() + (schema.Target == SchemaTarget.Unassigned ? StringTable.GetString2743() : schema.Target.ToString()).PadRight(16) + schema.SourceSheet + StringTable.GetString2744() + schema.Segments.Count + StringTable.GetString2745());
            }
            if (schemaSet.Lookups.Count > 0)
            {
                lines.Add(StringTable.cv());
                foreach (var lookup in schemaSet.Lookups)
                {
                    // lookup.Count is the lookup's own count property, printed as it is.
                    lines.Add(StringTable.GetString2746() + lookup.Name + StringTable.GetString2744() + lookup.Count + StringTable.GetString2747());
                }
            }
            if (schemaSet.Warnings.Count > 0)
            {
                lines.Add(StringTable.cv());
                lines.Add(StringTable.GetString2748());
                foreach (var warning in schemaSet.Warnings)
                {
                    lines.Add(StringTable.CachedString784() + warning);
                }
            }
            // Lines start at row 2, under the heading in row 1, and each list entry takes exactly
            // one row.
            int row = 2;
            foreach (var line in lines)
            {
                sheet.Cell(row, 1).Value = line;
                row++;
            }
            // A fixed width of 100 is used in place of auto-fit for the long instruction lines.
            sheet.Column(1).Width = 100;
        }

        // ============== Read ==============

        public NamingSchemaSet ImportFromFile(string path)
        {
            // NamingSchemaReader builds the schema set from the file. ApplyBindings then reopens
            // the same file to read the index sheet, so the returned set always comes from the
            // reader, with any bindings laid on top.
            var reader = new NamingSchemaReader();
            var schemaSet = reader.ReadWorkbook(path);
            this.ApplyBindings(path, schemaSet);
            return schemaSet;
        }

        /// <summary>
        /// Matches each index-sheet row to a schema and copies its target and disciplines onto it.
        /// Problems are recorded in schemaSet.Warnings, and this method does not throw.
        /// </summary>
        private void ApplyBindings(string path, NamingSchemaSet schemaSet)
        {
            try
            {
                // Any failure while opening or reading the workbook is caught below and stored as
                // a warning. Bindings already applied to earlier rows stay in place.
                using (var workbook = new XLWorkbook(path))
                {
                    // A workbook with no index sheet, or an empty one, leaves every schema as the
                    // reader produced it.
                    var sheet = workbook.Worksheets.FirstOrDefault(ws => string.Equals(ws.Name, StringTable.GetString2686(), StringComparison.OrdinalIgnoreCase));
                    if (sheet == null) { return; }
                    var usedRange = sheet.RangeUsed();
                    if (usedRange == null) { return; }
                    int lastRow = usedRange.RangeAddress.LastAddress.RowNumber;

                    int headerRow = -1;
                    // The header row is searched only in the first 12 rows. Export puts it at row
                    // 5, and a header moved lower is not found, so no bindings are applied.
                    for (int row = 1; row <= Math.Min(lastRow, 12); row++)
                    {
                        if (string.Equals(sheet.Cell(row, 1).GetString().Trim(), StringTable.GetString2693(), StringComparison.OrdinalIgnoreCase)) { headerRow = row; break; }
                    }
                    if (headerRow < 0) { return; }

                    var claimed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int row = headerRow + 1; row <= lastRow; row++)
                    {
                        // Column 2 holds the exported tab name and column 3 the source sheet, as
                        // written by WriteIndexSheet.
                        string primarySheet = sheet.Cell(row, 2).GetString().Trim();
                        string fallbackSheet = sheet.Cell(row, 3).GetString().Trim();
                        string targetText = sheet.Cell(row, 5).GetString().Trim();
                        string disciplines = sheet.Cell(row, 6).GetString().Trim();
                        // A blank target cell skips the row and leaves that schema's Target and
                        // Disciplines unchanged.
                        if (targetText.Length == 0) { continue; }

                        // The column 2 text is tried against SourceSheet first, then the column 3
                        // text, both ignoring case. Rows matching neither are skipped without a
                        // warning.
                        var schema = schemaSet.Schemas.FirstOrDefault(s => string.Equals(s.SourceSheet, primarySheet, StringComparison.OrdinalIgnoreCase))
                              ?? schemaSet.Schemas.FirstOrDefault(s => string.Equals(s.SourceSheet, fallbackSheet, StringComparison.OrdinalIgnoreCase));
                        if (schema == null) { continue; }

                        SchemaTarget target;
                        // Text that names no SchemaTarget adds a warning quoting the text and the
                        // row, and leaves the schema untouched.
                        if (!TryParseTarget(targetText, out target)) { schemaSet.Warnings.Add(StringTable.GetString2749() + targetText + StringTable.GetString2750() + row + StringTable.GetString2751()); continue; }
                        schema.Target = target;
                        schema.Disciplines = disciplines;
                        // Unassigned is applied along with its disciplines but never claims a
                        // binding, so any number of schemas can be unassigned.
                        if (target == SchemaTarget.Unassigned) { continue; }
                        // A second schema claiming the same binding is cleared after the warning; the first one keeps it.
                        string bindingKey = schema.BindingKey;
                        // BindingKey is read only after Target and Disciplines have been set from
                        // this row. The schema that loses the claim keeps the disciplines it was
                        // just given.
                        if (claimed.ContainsKey(bindingKey))
                        {
                            schemaSet.Warnings.Add(StringTable.GetString2752() + claimed[bindingKey] + StringTable.CachedString810() + (fallbackSheet.Length > 0 ? fallbackSheet : primarySheet) + StringTable.GetString2753() + target + (disciplines.Length > 0 ? StringTable.CachedString1976() + disciplines : StringTable.cv()) + StringTable.GetString2754() + claimed[bindingKey] + StringTable.CachedString812());
                            schema.Target = SchemaTarget.Unassigned;
                        }
                        else
                        {
                            // The sheet recorded for the claim is the column 3 name when one is
                            // present, otherwise the column 2 name. That is the name later
                            // duplicate warnings quote.
                            claimed[bindingKey] = fallbackSheet.Length > 0 ? fallbackSheet : primarySheet;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, so the caller sees a warning and never an
                // exception.
                schemaSet.Warnings.Add(StringTable.GetString2755() + ex.Message);
            }
        }

        /// <summary>
        /// On any failure, target is left as Unassigned. Whitespace-only text fails at once.
        /// </summary>
        private static bool TryParseTarget(string text, out SchemaTarget target)
        {
            target = SchemaTarget.Unassigned;
            if (string.IsNullOrWhiteSpace(text)) { return false; }
            // Only enum member names are accepted, ignoring case and surrounding spaces. Numeric
            // text never matches a name, so it fails.
            foreach (var name in Enum.GetNames(typeof(SchemaTarget)))
            {
                if (string.Equals(name, text.Trim(), StringComparison.OrdinalIgnoreCase)) { target = (SchemaTarget)Enum.Parse(typeof(SchemaTarget), name); return true; }
            }
            return false;
        }

        // ============== Helpers ==============

        private static string UniqueSheetName(string name, HashSet<string> usedNames)
        {
            // A null name falls back to a StringTable default. The two regex replacements then
            // clean the name, and the result is trimmed.
            var cleaned = Regex.Replace(name ?? StringTable.GetString2668(), StringTable.GetString2756(), StringTable.StringAt698());
            cleaned = Regex.Replace(cleaned, StringTable.GetStringAt1442(), StringTable.StringAt698()).Trim();
            // If cleaning removes everything, the default name is used so that the sheet name is
            // never empty.
            if (cleaned.Length == 0) { cleaned = StringTable.GetString2668(); }
            // Excel limits sheet names to 31 characters. The cut is trimmed again, so it may end
            // up shorter than 31.
            if (cleaned.Length > 31) { cleaned = cleaned.Substring(0, 31).Trim(); }
            string candidate = cleaned;
            int counter = 2;
            // Suffixes start at counter 2 and always go onto the cleaned base, not the previous
            // candidate, so they never stack.
            while (usedNames.Contains(candidate))
            {
                string suffix = StringTable.GetString2757() + counter;
                // Room for the suffix is made by cutting the base. For example, if the suffix is 3
                // characters, a 31-character base keeps 28 characters, so the result is still 31.
                int keep = Math.Min(cleaned.Length, 31 - suffix.Length);
                candidate = cleaned.Substring(0, keep) + suffix;
                counter++;
            }
            // The chosen name is recorded in the caller's set, so later calls that share the set
            // avoid it.
            usedNames.Add(candidate);
            return candidate;
        }

        private static string ShortLookupName(string name)
        {
            // A blank lookup name gets a StringTable default.
            if (string.IsNullOrWhiteSpace(name)) { return StringTable.GetString2758(); }
            // Only the text after the last '·' is kept and trimmed. For example, "Walls · Types"
            // becomes "Types", and a name with no '·' is only trimmed.
            int separatorIndex = name.LastIndexOf('·');
            return separatorIndex < 0 ? name.Trim() : name.Substring(separatorIndex + 1).Trim();
        }

        /// <summary>
        /// Draws thin inside and outside borders on the given cell block; every table in the workbook goes through this.
        /// </summary>
        private void ApplyBorders(IXLWorksheet sheet, int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            // An inverted block, such as lastRow below firstRow, is ignored and nothing is styled.
            if (lastRow < firstRow || lastColumn < firstColumn) { return; }
            var range = sheet.Range(firstRow, firstColumn, lastRow, lastColumn);
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            // The inside and outside borders can use different colors, each parsed from its own
            // StringTable string on every call.
            range.Style.Border.InsideBorderColor = XLColor.FromHtml(StringTable.CachedString818());
            range.Style.Border.OutsideBorderColor = XLColor.FromHtml(StringTable.CachedString819());
        }
    }
}
