/*
 * Reads a macro-enabled Excel workbook through ClosedXML and sorts each worksheet into one of
 * three kinds. A naming-schema sheet has stacked column-A labels starting "Site", "Building" and
 * "Level". A browser plan has a header row with a "Sheet/View Name" column. Any other sheet is
 * read as lookup vocabulary tables. ReadWorkbook tries these parsers in that order for each sheet
 * and turns every exception into a one-line warning, so one bad sheet never stops the others.
 * After all sheets are read, ResolveSegmentLookups links segments that only held pointer text such
 * as "See ..." to the lookup table sharing the most words. Everything builds up in the one
 * NamingSchemaSet that is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using PELBEZA.Models;

namespace ElementPlacement
{
    /// <summary>
    /// Parses the Naming Schema spreadsheet (.xlsm) into a NamingSchemaSet.
    /// </summary>
    public class NamingSchemaReader
    {
        /// <summary>
        /// How many rows past the top of the used range may start the Site/Building/Level block.
        /// With 14, rows start..start+14 are tried, but never so far down that the two following
        /// label rows fall outside the used range.
        /// </summary>
        private const int MetadataScanDepth = 14;

        /// <summary>
        /// Separators are tried in this order when inferring how example names split. The first one
        /// that splits any example into exactly one part per segment wins, so "_" is preferred over
        /// "-" when both would fit.
        /// </summary>
        private static readonly string[] DelimiterCandidates = { "_", "-", ".", " ", "" };

        // ------------------------------------------------------------------
        // Entry point
        // ------------------------------------------------------------------
        public NamingSchemaSet ReadWorkbook(string filePath)
        {
            var set = new NamingSchemaSet { SourceFile = filePath };

            // The workbook is disposed at the end of this block, so every cell read by the parsers
            // must happen inside it.
            using (var wb = new XLWorkbook(filePath))
            {
                foreach (var ws in wb.Worksheets)
                {
                    NamingSchema schema = null;
                    // A null result means the sheet is not a schema sheet. An exception instead
                    // records a warning and skips the sheet entirely, without trying it as a plan
                    // or lookup.
                    try { schema = ParseSchemaSheet(ws); }
                    catch (Exception ex)
                    {
                        // FirstLine keeps only the first line of the exception message, so each
                        // warning stays on one line.
                        set.Warnings.Add("Sheet '" + ws.Name + "': " + FirstLine(ex.Message));
                        continue;
                    }

                    if (schema != null)
                    {
                        // Target and disciplines are derived from the sheet name alone, after
                        // parsing has succeeded.
                        schema.Target = ClassifyTarget(ws.Name, schema);
                        schema.Disciplines = ClassifyDisciplines(ws.Name);
                        set.Schemas.Add(schema);
                        continue;
                    }

                    // Not a schema sheet: browser plan (e.g. VIEWS), else a lookup table.
                    try
                    {
                        // A failed plan parse is only logged and still falls through to lookup
                        // parsing. A successful one moves straight on to the next sheet.
                        var plan = ParseBrowserPlanSheet(ws);
                        if (plan != null) { set.BrowserPlans.Add(plan); continue; }
                    }
                    catch (Exception ex)
                    {
                        set.Warnings.Add("Sheet '" + ws.Name + "' (browser plan): " + FirstLine(ex.Message));
                    }

                    try
                    {
                        // A sheet that is neither a schema nor a plan may yield several lookup
                        // tables or none; an empty list adds nothing and raises no warning.
                        var lookups = ParseLookupSheet(ws);
                        foreach (var lk in lookups) set.Lookups.Add(lk);
                    }
                    catch (Exception ex)
                    {
                        set.Warnings.Add("Sheet '" + ws.Name + "' (lookup): " + FirstLine(ex.Message));
                    }
                }
            }

            // This must run after every sheet is read, because a schema sheet can point to a
            // lookup sheet that appears later in the workbook.
            ResolveSegmentLookups(set);

            // This is only a warning; the set is still returned with whatever plans and lookups
            // were found.
            if (set.Schemas.Count == 0)
                set.Warnings.Add("No schema-pattern sheets were found (expected metadata rows: Site, Building / Originator, Level, Type).");

            return set;
        }

        // ------------------------------------------------------------------
        // Schema-pattern sheets
        // ------------------------------------------------------------------
        private NamingSchema ParseSchemaSheet(IXLWorksheet ws)
        {
            // RangeUsed is null for an empty sheet, and then the sheet is not treated as a schema.
            var used = ws.RangeUsed();
            if (used == null) return null;

            int r1 = used.RangeAddress.FirstAddress.RowNumber;
            int r2 = used.RangeAddress.LastAddress.RowNumber;
            int maxCol = used.RangeAddress.LastAddress.ColumnNumber;

            int metaRow = FindMetadataHeaderRow(ws, r1, r2);
            if (metaRow < 0) return null;                       // not a schema sheet

            // The layout is positional. If the "Site" label sits in row 4, segment names come from
            // row 5, formats from row 6, and candidate values from row 7 downwards.
            int segRow = metaRow + 1;                            // abbreviations / key
            int exampleRow = metaRow + 2;                        // full words / example

            // Title is the first non-empty column-A text above the Site row; when there is none,
            // the sheet name is used.
            var schema = new NamingSchema
            {
                SourceSheet = ws.Name,
                Key = NormalizeKey(ws.Name),
                Title = FindTitle(ws, r1, metaRow - 1) ?? ws.Name,
            };

            // Segment spans are taken from the Site row itself, so a header merged across two
            // columns gives one segment whose second column holds the meanings.
            var columns = ResolveSegmentColumns(ws, metaRow, maxCol);
            int index = 0;
            foreach (var col in columns)
            {
                // Index is 1-based and follows left-to-right column order.
                index++;
                var seg = new NamingSegment
                {
                    Index = index,
                    Name = Clean(ws.Cell(segRow, col.Item1).GetString()),
                    Format = Clean(ws.Cell(exampleRow, col.Item1).GetString()),
                };
                if (string.IsNullOrWhiteSpace(seg.Name)) seg.Name = "Segment " + index;

                for (int r = exampleRow + 1; r <= r2; r++)
                {
                    // Value rows must have an empty column A. Rows labelled in column A are
                    // skipped here and are later offered as naming examples by
                    // DetectDelimiterAndExample.
                    if (!string.IsNullOrWhiteSpace(ws.Cell(r, 1).GetString())) continue;   // notes rows

                    string code = Clean(ws.Cell(r, col.Item1).GetString());
                    // A meaning is read only when the span is wider than one column, from its last
                    // column. For example, span (3,4) reads the code from column C and the meaning
                    // from column D.
                    string meaning = col.Item2 > col.Item1 ? Clean(ws.Cell(r, col.Item2).GetString()) : string.Empty;

                    if (string.IsNullOrWhiteSpace(code)) continue;

                    // Instructional text is not a code. It is collected as a hint, with several
                    // hints joined by ";", for ResolveSegmentLookups to match later.
                    if (LooksLikeLookupReference(code))
                    {
                        seg.LookupHint = string.IsNullOrWhiteSpace(seg.LookupHint) ? code : seg.LookupHint + ";" + code;
                    }
                    else
                    {
                        seg.Values.Add(new SegmentValue { Code = code, Meaning = meaning });
                    }
                }

                schema.Segments.Add(seg);
            }

            // With no segment headers the sheet is not a schema. Returning null lets ReadWorkbook
            // try it as a browser plan or lookup instead.
            if (schema.Segments.Count == 0) return null;

            // Runs last because matching examples needs the final segment count.
            DetectDelimiterAndExample(ws, schema, r1, r2, metaRow, exampleRow);
            return schema;
        }

        private int FindMetadataHeaderRow(IXLWorksheet ws, int start, int end)
        {
            // The upper bound keeps r+2 inside the used range. For example, start 1 and end 40
            // scan rows 1..15. A used range shorter than three rows is never scanned and gives -1.
            int lastScan = Math.Min(end - 2, start + MetadataScanDepth);
            for (int r = start; r <= lastScan; r++)
            {
                var h0 = Clean(ws.Cell(r, 1).GetString());
                // All three consecutive labels must match, so a lone "Site" cell elsewhere does
                // not count as a header.
                if (!StartsWith(h0, "Site")) continue;
                var h1 = Clean(ws.Cell(r + 1, 1).GetString()); if (!StartsWith(h1, "Building")) continue;
                var h2 = Clean(ws.Cell(r + 2, 1).GetString()); if (!StartsWith(h2, "Level")) continue;
                return r;
            }
            return -1;
        }

        private static bool StartsWith(string s, string token)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Trailing colons, spaces and tabs are removed before the case-insensitive prefix
            // test, so "site:" and "Site name" both match "Site".
            var t = s.TrimEnd(':', ' ', '\t').Trim();
            return t.StartsWith(token, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks the given header row across columns, returning (startColumn, endColumn) per
        /// logical segment. Because headers are normally merged across the segment's
        /// columns, a merged range means we are still inside the same segment.
        /// </summary>
        private List<Tuple<int, int>> ResolveSegmentColumns(IXLWorksheet ws, int segRow, int maxCol)
        {
            var list = new List<Tuple<int, int>>();
            // Scanning starts at column B because column A holds the row labels.
            int c = 2;
            while (c <= maxCol)
            {
                string v = Clean(ws.Cell(segRow, c).GetString());
                if (string.IsNullOrWhiteSpace(v)) { c++; continue; }

                int start = c;
                int end = c;
                // Each non-empty header cell is checked against every merged range on the sheet.
                // The first range covering this cell sets the span.
                foreach (var mr in ws.MergedRanges)
                {
                    var ra = mr.RangeAddress;
                    if (ra.FirstAddress.RowNumber <= segRow && ra.LastAddress.RowNumber >= segRow &&
                        ra.FirstAddress.ColumnNumber <= c && ra.LastAddress.ColumnNumber >= c)
                    {
                        start = ra.FirstAddress.ColumnNumber;
                        end = ra.LastAddress.ColumnNumber;
                        break;
                    }
                }

                list.Add(Tuple.Create(start, end));
                // Jumps past the whole span. A header merged over C:E gives (3,5) and scanning
                // resumes at F. An unmerged header in D gives (4,4).
                c = end + 1;
            }
            return list;
        }

        private void DetectDelimiterAndExample(IXLWorksheet ws, NamingSchema schema,
                                               int start, int end, int metaRow, int exampleRow)
        {
            var exampleRows = new List<string>();

            // Every non-empty column-A text outside the three header rows becomes a candidate
            // example, including title rows above the header block.
            for (int r = start; r <= end; r++)
            {
                if (r >= metaRow && r <= exampleRow) continue;                       // header rows
                var label = Clean(ws.Cell(r, 1).GetString());
                if (string.IsNullOrWhiteSpace(label)) continue;                      // free-text notes
                exampleRows.Add(label);
            }

            // The delimiter loop is outermost, so delimiter priority outranks row order: a later
            // row that splits on "_" beats an earlier row that splits on "-".
            foreach (var delim in DelimiterCandidates)
            {
                foreach (var er in exampleRows)
                {
                    var parts = er.Split(new[] { delim }, StringSplitOptions.None);
                    // A candidate needs exactly one part per segment and no blank part. With four
                    // segments, "AB_01_L2_X" matches "_", but "AB__01_L2" is rejected because of
                    // its empty part.
                    if (parts.Length == schema.Segments.Count && !parts.Any(p => p.Trim().Length == 0))
                    {
                        schema.Separator = delim;
                        schema.Example = er;
                        return;
                    }
                }
            }

            // No clean match -> fall back to the first example holding the default separator.
            schema.Separator = "_";
            // With no exact fit, the separator is forced to "_" and the first example containing
            // an underscore is kept, together with a warning.
            var fallback = exampleRows.FirstOrDefault(e => e.Contains("_"));
            if (fallback != null)
            {
                schema.Example = fallback;
                schema.Warnings.Add("Naming example '" + fallback + "' splits into " +
                                    fallback.Split('-').Length + " parts instead of " +
                                    schema.Segments.Count + " segments; verify the delimiter.");
            }
            else
            {
                schema.Warnings.Add("No naming example was found below the segment table.");
            }
        }

        private static bool LooksLikeLookupReference(string code)
        {
            // Returns true for text that describes a value rather than being one. This covers "See
            // ...", "Match company...", "Name of...", anything containing "as specified" or "<",
            // and the exact words TBD, Project and Company.
            if (string.IsNullOrWhiteSpace(code)) return false;
            var c = code.Trim();
            if (c.StartsWith("See ", StringComparison.OrdinalIgnoreCase)) return true;
            if (c.StartsWith("Match company", StringComparison.OrdinalIgnoreCase)) return true;
            if (c.StartsWith("Name of", StringComparison.OrdinalIgnoreCase)) return true;
            if (c.IndexOf("as specified", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (c.Contains("<")) return true;
            if (string.Equals(c, "TBD", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(c, "Project", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(c, "Company", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ------------------------------------------------------------------
        // Browser plan sheets: a 4-level organisation driven by MERGED
        // category cells. We scan the data rows, forward-fill the category
        // cells, and keep only rows that carry a view/sheet name - a category
        // row is a divider, not a browser entry.
        // ------------------------------------------------------------------
        private BrowserPlan ParseBrowserPlanSheet(IXLWorksheet ws)
        {
            var used = ws.RangeUsed();
            if (used == null) return null;
            int rowA = used.RangeAddress.FirstAddress.RowNumber;
            int rowB = used.RangeAddress.LastAddress.RowNumber;
            int colMax = used.RangeAddress.LastAddress.ColumnNumber;

            // Locate the header row: near the top, with "Name" among its cells.
            int headerRow = -1;
            // Only the first nine rows of the used range are searched. The headerRow test in the
            // outer condition stops the loop after the first row containing "Name" in any cell.
            for (int r = rowA; headerRow < 0 && r <= Math.Min(rowB, rowA + 8); r++)
                for (int ci = 1; ci <= colMax; ci++)
                    if (Clean(ws.Cell(r, ci).GetString()).IndexOf("Name", StringComparison.OrdinalIgnoreCase) >= 0)
                    { headerRow = r; break; }
            if (headerRow < 0) return null;

            int hMajor = FindHeader(ws, headerRow, colMax, "Major", "Name");
            int hMinor = FindHeader(ws, headerRow, colMax, "Minor");
            int hSub = FindHeader(ws, headerRow, colMax, "SubMinor", "Submin");
            int hName = FindHeader(ws, headerRow, colMax, "Sheet/View Name");
            int hNotes = FindHeader(ws, headerRow, colMax, "Note");
            // Without a "Sheet/View Name" column the sheet is not a plan, and ReadWorkbook falls
            // through to lookup parsing.
            if (hName < 0) return null;
            if (hMajor == hName) hMajor = -1;                    // no separate major group column
            if (hMinor == hSub) hMinor = -1;                     // single vertical heading

            var plan = new BrowserPlan
            {
                SourceSheet = ws.Name,
                Title = FindTitle(ws, rowA, headerRow - 1) ?? ws.Name,
                Discipline = InferDisciplineFromName(ws.Name),
            };

            // merged cell -> top-left value, laid out over a row-major grid
            var mergeOf = new Dictionary<long, string>();
            // Every cell of every merged range is mapped to the cleaned text of its top-left cell,
            // so merged category cells read the same on every row they cover.
            foreach (var mr in ws.MergedRanges)
            {
                var ra = mr.RangeAddress;
                string v = Clean(ws.Cell(ra.FirstAddress.RowNumber, ra.FirstAddress.ColumnNumber).GetString());
                for (int rr = ra.FirstAddress.RowNumber; rr <= ra.LastAddress.RowNumber; rr++)
                    for (int cc = ra.FirstAddress.ColumnNumber; cc <= ra.LastAddress.ColumnNumber; cc++)
                        mergeOf[((long)rr << 20) | (uint)cc] = v;
            }
            // A missing column index (-1) yields empty text, so absent grouping levels simply stay
            // empty.
            Func<int, int, string> At = (rr, ci) =>
            {
                if (ci <= 0) return string.Empty;
                string mg;
                if (mergeOf.TryGetValue(((long)rr << 20) | (uint)ci, out mg)) return mg ?? string.Empty;
                return Clean(ws.Cell(rr, ci).GetString());
            };

            // Each level keeps its last non-empty value until a later row replaces it. Levels are
            // never cleared, so a new major group keeps the previous minor until that is
            // overwritten too.
            string curMajor = string.Empty, curMinor = string.Empty, curSub = string.Empty;
            var abbr = new StringBuilder();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int r = headerRow + 1; r <= rowB; r++)
            {
                string major = At(r, hMajor);
                if (major.Length > 0) curMajor = major;
                string minor = At(r, hMinor);
                if (minor.Length > 0) curMinor = minor;
                string sub = At(r, hSub);
                if (sub.Length > 0) curSub = sub;

                // Free-text notes in the notes column hold the abbreviation
                // definitions. Collect them for parsing below.
                if (hNotes > 0)
                {
                    // Notes are read raw rather than through Clean so their line breaks survive;
                    // ParseAbbreviationNotes splits on those breaks.
                    string n = ws.Cell(r, hNotes).GetString();
                    if (!string.IsNullOrWhiteSpace(n)) abbr.Append('\n').Append(n);
                }

                string viewName = At(r, hName);
                if (viewName.Length == 0) continue;            // a category row, not an entry
                // A row whose name repeats the current sub-minor heading is treated as that
                // heading, not as an entry.
                if (curSub.Length > 0 && curSub.Equals(viewName, StringComparison.OrdinalIgnoreCase)) continue;

                // Deduplication covers the full path, so the same view name under different groups
                // is still kept, while exact repeats are dropped regardless of case.
                string key = curMajor + "\u241f" + curMinor + "\u241f" + curSub + "\u241f" + viewName;
                if (!seen.Add(key)) continue;

                plan.Rows.Add(new BrowserPlanRow
                {
                    MajorGroup = curMajor,
                    MinorGroup = curMinor,
                    SubMinorGroup = curSub,
                    ViewName = viewName,
                });
            }

            // Notes from all rows are parsed once, after the loop.
            plan.Abbreviations = ParseAbbreviationNotes(abbr.ToString());

            // A plan with no entries returns null, so the sheet is then tried as a lookup table.
            return plan.Rows.Count > 0 ? plan : null;
        }

        /// <summary>
        /// Pulls TOKEN -&gt; term pairs out of free-text notes of the form
        /// "ARCH - Architectural". Each line is matched against an anchored
        /// pattern first; if nothing matches, falls back to a loose inline scan
        /// for notes written as "ALGA = alignment grid, DONK = donkey view".
        /// </summary>
        private static List<SegmentValue> ParseAbbreviationNotes(string text)
        {
            var result = new List<SegmentValue>();
            if (string.IsNullOrWhiteSpace(text)) return result;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The token must start with a letter and be at most eight letters, digits, "&" or
                // "/". It is followed by a dash, en dash, em dash, colon or equals sign, then a
                // meaning starting with a letter and at least three characters long, ending at the
                // first period, semicolon or comma. "ARCH - Architectural, see note" gives ARCH
                // and Architectural.
                var anchored = Regex.Match(line,
                    @"^\s*([A-Za-z][A-Za-z0-9&/]{0,7})\s*[-\u2013\u2014:=]\s*([A-Za-z][^.;,]{2,})");
                if (!anchored.Success) continue;
                string tok = Clean(anchored.Groups[1].Value);
                string mean = Clean(anchored.Groups[2].Value).TrimEnd(',', ';', '.', '-').Trim();
                // The first definition of a token wins, compared case-insensitively.
                if (tok.Length == 0 || !seen.Add(tok)) continue;
                result.Add(new SegmentValue { Code = tok, Meaning = mean });
            }

            // Runs only when no line matched the anchored pattern. It scans the whole text for
            // uppercase tokens of two to eight characters anywhere, ending each meaning at the
            // nearest comma, semicolon, line break or end of text. "ALGA = alignment grid, DONK =
            // donkey view" yields two pairs.
            if (result.Count == 0)
            {
                foreach (Match m in Regex.Matches(text,
                        @"([A-Z][A-Z0-9]{1,7})\s*[-–—=:]\s*([A-Za-z][^,;\r\n]{2,}?)(?=,|;|\r|\n|$)",
                        RegexOptions.Singleline))
                {
                    string tok = m.Groups[1].Value.Trim();
                    string mean = Clean(m.Groups[2].Value).TrimEnd(',', ';', '.', '-').Trim();
                    if (tok.Length == 0 || !seen.Add(tok)) continue;
                    result.Add(new SegmentValue { Code = tok, Meaning = mean });
                }
            }

            return result;
        }

        /// <summary>
        /// Maps a sheet name onto the discipline it catalogues, so a
        /// standard's views can be matched against the project browser.
        /// The first matching keyword wins.
        /// </summary>
        private static string InferDisciplineFromName(string sheetName)
        {
            // Returns a single discipline or empty text, checking keywords in the order shown;
            // "STRUCT ARCH" therefore gives Architectural.
            string u = (sheetName ?? string.Empty).ToUpperInvariant();
            if (u.Contains("ARCH")) return "Architectural";
            if (u.Contains("INTERIOR")) return "Interior Design";
            if (u.Contains("MECHANICAL")) return "Mechanical";
            if (u.Contains("STRUCT")) return "Structural";
            return string.Empty;
        }

        private int FindHeader(IXLWorksheet ws, int row, int maxCol, params string[] wanted)
        {
            // Columns are scanned left to right from column 1, and every wanted word is tested per
            // column, so column position outranks the order of the wanted words.
            for (int ci = 1; ci <= maxCol; ci++)
            {
                string h = Clean(ws.Cell(row, ci).GetString());
                if (h.Length == 0) continue;
                foreach (var w in wanted)
                    if (h.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return ci;
            }
            return -1;
        }

        // ------------------------------------------------------------------
        // Lookup vocabulary sheets
        // ------------------------------------------------------------------
        private List<LookupTable> ParseLookupSheet(IXLWorksheet ws)
        {
            var result = new List<LookupTable>();
            var used = ws.RangeUsed();
            if (used == null) return result;

            int r1 = used.RangeAddress.FirstAddress.RowNumber;
            int r2 = used.RangeAddress.LastAddress.RowNumber;
            int c1 = used.RangeAddress.FirstAddress.ColumnNumber;
            int c2 = used.RangeAddress.LastAddress.ColumnNumber;

            // Header row: first row inside the used range with the most non-empty cells.
            int headerRow = -1;
            // Starting at 1 means a header row needs at least two non-empty cells. The strict
            // comparison lets the earliest of equally full rows win, and only the first seven rows
            // are considered.
            var bestNonEmpty = 1;
            for (int r = r1; r <= Math.Min(r2, r1 + 6); r++)
            {
                int cnt = 0;
                for (int c = c1; c <= c2; c++)
                    if (!string.IsNullOrWhiteSpace(ws.Cell(r, c).GetString())) cnt++;
                if (cnt > bestNonEmpty) { bestNonEmpty = cnt; headerRow = r; }
            }
            if (headerRow < 0) return result;

            // Primary recognised layout: Group | Description | Code/Name
            for (int col = c1; col <= c2; col++)
            {
                string header = Clean(ws.Cell(headerRow, col).GetString());
                if (string.IsNullOrWhiteSpace(header)) continue;

                // Every header containing "Code" or "Name" starts its own table, so one sheet can
                // produce several tables.
                bool isCodeCol =
                    header.IndexOf("Code", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    header.IndexOf("Name", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isCodeCol) continue;
                if (col == c1) continue;                      // need a description column to the left

                // The description is the column directly to the left of the code column; the group
                // column, when inside the used range, is the one left of that.
                int groupCol = col - 1;

                int groupCol2 = groupCol - 1;
                var tbl = new LookupTable
                {
                    SourceSheet = ws.Name,
                    Name = ws.Name + " - " + header,
                    CodeHeader = header,
                    MeaningHeader = Clean(ws.Cell(headerRow, groupCol).GetString()),
                };
                if (groupCol2 >= c1)
                    tbl.GroupHeader = Clean(ws.Cell(headerRow, groupCol2).GetString());

                string lastGroup = string.Empty;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int r = headerRow + 1; r <= r2; r++)
                {
                    if (groupCol2 >= c1)
                    {
                        var g = Clean(ws.Cell(r, groupCol2).GetString());
                        // Group text is carried forward, so rows under a merged group cell, which
                        // read as empty below its first row, keep that group.
                        if (!string.IsNullOrWhiteSpace(g)) lastGroup = g;        // forward-fill merged group cells
                    }

                    var code = Clean(ws.Cell(r, col).GetString());
                    var desc = Clean(ws.Cell(r, groupCol).GetString());
                    if (string.IsNullOrWhiteSpace(code)) continue;
                    // Codes longer than 12 characters, or containing words such as "error" or
                    // "description", are treated as stray text rather than codes.
                    if (code.Length > 12) continue;                               // skip stray prose
                    if (Regex.IsMatch(code, @"incomplete|error|description", RegexOptions.IgnoreCase)) continue;
                    if (!seen.Add(code)) continue;

                    tbl.Values.Add(new SegmentValue { Code = code, Meaning = desc });
                    // Groups stays parallel to Values: entry i of each describes the same row.
                    tbl.Groups.Add(lastGroup);
                }

                // A table is kept only with at least three codes, at least half of them with a
                // meaning. With 5 codes, 3 meanings pass (6 >= 5) but 2 fail (4 < 5).
                if (tbl.Values.Count >= 3 &&
                    tbl.Values.Count(v => !string.IsNullOrWhiteSpace(v.Meaning)) * 2 >= tbl.Values.Count)
                    result.Add(tbl);
            }

            // Fallback: attribute tables (Code in one column, value in the one before).
            if (result.Count == 0)
            {
                // headerRow is valid here because the method returned early when none was found.
                var fallback = ParseKeyValueLookup(ws, headerRow, r1, r2, c1, c2);
                if (fallback != null) result.Add(fallback);
            }

            return result;
        }

        private LookupTable ParseKeyValueLookup(IXLWorksheet ws, int headerRow, int r1, int r2, int c1, int c2)
        {
            // Column pairs are tried from the right; the code is in column c and the meaning in
            // c-1. The first pair that qualifies is returned.
            for (int c = c2; c > c1; c--)
            {
                var codes = new List<string>();
                var meanings = new List<string>();

                for (int r = headerRow + 1; r <= r2; r++)
                {
                    var a = Clean(ws.Cell(r, c).GetString());
                    var b = Clean(ws.Cell(r, c - 1).GetString());
                    if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) continue;
                    codes.Add(a); meanings.Add(b);
                }

                // A pair qualifies with at least 8 complete rows, at least 80% of codes purely
                // digits, and at most half of the meanings purely digits. With 10 rows, at least 8
                // numeric codes and at most 5 numeric meanings are needed.
                if (codes.Count >= 8 &&
                    codes.Count(x => Regex.IsMatch(x, @"^\d+$")) * 5 >= codes.Count * 4 &&
                    meanings.Count(m => Regex.IsMatch(m, @"^\d+$")) * 2 <= meanings.Count)
                {
                    string nm = string.Empty;
                    // The table name is the first non-empty text in the first used column above
                    // the header row, or the sheet name when there is none.
                    for (int r = r1; r < headerRow && r <= r2; r++)
                    {
                        var t = Clean(ws.Cell(r, c1).GetString());
                        if (!string.IsNullOrWhiteSpace(t)) { nm = t; break; }
                    }

                    var tbl = new LookupTable
                    {
                        SourceSheet = ws.Name,
                        Name = string.IsNullOrWhiteSpace(nm) ? ws.Name : nm,
                        CodeHeader = Clean(ws.Cell(headerRow, c).GetString()),
                        MeaningHeader = Clean(ws.Cell(headerRow, c - 1).GetString()),
                    };

                    var seenK = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < codes.Count; i++)
                    {
                        // Only the first occurrence of a code is kept, and Groups gets an empty
                        // entry for each value to stay parallel to Values.
                        if (!seenK.Add(codes[i])) continue;
                        tbl.Values.Add(new SegmentValue { Code = codes[i], Meaning = meanings[i] });
                        tbl.Groups.Add(string.Empty);
                    }
                    return tbl;
                }
            }
            return null;
        }

        // ------------------------------------------------------------------
        // Cross-link free-text "See X" hints to actual lookup tables.
        // ------------------------------------------------------------------
        private void ResolveSegmentLookups(NamingSchemaSet set)
        {
            foreach (var schema in set.Schemas)
            foreach (var seg in schema.Segments)
            {
                // Only segments that carry a hint and have no vocabulary yet are linked.
                if (string.IsNullOrWhiteSpace(seg.LookupHint)) continue;
                if (seg.HasVocabulary) continue;

                // The hint text is tried first; only when it matches nothing is the segment name
                // used instead.
                var bestMatch = MatchLookupByHint(set, seg.LookupHint)
                                ?? MatchLookupByHint(set, seg.Name);
                if (bestMatch != null)
                {
                    seg.LookupTable = bestMatch.Name;
                    // The matched table's values are appended to the segment's own list, and its
                    // name is recorded on the segment.
                    seg.Values.AddRange(bestMatch.Values);
                }
            }
        }

        private LookupTable MatchLookupByHint(NamingSchemaSet set, string hint)
        {
            if (string.IsNullOrWhiteSpace(hint)) return null;
            var tokens = ExtractTokens(hint);
            if (tokens.Count == 0) return null;

            LookupTable best = null;
            int bestScore = 0;
            foreach (var lk in set.Lookups)
            {
                var target = ExtractTokens(lk.Name + " " + lk.CodeHeader + " " + lk.MeaningHeader);
                // The score counts hint words found among the table's name and header words. The
                // highest score wins, and on a tie the earlier table is kept. For example, "See
                // Discipline sheet" reduces to {Discipline}, which scores 1 against "Codes -
                // Discipline Code".
                int score = tokens.Count(t => target.Contains(t));
                if (score > bestScore) { bestScore = score; best = lk; }
            }
            return bestScore >= 1 ? best : null;
        }

        private static HashSet<string> ExtractTokens(string s)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(s)) return set;
            // Only runs of letters count as words, so digits and punctuation separate tokens. The
            // filler words below are dropped case-insensitively.
            foreach (Match m in Regex.Matches(s, @"[A-Za-z]+"))
            {
                var t = m.Value;
                if (t.Equals("See", StringComparison.OrdinalIgnoreCase) ||
                    t.Equals("sheet", StringComparison.OrdinalIgnoreCase) ||
                    t.Equals("as", StringComparison.OrdinalIgnoreCase) ||
                    t.Equals("specified", StringComparison.OrdinalIgnoreCase))
                    continue;
                set.Add(t);
            }
            return set;
        }

        // ------------------------------------------------------------------
        // Target / discipline inference from sheet name.
        // ------------------------------------------------------------------
        public static SchemaTarget ClassifyTarget(string sheetName, NamingSchema schema)
        {
            // The first matching substring in this fixed order wins. "Worksets by level" gives
            // Worksets, "View Templates" gives ViewTemplates because the template test comes
            // before "view", and "Sheet types" gives Sheets.
            var name = (sheetName ?? string.Empty).ToLowerInvariant();
            if (name.Contains("work")) return SchemaTarget.Worksets;
            if (name.Contains("level")) return SchemaTarget.Levels;
            if (name.Contains("annot")) return SchemaTarget.Annotations;
            if (name.Contains("view template") || name.Contains("_tem") || name.Contains("template")) return SchemaTarget.ViewTemplates;
            if (name.Contains("view")) return SchemaTarget.Views;
            if (name.Contains("sheet")) return SchemaTarget.Sheets;
            if (name.Contains("material")) return SchemaTarget.Materials;
            if (name.Contains("type")) return SchemaTarget.Types;
            if (name.Contains("familia") || name.Contains("families")) return SchemaTarget.Families;
            if (name.Contains("model file") || name.Contains("fitxer")) return SchemaTarget.ModelFiles;

            if (name.Contains("family") || name.Contains("families")) return SchemaTarget.Families;

            return SchemaTarget.Unassigned;
        }

        public static string ClassifyDisciplines(string sheetName)
        {
            var name = (sheetName ?? string.Empty).ToLowerInvariant();
            var list = new List<string>();
            // The branches are exclusive: a name matching the architecture terms never also gets
            // Structural. Interior Design and Structural Analysis are only added alongside their
            // parent. "Arch Interior" gives "Architectural, Interior Design", "Interior Views"
            // gives empty text.
            if (name.Contains("arch") || name.Contains("elev") || name.Contains("facade"))
            {
                list.Add("Architectural");
                if (name.Contains("interior")) list.Add("Interior Design");
            }
            else if (name.Contains("struct") || name.Contains("foundation") || name.Contains("reinforc"))
            {
                list.Add("Structural");
                if (name.Contains("analy")) list.Add("Structural Analysis");
            }
            else if (name.Contains("mechanical"))
            {
                list.Add("Mechanical");
            }
            return string.Join(", ", list.Distinct());
        }

        // ------------------------------------------------------------------
        // Utilities
        // ------------------------------------------------------------------
        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Collapses each run of line breaks to one space and trims, so "Site\r\nCode " becomes
            // "Site Code". Null becomes empty text.
            return Regex.Replace(s, @"[\r\n]+", " ").Trim();
        }

        private static string FindTitle(IXLWorksheet ws, int start, int end)
        {
            // Returns the first non-empty column-A cell in the range. When the header is the first
            // used row, end is below start, so the result is null and callers use the sheet name.
            for (int r = start; r <= end && r > 0; r++)
            {
                var v = Clean(ws.Cell(r, 1).GetString());
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            return null;
        }

        public static string NormalizeKey(string name)
        {
            // Stable, enum-safe identifier derived from the sheet name.
            var s = Clean(name).ToUpperInvariant();
            // Each run of other characters becomes one underscore, trimmed from the ends; "Views -
            // Arch (2)" becomes "VIEWS_ARCH_2". A name with no letters or digits gives "SHEET".
            s = Regex.Replace(s, @"[^A-Z0-9]+", "_").Trim('_');
            return s.Length == 0 ? "SHEET" : s;
        }

        private static string FirstLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Keeps the text before the first carriage return or line feed, trimmed; a message
            // without line breaks is returned whole.
            int i = s.IndexOfAny(new[] { '\r', '\n' });
            return (i < 0 ? s : s.Substring(0, i)).Trim();
        }
    }
}
