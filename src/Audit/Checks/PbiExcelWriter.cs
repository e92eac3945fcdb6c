/*
 * Turns a PbiRun into a five-sheet ClosedXML workbook: a one-row Audit summary, one row per check,
 * one per element, one per location, and a Field/Value meta sheet. Each sheet has its header names
 * in row 1 and its data from row 2 on, with every value written as a text cell and null values
 * left blank. Check keys are written as name-based GUIDs, so a key gives the same check_id on
 * Audit_Checks and Audit_Elements and the two sheets can be joined. BuildFileName builds a
 * timestamped name for the target path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Resources;
using ClosedXML.Excel;
using PELBEZA.Models;

namespace Audit.Checks
{
    /// <summary>Writes the five-sheet workbook.</summary>
    public static class PbiExcelWriter
    {
        /// <summary>
        /// ExportTag fills the export_source column of the summary row, and SchemaVersion fills the
        /// format_version row of the meta sheet.
        /// </summary>
        public const string ExportTag     = "PELBEZA_PowerBiExport";
        public const int    SchemaVersion = 1;

        /// <summary>
        /// Each header array fixes the column order, and the writer for its sheet passes values in
        /// the same positions, so adding a column means changing both.
        /// </summary>
        public static readonly string[] SummaryHeaders =
        {
            "run_date", "skp_file", "export_source", "check_set_name", "source_type",
            "check_set_description", "result", "score", "pass_count", "warning_count",
            "fail_count", "error_count", "not_run_count",
        };
        public static readonly string[] ChecksHeaders =
        {
            "skp_file", "check_id", "check_name", "description", "result", "failures",
            "message", "error", "objects_checked", "threshold", "duration_sec", StringTable.GetCachedString4403(), "source", "group",
        };
        public static readonly string[] ElementsHeaders =
        {
            "check_id", "element_id", "category", "family", "type", "name", "value",
            "count", "skp_file", "UniqueId", "Level", "Workset", "found", "expected",
        };
        public static readonly string[] LocationsHeaders =
        {
            "file", "role", "link_instance_id", "link_name", "location_name",
            "is_current", "eastwest_ft", "northsouth_ft", "elevation_ft",
            "angle_to_true_north_rad", "matches_host", "offset_mm", "rotation_offset_deg",
        };

        /// <summary>
        /// The en-US culture keeps the file-name timestamp, the meta dates and the integers
        /// independent of the machine's culture settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.GetCultureInfo("en-US");

        public static void WriteWorkbook(PbiRun run, string path)
        {
            if (run == null) throw new ArgumentNullException(nameof(run));

            // Null keys are grouped with empty ones, so a null and an empty key, or two nulls,
            // count as duplicates. This runs before the workbook is created, so a failure here
            // writes nothing.
            List<string> dupes = run.Checks.GroupBy(c => c.Key ?? "").Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (dupes.Count > 0) throw new InvalidOperationException("Duplicate check_id values: " + string.Join(", ", dupes));

            using (XLWorkbook wb = new XLWorkbook())
            {
                WriteAudit(wb.Worksheets.Add("Audit"), run);
                WriteAuditChecks(wb.Worksheets.Add("Audit_Checks"), run);
                WriteAuditElements(wb.Worksheets.Add("Audit_Elements"), run);
                WriteAuditLocations(wb.Worksheets.Add("Audit_Locations"), run);
                WriteAuditMeta(wb.Worksheets.Add("Audit_Meta"), run);
                // SaveAs runs only after all five sheets are filled, so an exception in any sheet
                // writer is thrown before anything is saved.
                wb.SaveAs(path);
            }
        }

        /// <summary>File name for an export: <c>&lt;title&gt;_PELBEZA_YYYYMMDD_HHMM.xlsx</c>.</summary>
        public static string BuildFileName(string workbookNameBase, DateTime when)
        {
            // Blank input falls back to the default base. The name is trimmed before the extension
            // test, so "Plan.xlsx " also loses its extension, and ".XLSX" matches because the test
            // ignores case.
            string baseName = string.IsNullOrWhiteSpace(workbookNameBase) ? "MC_Validation_Checks" : workbookNameBase.Trim();
            if (baseName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                baseName = baseName.Substring(0, baseName.Length - ".xlsx".Length);
            // Each character that is invalid in a file name becomes '_', so "Site/Plan" becomes
            // "Site_Plan".
            foreach (char ch in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(ch, '_');
            return baseName + "_PELBEZA_" + when.ToString("yyyyMMdd_HHmm", Inv) + ".xlsx";
        }

        // ---- sheets ---------------------------------------------------------------------------

        private static void WriteAudit(IXLWorksheet ws, PbiRun run)
        {
            HeaderRow(ws, SummaryHeaders);
            PbiFileRow f = run.File;

            // Results are matched as exact, case-sensitive strings, and a result with any other
            // text counts in none of these totals.
            int pass  = run.Checks.Count(c => c.Result == "Pass");
            int warn  = run.Checks.Count(c => c.Result == "NotRun");
            int fail  = run.Checks.Count(c => c.Result == "Fail");
            int error = run.Checks.Count(c => c.Result == "Error");
            int notrun= run.Checks.Count(c => c.Result == "Skipped");

            int total = pass + fail;
            // The score rounds half away from zero: pass 3 and fail 1 give 75, and pass 1 and fail
            // 7 give 12.5, which becomes 13. When total is zero the score is 0, which avoids
            // dividing by zero.
            int score = total == 0 ? 0 : (int)Math.Round(100.0 * pass / total, MidpointRounding.AwayFromZero);
            // Only a Fail or an Error result turns the summary to Fail; every other result leaves
            // it Pass.
            string result = fail > 0 || error > 0 ? "Fail" : "Pass";

            WriteRow(ws, 2, new[]
            {
                Formatting.FormatDate(f.ReportDateLocal), f.RevitFile, ExportTag, f.CheckSetTitle, "Audit",
                f.CheckSetDescription, result, Integer(score), Integer(pass), Integer(warn),
                Integer(fail), Integer(error), Integer(notrun),
            });
        }

        private static void WriteAuditChecks(IXLWorksheet ws, PbiRun run)
        {
            HeaderRow(ws, ChecksHeaders);
            int r = 2;
            foreach (PbiCheck c in run.Checks)
            {
                // The check_id column holds the GUID derived from the key, not the key itself; the
                // raw key is written in a later column.
                WriteRow(ws, r++, new[]
                {
                    run.File.RevitFile, DeterministicGuid.ComputeNameBasedGuid(c.Key), c.Name, c.Description, c.Result, c.FailureMessage,
                    c.ResultMessage, c.Error, Number(c.Count), c.Goal.HasValue ? Number(c.Goal.Value) : null,
                    c.Checked.HasValue ? Number(c.Checked.Value) : null, c.Key, c.Source, c.Group,
                });
            }
        }

        private static void WriteAuditElements(IXLWorksheet ws, PbiRun run)
        {
            HeaderRow(ws, ElementsHeaders);
            // Caches the GUID for each check key, so each distinct key is hashed once however many
            // element rows share it. The ordinal comparer keeps keys that differ only in case
            // apart.
            Dictionary<string, string> keys = new Dictionary<string, string>(StringComparer.Ordinal);
            int r = 2;
            foreach (PbiElement e in run.Elements)
            {
                string ckey;
                if (!keys.TryGetValue(e.CheckKey ?? "", out ckey)) keys[e.CheckKey ?? ""] = ckey = DeterministicGuid.ComputeNameBasedGuid(e.CheckKey);
                // An element id of 0 leaves element_id blank; any other id is written with
                // culture-independent digits.
                WriteRow(ws, r++, new[]
                {
                    ckey, e.ElementId == 0 ? null : e.ElementId.ToString(Inv), e.Category, e.Family, e.Type, e.Name,
                    e.Value, Integer(e.Count), run.File.RevitFile, e.UniqueId, e.Level, e.Workset, e.Found, e.Expected,
                });
            }
        }

        private static void WriteAuditLocations(IXLWorksheet ws, PbiRun run)
        {
            HeaderRow(ws, LocationsHeaders);
            int r = 2;
            foreach (PbiLocation l in run.Locations)
            {
                // Booleans are written as the text TRUE or FALSE, and a MatchesHost with no value
                // leaves matches_host blank rather than writing FALSE.
                WriteRow(ws, r++, new[]
                {
                    l.File, l.Role, l.LinkInstanceId, l.LinkName, l.Location,
                    l.IsCurrent ? "TRUE" : "FALSE", Number(l.EastWest), Number(l.NorthSouth), Number(l.Elevation),
                    Number(l.AngleToTrueNorth), l.MatchesHost.HasValue ? (l.MatchesHost.Value ? "TRUE" : "FALSE") : null,
                    Number(l.OffsetMm), Number(l.RotationOffsetDeg),
                });
            }
        }

        private static void WriteAuditMeta(IXLWorksheet ws, PbiRun run)
        {
            HeaderRow(ws, new[] { "Field", "Value" });
            PbiMeta m = run.Meta;

            // Each pair becomes one row, with the field name in column A and the value in column
            // B. Dates use the round-trip "o" format, and the loop below starts at row 2, under
            // the header.
            string[][] fields =
            {
                new[] { StringTable.StringAt4372(), StringTable.StringAt4373() },
                new[] { "format_version", SchemaVersion.ToString(Inv) },
                new[] { "model_key", m.ModelKey },
                new[] { "model_title", m.ModelTitle },
                new[] { "run_at_utc", m.RunAtUtc.ToString("o", Inv) },
                new[] { "run_at_local", m.RunAtLocal.ToString("o", Inv) },
                new[] { "addin_version", m.AddinVersion },
                new[] { "ruleset", m.Ruleset },
                new[] { "partial", m.Partial ? "TRUE" : "FALSE" },
                new[] { "revit_version", m.RevitVersion },
                new[] { "sample", m.Sample ? "TRUE" : "FALSE" },
            };

            for (int i = 0; i < fields.Length; i++) WriteRow(ws, i + 2, fields[i][0], fields[i][1]);
        }

        // ---- helpers ------------------------------------------------------------------------

        private static void HeaderRow(IXLWorksheet ws, string[] headers)
        {
            // ClosedXML numbers rows and columns from 1, so headers go in row 1 and column c + 1.
            for (int c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).SetValue(headers[c]);
        }

        private static void WriteRow(IXLWorksheet ws, int row, params string[] values)
        {
            for (int c = 0; c < values.Length; c++)
            {
                // A null value skips the cell entirely, so it stays empty and never gets the text
                // format.
                if (values[c] == null) continue;
                IXLCell cell = ws.Cell(row, c + 1);
                cell.SetValue(values[c]);
                // Sets the Excel text number format "@" on each written cell, so every value,
                // including counts and scores, is typed as text.
                cell.Style.NumberFormat.Format = "@";
            }
        }

        private static string Integer(int v) { return v.ToString(Inv); }
        /// <summary>
        /// A null number yields null, so its cell is left blank; other values are formatted by
        /// Formatting.FormatNumber.
        /// </summary>
        private static string Number(double? v) { return v.HasValue ? Formatting.FormatNumber(v.Value) : null; }
    }
}
