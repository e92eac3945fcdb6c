/*
 * Reads measurements straight from the open Revit document and writes each into an
 * AuditSectionWriter. The measurements cover file size (local path first, then the newest cached
 * copy of a cloud model), application version, project information parameters, project base point
 * and survey point values, user worksets and element counts. Each Report or Count method stands
 * alone with the AuditContext and a writer: it sets a count override, adds rows through
 * AuditRowFactory or a message or note, and marks the section skipped when the data cannot be
 * read. Loops over cached elements poll ctx.Cancelled and ctx.OverBudget and abandon the section
 * as skipped. BuiltInChecks and IndexByKey build the ordered check list and a lookup by key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;
using WallSplitting;

namespace Audit.Checks
{
    // Measurement checks read straight from the model: file size, version,
    // project information, base / survey points, worksets and element counts.
    public static class AuditChecks3
    {
        /// <summary>
        /// Revit stores lengths internally in feet, and one foot is exactly 304.8 mm, so a point 10
        /// ft east reports 3048 mm.
        /// </summary>
        private const double FeetToMm = 304.8;

        /// <summary>
        /// Every numeric ToString in this class passes this culture, so the report text does not
        /// follow the machine's locale.
        /// </summary>
        private static readonly CultureInfo FormatCulture = CultureInfo.GetCultureInfo(StringTable.StringAt4288());

        // Model categories left out of the model element count.
        private static readonly long[] ExcludedCategoryIds = new long[] { -2001352L, -2000500L, -2001271L, -2001272L, -2000700L };

        // ── File size ───────────────────────────────────────────────────────
        // Size of the local file, or of the newest published cache copy of a
        // cloud model. A negative size means the size could not be read; the
        // message then explains why.
        public static void ReportFileSize(AuditContext ctx, AuditSectionWriter finding)
        {
            // modelPath carries the note to show on success, or the reason for skipping when the
            // size is negative.
            long bytes = GetModelFileSize(ctx.Doc, out string modelPath);
            if (bytes < 0L)
            {
                finding.MarkSkipped(modelPath);
                return;
            }

            // The count is forced to zero because the result is a size, not a number of rows.
            finding.SetCountOverride(0);
            finding.SetResultMessage(Formatting.FormatMegabytes(bytes));
            if (!string.IsNullOrEmpty(modelPath))
                finding.AddNote(modelPath);
        }

        public static long GetModelFileSize(Document doc, out string modelPath)
        {
            // Starts null so that a size read from the local file adds no note in ReportFileSize.
            modelPath = null;
            var local = StringTable.FallbackText();
            // A null PathName, or one that throws, is replaced with the fallback text.
            try { local = doc.PathName ?? StringTable.FallbackText(); } catch { }
            try
            {
                // A non-empty local path that exists on disk gives its size directly; the cloud
                // lookup below runs only when this fails.
                if (local.Length > 0 && File.Exists(local))
                    return new FileInfo(local).Length;
            }
            catch { }

            try
            {
                // Cached cloud copies are found by the project GUID and model GUID of the cloud
                // path.
                if (doc.IsModelInCloud)
                {
                    var path = doc.GetCloudModelPath();
                    string projGuid = path.GetProjectGUID().ToString();
                    string modelGuid = path.GetModelGUID().ToString();

                    string year = StringTable.FallbackText();
                    // The application version number picks the cache roots; if it cannot be read,
                    // the fallback text is used instead.
                    try { year = doc.Application.VersionNumber; } catch { }
                    FileInfo newest = null;
                    // Across all roots, the candidate with the latest LastWriteTimeUtc is kept: if
                    // copy A was written after copy B, A is reported.
                    foreach (string latestRoot in LatestRoots(year))
                    {
                        // A root that cannot be enumerated is passed over so the remaining roots
                        // are still searched.
                        try
                        {
                            foreach (string driveFolder in Directory.EnumerateDirectories(latestRoot))
                            {
                                // Each subfolder of a root is probed for <project guid>\<model
                                // guid> plus a fixed file suffix.
                                string candidate = Path.Combine(driveFolder, projGuid,
                                    modelGuid + StringTable.GetCachedString2150());
                                if (!File.Exists(candidate)) continue;
                                var fi = new FileInfo(candidate);
                                if (newest == null || fi.LastWriteTimeUtc > newest.LastWriteTimeUtc)
                                    newest = fi;
                            }
                        }
                        catch { }
                    }

                    if (newest != null)
                    {
                        // The note names the folder that holds the chosen copy.
                        modelPath = StringTable.StringAt4293() + newest.DirectoryName + StringTable.StringAt434();
                        return newest.Length;
                    }

                    // No published copy of the cloud model was found.
                    modelPath = StringTable.StringAt4294();
                    // Any negative return makes ReportFileSize mark the section skipped with
                    // modelPath as the reason.
                    return -1L;
                }
            }
            catch (Exception ex)
            {
                // An exception from the cloud path API becomes the skip reason, with the exception
                // message appended.
                modelPath = StringTable.StringAt4295() + ex.Message;
                return -1L;
            }

            // Reached for a non-cloud document whose local file was not found; the message depends
            // on whether the path had any text at all.
            modelPath = local.Length == 0 ? StringTable.StringAt4297() : StringTable.StringAt4296();
            return -1L;
        }

        // Candidate cache roots for one Revit version: one under the local
        // application data folder, plus one below every top-level folder of
        // each ready fixed drive. Existing directories only, without duplicates.
        private static IEnumerable<string> LatestRoots(string year)
        {
            // Roots collected here are filtered for existence and de-duplicated only at the end.
            var roots = new List<string>();
            // The version-specific folder name, shared by the app-data root and every drive-level
            // root.
            string slot = StringTable.StringAt4298() + year;

            // Added without checking that it exists; the Where filter at the end drops it if it
            // does not.
            roots.Add(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), StringTable.StringAt4299(), StringTable.CachedString1797(), slot, StringTable.StringAt4300()));

            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // Only fixed drives that are ready are scanned; an exception on one drive
                    // skips just that drive.
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                    foreach (string folder in Directory.EnumerateDirectories(drive.RootDirectory.FullName))
                    {
                        string root = Path.Combine(folder, slot, StringTable.StringAt4300());
                        if (Directory.Exists(root)) roots.Add(root);
                    }
                }
                catch { }
            }

            // Case-insensitive distinct, so the same folder reached through different letter
            // casing is searched once.
            return roots.Where(Directory.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        // ── Application version ─────────────────────────────────────────────
        public static void ReportRevitVersion(AuditContext ctx, AuditSectionWriter finding)
        {
            string version = StringTable.FallbackText();
            try
            {
                // Version name and build joined by a separator and trimmed; any failure keeps the
                // fallback text.
                version = (ctx.Doc.Application.VersionName + StringTable.StringAt698() + ctx.Doc.Application.VersionBuild).Trim();
            }
            catch { }
            finding.SetCountOverride(0);
            finding.SetResultMessage(version);
        }

        // ── Project information ─────────────────────────────────────────────
        // Lists every project information parameter whose name does not start
        // with the configured prefix, together with its value.
        public static void ReportProjectParameters(AuditContext ctx, AuditSectionWriter finding)
        {
            // Without a project information element, nothing can be listed and the section is
            // skipped.
            var info = ctx.Doc.ProjectInformation;
            if (info == null)
            {
                finding.MarkSkipped(StringTable.StringAt4301());
                return;
            }

            var offending = new List<AuditRow>();
            foreach (Parameter p in ((Element)info).Parameters)
            {
                string name;
                // A parameter whose definition cannot be read is left out of the listing entirely.
                try { name = p.Definition.Name ?? StringTable.FallbackText(); }
                catch { continue; }
                // The prefix test ignores case, so parameters that start with the prefix in any
                // casing are left out.
                if (name.StartsWith(StringTable.StringAt4302(), StringComparison.OrdinalIgnoreCase)) continue;

                long paramId = 0;
                // If the parameter id cannot be read, the row is still written with id 0.
                try { paramId = ElementSelection.ToIdValue(p.Id); }
                catch { }
                offending.Add(AuditRowFactory.CreateRow(SubjectKind.Parameter, paramId, name, GetParameterDisplayValue(p)));
            }

            // Deterministic order for stable report diffs.
            var ownerFinding = AuditRowFactory.GetFinding(finding, SubjectKind.Parameter);
            // Ordinal name order keeps the row order the same between runs regardless of parameter
            // enumeration order.
            foreach (var row in offending.OrderBy(r => r.SubjectText, StringComparer.Ordinal))
                finding.AddRow(ownerFinding, row);

            // The count is the number of parameters listed, set after all rows are written.
            finding.SetCountOverride(offending.Count);
        }

        public static string GetParameterDisplayValue(Parameter parameter)
        {
            try
            {
                // Parameters with no value, and any exception, give the fallback text.
                if (!parameter.HasValue)
                    return StringTable.FallbackText();
                // String parameters return their raw text; every other storage type goes through
                // AsValueString, which formats with the document's units.
                if (parameter.StorageType == StorageType.String)
                    return parameter.AsString() ?? StringTable.FallbackText();
                return parameter.AsValueString() ?? StringTable.FallbackText();
            }
            catch
            {
                return StringTable.FallbackText();
            }
        }

        // ── Base points ─────────────────────────────────────────────────────
        private sealed class BasePointData
        {
            /// <summary>
            /// Revit element id of the point, used as the row subject.
            /// </summary>
            public long ElementId;
            public double EastFeet;
            public double NorthFeet;
            public double ElevationFeet;
            /// <summary>
            /// Read only for the project base point; for the survey point it stays 0.
            /// </summary>
            public double AngleRadians;
            /// <summary>
            /// Separates "no point found" from a point sitting at the origin, since all coordinates
            /// default to 0.
            /// </summary>
            public bool HasData;
        }

        private static BasePointData ReadBasePoint(Document doc, bool survey)
        {
            var result = new BasePointData();
            Element element = null;
            try
            {
                // The BasePoint helpers are tried first; the category lookup below is only used
                // when they throw or return null.
                element = survey ? BasePoint.GetSurveyPoint(doc) : BasePoint.GetProjectBasePoint(doc);
            }
            catch
            {
                // Use the category fallback below when the helper API cannot resolve the point.
            }

            if (element == null)
            {
                BuiltInCategory category = survey ? BuiltInCategory.OST_SharedBasePoint : BuiltInCategory.OST_ProjectBasePoint;
                try
                {
                    // Fallback: the first non-type element in the base point's category, if any.
                    element = new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType().FirstElement();
                }
                catch
                {
                    // Return an empty result when no fallback element is available.
                }
            }

            if (element == null)
                return result;

            result.ElementId = ElementSelection.ToIdValue(element.Id);
            result.EastFeet = BasePointDouble(element, BuiltInParameter.BASEPOINT_EASTWEST_PARAM);
            result.NorthFeet = BasePointDouble(element, BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM);
            result.ElevationFeet = BasePointDouble(element, BuiltInParameter.BASEPOINT_ELEVATION_PARAM);
            // The survey point never reads an angle, so its AngleRadians is always 0.
            result.AngleRadians = survey ? 0d : BasePointDouble(element, BuiltInParameter.BASEPOINT_ANGLETON_PARAM);
            result.HasData = true;
            return result;
        }

        // Missing parameters read as 0 — callers gate on the separately
        // tracked presence flag.
        // 缺参数返回 0 — 调用方单独跟踪存在标志。
        private static double BasePointDouble(Element element, BuiltInParameter builtInParameter)
        {
            try
            {
                Parameter param = element.get_Parameter(builtInParameter);
                // A missing parameter, or one without a value, reads as 0.
                return param != null && param.HasValue ? param.AsDouble() : 0d;
            }
            catch
            {
                // Missing or inaccessible parameters fall back to zero.
                return 0d;
            }
        }

        // Radians to degrees in [0, 360); values just below 360 read as 0.
        public static double NormalizeAngleDegrees(double radians)
        {
            // Worked example: −π/2 rad gives −90°, the remainder stays −90, and adding 360 gives
            // 270.
            double degrees = radians * 180d / Math.PI;
            degrees %= 360d;
            if (degrees < 0d)
                degrees += 360d;
            // Values within 0.005° below a full turn snap to 0, so 2π − 1e-6 rad (about
            // 359.99994°) reports as 0.
            if (degrees >= 359.995)
                degrees = 0d;
            return degrees;
        }

        public static void ReportBasePoints(AuditContext ctx, AuditSectionWriter finding)
        {
            // Both points are read; the section is skipped only when neither was found.
            BasePointData project = ReadBasePoint(ctx.Doc, false);
            BasePointData survey = ReadBasePoint(ctx.Doc, true);
            if (!project.HasData && !survey.HasData)
            {
                finding.MarkSkipped(StringTable.StringAt4303());
                return;
            }

            // One datum row per value; lengths in mm.
            var ownerFinding = AuditRowFactory.GetFinding(finding, SubjectKind.Datum);
            // Counts only the rows the writer accepted, since BasePointRow returns 1 only when
            // AddRow returns true.
            int emitted = 0;
            if (project.HasData)
            {
                // East and north are converted to mm and shown together as one range value.
                emitted += BasePointRow(finding, ownerFinding, project.ElementId, StringTable.StringAt4304(), Formatting.FormatRange(project.EastFeet * FeetToMm, project.NorthFeet * FeetToMm));
                emitted += BasePointRow(finding, ownerFinding, project.ElementId, StringTable.StringAt4305(), (project.ElevationFeet * FeetToMm).ToString(StringTable.StringAt695(), FormatCulture));
                // The angle row exists only for the project base point, shown in degrees
                // normalized to [0, 360).
                emitted += BasePointRow(finding, ownerFinding, project.ElementId, StringTable.StringAt4306(), NormalizeAngleDegrees(project.AngleRadians).ToString(StringTable.StringAt695(), FormatCulture) + StringTable.CachedString1218());
            }
            if (survey.HasData)
            {
                emitted += BasePointRow(finding, ownerFinding, survey.ElementId, StringTable.StringAt4307(), Formatting.FormatRange(survey.EastFeet * FeetToMm, survey.NorthFeet * FeetToMm));
                emitted += BasePointRow(finding, ownerFinding, survey.ElementId, StringTable.StringAt4308(), (survey.ElevationFeet * FeetToMm).ToString(StringTable.StringAt695(), FormatCulture));
            }
            finding.SetCountOverride(emitted);
        }

        /// <summary>
        /// Returns 1 or 0 so that callers can total how many rows were actually added.
        /// </summary>
        private static int BasePointRow(AuditSectionWriter finding, AuditFinding ownerFinding, long id, string name, string value)
            => finding.AddRow(ownerFinding, AuditRowFactory.CreateRow(SubjectKind.Datum, id, name, value)) ? 1 : 0;

        // ── Coordinates against the expected values ─────────────────────────
        public static void ReportProjectBasePointNorth(AuditContext ctx, AuditSectionWriter finding)
            => ReportCoordinate(ctx, finding, false, 'N');

        public static void ReportProjectBasePointEast(AuditContext ctx, AuditSectionWriter finding)
            => ReportCoordinate(ctx, finding, false, 'E');

        public static void ReportProjectBasePointElevation(AuditContext ctx, AuditSectionWriter finding)
            => ReportCoordinate(ctx, finding, false, 'Z');

        public static void ReportProjectBasePointAngle(AuditContext ctx, AuditSectionWriter finding)
            => ReportCoordinate(ctx, finding, false, 'A');

        public static void ReportSurveyPointNorth(AuditContext ctx, AuditSectionWriter finding)
            => ReportCoordinate(ctx, finding, true, 'N');

        public static void ReportSurveyPointEast(AuditContext ctx, AuditSectionWriter finding)
            => ReportCoordinate(ctx, finding, true, 'E');

        public static void ReportSurveyPointElevation(AuditContext ctx, AuditSectionWriter finding)
            => ReportCoordinate(ctx, finding, true, 'Z');

        // Reads one metric (N, E, Z or angle) of the project or survey point and
        // grades it against the model checker rule if there is one, else against
        // the expected project coordinates; without either the value is only noted.
        private static void ReportCoordinate(AuditContext ctx, AuditSectionWriter finding, bool survey, char metric)
        {
            // Each coordinate check reads the point on its own; a missing point skips this section
            // with a message specific to the point kind.
            var point = ReadBasePoint(ctx.Doc, survey);
            if (!point.HasData)
            {
                finding.MarkSkipped(survey ? StringTable.StringAt4310() : StringTable.StringAt4309());
                return;
            }

            finding.SetCountOverride(0);
            // measured stays in internal units (feet or radians) for rule grading, while display
            // holds mm or degrees.
            double measured;
            string display;
            switch (metric)
            {
                case 'N':
                    measured = point.NorthFeet;
                    display = (point.NorthFeet * FeetToMm).ToString(StringTable.CachedString1209(), FormatCulture) + StringTable.StringAt644();
                    break;
                case 'E':
                    measured = point.EastFeet;
                    display = (point.EastFeet * FeetToMm).ToString(StringTable.CachedString1209(), FormatCulture) + StringTable.StringAt644();
                    break;
                case 'Z':
                    measured = point.ElevationFeet;
                    display = (point.ElevationFeet * FeetToMm).ToString(StringTable.CachedString1209(), FormatCulture) + StringTable.StringAt644();
                    break;
                default:
                    measured = point.AngleRadians;
                    display = NormalizeAngleDegrees(point.AngleRadians).ToString(StringTable.StringAt695(), FormatCulture) + StringTable.CachedString1218();
                    break;
            }

            // The note text shows both the raw internal value and the converted display value.
            string text = StringTable.StringAt4311() + measured.ToString(StringTable.GetTableString3937(), FormatCulture)
                + StringTable.StringAt4312() + display + StringTable.StringAt697();

            // Null-safe: without rules, or without model checker rules, there is no expected value
            // and the coordinate branch below is tried.
            ModelCheckerRules rules = ctx.Rules == null ? null : ctx.Rules.ModelChecker;
            McExpectedValue expected = rules == null ? null : GetExpectedValue(rules, survey, metric);
            if (expected != null)
            {
                // The rule's expected value is compared directly with the internal-unit value
                // (feet or radians), unlike the coordinate branch below, which works in mm and
                // degrees.
                bool within = IsWithinTolerance(measured, expected.Value, metric == 'A', rules.Tolerance);
                // When MustEqual is false the test is inverted: the check passes only if the value
                // lies outside the tolerance.
                bool passed = expected.MustEqual ? within : !within;
                finding.SetValuePassed(passed);
                finding.AddNote(text + (expected.MustEqual ? StringTable.StringAt4314() : StringTable.StringAt4313())
                    + expected.Value.ToString(StringTable.GetTableString3937(), FormatCulture)
                    + (passed ? StringTable.StringAt4316() : StringTable.StringAt4315()));
                return;
            }

            ExpectedCoordinateRule coordinates = ctx.Rules == null || ctx.Rules.Coordinates == null ? null : ctx.Rules.Coordinates.Expected;
            // The survey point is never graded against expected coordinates; an ungraded value
            // gets a null pass state and only a note.
            if (survey || coordinates == null || !coordinates.Enabled)
            {
                finding.SetValuePassed(null);
                finding.AddNote(text + StringTable.StringAt4317());
                return;
            }

            bool ok;
            switch (metric)
            {
                case 'N':
                    // Example: north 100 ft is 30480 mm; with 30470 mm expected and a 20 mm
                    // tolerance, the difference of 10 passes.
                    ok = Math.Abs(point.NorthFeet * FeetToMm - coordinates.NorthSouthMm) <= coordinates.PositionToleranceMm;
                    break;
                case 'E':
                    ok = Math.Abs(point.EastFeet * FeetToMm - coordinates.EastWestMm) <= coordinates.PositionToleranceMm;
                    break;
                case 'Z':
                    ok = Math.Abs(point.ElevationFeet * FeetToMm - coordinates.ElevationMm) <= coordinates.PositionToleranceMm;
                    break;
                default:
                    // The expected angle is brought into [0, 360) by the double modulo, so −10°
                    // becomes 350°.
                    double diff = Math.Abs(NormalizeAngleDegrees(point.AngleRadians) - (coordinates.AngleToTrueNorthDeg % 360d + 360d) % 360d);
                    // Takes the shorter way round: measured 5° against expected 355° gives a
                    // difference of 350, which becomes 10.
                    if (diff > 180d)
                        diff = 360d - diff;
                    ok = diff <= coordinates.AngleToleranceDeg;
                    break;
            }
            finding.SetValuePassed(ok);
            finding.AddNote(text + (ok ? StringTable.StringAt4319() : StringTable.StringAt4318()));
        }

        // The rule's expected value for one metric of the project or survey
        // point; the survey point has no angle rule.
        private static McExpectedValue GetExpectedValue(ModelCheckerRules rules, bool survey, char metric)
        {
            // The default branch covers 'A'; the survey point returns null there, so its angle is
            // never graded by a rule.
            switch (metric)
            {
                case 'N':
                    return survey ? rules.SpNorthSouth : rules.PbpNorthSouth;
                case 'E':
                    return survey ? rules.SpEastWest : rules.PbpEastWest;
                case 'Z':
                    return survey ? rules.SpElevation : rules.PbpElevation;
                default:
                    return survey ? null : rules.PbpAngle;
            }
        }

        // Angular values are compared on the circle, so values a full turn
        // apart count as equal.
        public static bool IsWithinTolerance(double measured, double expected, bool angularMetric, double tolerance)
        {
            // Example: measured 0.01 rad against expected 2π − 0.01 gives a raw difference of
            // about 6.263, which wraps to 0.02 rad.
            double diff = Math.Abs(measured - expected);
            if (angularMetric)
            {
                diff %= 2d * Math.PI;
                diff = Math.Min(diff, 2d * Math.PI - diff);
            }
            // The 1e-9 floor lets a zero or negative tolerance still accept values that are equal
            // apart from floating-point noise.
            return diff <= Math.Max(tolerance, 1e-9);
        }

        // ── Worksets ────────────────────────────────────────────────────────
        // User worksets of the document; null when the document is not workshared.
        private static List<Workset> SharedWorksets(Document doc)
        {
            // Null only when IsWorkshared is false; if IsWorkshared itself throws, an empty list
            // is returned.
            var result = new List<Workset>();
            try
            {
                if (!doc.IsWorkshared) return null;

                var col = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset);
                foreach (Workset ws in col)
                    result.Add(ws);
            }
            catch
            {
                // Leave partial results when workset enumeration fails.
            }
            return result;
        }

        public static void ReportWorksetNames(AuditContext ctx, AuditSectionWriter finding)
        {
            var worksets = SharedWorksets(ctx.Doc);
            if (worksets == null)
            {
                finding.SetCountOverride(0);
                finding.SetResultMessage(StringTable.StringAt4320());
                return;
            }

            var ownerFinding = AuditRowFactory.GetFinding(finding, SubjectKind.Workset);
            // One row per user workset in ordinal name order, with the fallback text as value.
            foreach (var ws in worksets.OrderBy(w => w.Name, StringComparer.Ordinal))
                finding.AddRow(ownerFinding, AuditRowFactory.CreateRow(SubjectKind.Workset, ws.Id.IntegerValue, ws.Name, StringTable.FallbackText()));
            // The count is the number of user worksets, not the number of rows added.
            finding.SetCountOverride(worksets.Count);
        }

        public static void ReportWorksetElementCounts(AuditContext ctx, AuditSectionWriter finding)
        {
            var worksets = SharedWorksets(ctx.Doc);
            if (worksets == null)
            {
                finding.SetCountOverride(0);
                finding.SetResultMessage(StringTable.StringAt4320());
                return;
            }

            // Every user workset is seeded with 0, so worksets with no elements still get a row
            // and elements on other worksets are ignored.
            var counts = new Dictionary<int, int>();
            foreach (var ws in worksets)
                counts[ws.Id.IntegerValue] = 0;

            int n = 0;
            foreach (Element el in ElementCache.GetCachedElements(ctx))
            {
                // The mask is zero at n = 1024, 2048 and so on, so the flags are checked once per
                // 1024 elements.
                if ((++n & 1023) == 0) // cancel / budget check every 1024 elements
                    if (ctx.Cancelled || ctx.OverBudget)
                    {
                        finding.MarkSkipped(StringTable.StringAt4256());
                        return;
                    }
                int wsId;
                // An element whose workset id cannot be read is not counted.
                try { wsId = el.WorksetId.IntegerValue; }
                catch { continue; }

                // Only ids seeded above are incremented.
                if (counts.TryGetValue(wsId, out int c))
                    counts[wsId] = c + 1;
            }

            var ownerFinding = AuditRowFactory.GetFinding(finding, SubjectKind.Workset);
            int total = 0;
            // Busiest worksets first; ties are broken by ordinal name.
            foreach (var ws in worksets.OrderByDescending(w => counts[w.Id.IntegerValue]).ThenBy(w => w.Name, StringComparer.Ordinal))
            {
                int count = counts[ws.Id.IntegerValue];
                total += count;
                var row = AuditRowFactory.CreateRow(SubjectKind.Workset, ws.Id.IntegerValue, ws.Name, StringTable.FallbackText());
                row.MeasuredValue = count;
                row.MeasuredUnit = StringTable.GetTableString3900();
                finding.AddRow(ownerFinding, row);
            }
            // The count is the total number of elements found on user worksets.
            finding.SetCountOverride(total);
        }

        // ── Element counts ──────────────────────────────────────────────────
        // Model elements that are not view-specific, not in an excluded
        // category and have a bounding box. A failing element is skipped.
        public static void CountModelElements(AuditContext ctx, AuditSectionWriter finding)
        {
            int count = 0;
            int n = 0;
            foreach (Element el in ElementCache.GetCachedElements(ctx))
            {
                if ((++n & 1023) == 0) // cancel / budget check every 1024 elements
                    if (ctx.Cancelled || ctx.OverBudget)
                    {
                        finding.MarkSkipped(StringTable.StringAt4256());
                        return;
                    }
                try
                {
                    // An element with no category throws when its category type is read; the catch
                    // then leaves it uncounted.
                    Category cat = el.Category;
                    if (cat.CategoryType != CategoryType.Model || el.ViewSpecific) continue;
                    // Elements whose category id is in ExcludedCategoryIds are not counted.
                    if (Array.IndexOf(ExcludedCategoryIds, ElementSelection.ToIdValue(cat.Id)) >= 0) continue;
                    // get_BoundingBox(null) asks for the model-space box; elements without one are
                    // not counted.
                    if (el.get_BoundingBox(null) == null) continue;
                    count++;
                }
                catch
                {
                    // Skip malformed elements and continue counting the rest.
                }
            }
            finding.SetCountOverride(count);
        }

        // View-specific elements of an annotation category or the detail item category.
        public static void CountAnnotationElements(AuditContext ctx, AuditSectionWriter finding)
        {
            int count = 0;
            int n = 0;
            foreach (Element el in ElementCache.GetCachedElements(ctx))
            {
                if ((++n & 1023) == 0) // cancel / budget check every 1024 elements
                    if (ctx.Cancelled || ctx.OverBudget)
                    {
                        finding.MarkSkipped(StringTable.StringAt4256());
                        return;
                    }
                try
                {
                    // Only view-specific elements are considered, before the category is even
                    // read.
                    if (!el.ViewSpecific) continue;
                    Category cat = el.Category;
                    // Counts annotation categories, plus the one model category whose id is
                    // compared here.
                    if (cat.CategoryType == CategoryType.Annotation
                        || ElementSelection.ToIdValue(cat.Id) == -2002000L)
                        count++;
                }
                catch
                {
                    // Skip malformed elements and continue counting the rest.
                }
            }
            finding.SetCountOverride(count);
        }

        // ── The check list ──────────────────────────────────────────────────
        // Every audit check of the add-in, in the order the audit runs them: the
        // rule-based checks, then one check per registered model check definition.
        public static List<IAuditCheck> BuiltInChecks()
        {
            // The fixed checks run first, in the order listed.
            var checks = new List<IAuditCheck>
            {
                new AuditChecks.ProjectInfoAuditCheck(),
                new AuditChecks.CostCodeCheck(),
                new AuditChecks.ActivityIdCheck(),
                new AuditChecks2.NamingCheck(),
                new AuditChecks2.NamingAuditCheck(),
                new AuditChecks2.CoordinateAlignmentCheck(),
                new AuditChecks2.EnvelopeCheck(),
                new AuditChecks2.LevelBandCheck(),
                new AuditChecks2.FamilyHostCheck(),
                new AuditChecks2.DisconnectedElementCheck(),
                new AuditChecks2.WarningCheck(),
            };
            // One check per definition is appended after the fixed ones, in the order
            // CheckRegistry.AllChecks yields them.
            foreach (McCheckDef def in CheckRegistry.AllChecks)
                checks.Add(new AuditChecks2.McDefinitionCheck(def));
            return checks;
        }

        // Checks by key; where two share a key, the first one listed wins.
        public static Dictionary<string, IAuditCheck> IndexByKey(IEnumerable<IAuditCheck> checks)
        {
            // Keys are compared ordinally, so they are case-sensitive; null checks or null keys
            // are dropped, and a null input gives an empty dictionary.
            var byKey = new Dictionary<string, IAuditCheck>(StringComparer.Ordinal);
            foreach (IAuditCheck check in checks ?? Enumerable.Empty<IAuditCheck>())
                if (check != null && check.Key != null && !byKey.ContainsKey(check.Key))
                    byKey[check.Key] = check;
            return byKey;
        }
    }
}
