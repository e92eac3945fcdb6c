/*
 * Builds up to four JSON snapshots of a Revit document and writes each to its own file in a target
 * folder. The snapshots cover model status, disconnected elements, a health check and quantity
 * records. Export stamps one shared timestamp, then runs each section through WriteSection, which
 * builds the text lazily, writes it as UTF-8 and sorts the file name into Written, Skipped or
 * Failed. Every builder opens its object with WriteHeader, so all files share the same header
 * fields and timestamp. Reads from the model are wrapped in guard helpers, so a failing property
 * yields a fallback value instead of aborting the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Alignment;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;

namespace WallSplitting
{
    /// <summary>
    /// Writes a backup of a model's state into a folder as JSON snapshots: the model status,
    /// disconnected elements, a health check and the performance records.
    /// </summary>
    public static class ModelReport
    {
        /// <summary>
        /// Switches and record caps read by Export; a null options argument is replaced by a fresh
        /// instance, so all four sections run with caps of 500.
        /// </summary>
        public sealed class ReportOptions
        {
            /// <summary>Write the model status snapshot.</summary>
            public bool IncludeStatus = true;
            /// <summary>Write the disconnected-element snapshot.</summary>
            public bool IncludeDisconnected = true;
            /// <summary>Write the health check snapshot.</summary>
            public bool IncludeHealth = true;
            /// <summary>Write the performance snapshot.</summary>
            public bool IncludeFamilies = true;
            /// <summary>Cap on records in the performance snapshot. ≤ 0 = no cap.</summary>
            public int MaxFamilies = 500;
            /// <summary>Cap on records in the disconnected snapshot. ≤ 0 = no cap.</summary>
            public int MaxDisconnected = 500;
        }

        /// <summary>
        /// Per-call outcome of Export; each section adds its file name to exactly one of these
        /// three lists.
        /// </summary>
        public sealed class ExportResult
        {
            /// <summary>
            /// File names written successfully, in section order.
            /// </summary>
            public readonly List<string> Written = new List<string>();
            /// <summary>
            /// File names whose section was switched off in the options.
            /// </summary>
            public readonly List<string> Skipped = new List<string>();
            /// <summary>
            /// Entries are the file name followed by the exception type name and message, joined
            /// with table separators.
            /// </summary>
            public readonly List<string> Failed = new List<string>();
        }

        /// <summary>
        /// Caps how many element ids one health issue lists; the rest are only flagged through the
        /// per-issue truncation property.
        /// </summary>
        private const int MaxElementIdsPerIssue = 200;

        /// <summary>
        /// UTF8Encoding(false) writes no byte-order mark at the start of each file.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// Shared by every WriteHeader call; holds the StringTable.cv() fallback until Export
        /// stamps the current time.
        /// </summary>
        private static string generatedUtc = StringTable.cv();

        /// <summary>
        /// Writes the backup into <paramref name="folder"/>. A section that fails logs its file
        /// name into <see cref="ExportResult.Failed"/> and the rest carry on.
        /// </summary>
        public static ExportResult Export(Document doc, string folder, ReportOptions options, Action<string> progress)
        {
            // Only the document is checked up front; a bad folder makes Directory.CreateDirectory
            // throw out of Export, not into Failed.
            if (doc == null) throw new ArgumentNullException(StringTable.GetTableString3851());
            if (options == null) options = new ReportOptions();

            // Stamped once before any section runs, so every file carries the same generation
            // time; invariant culture keeps the text independent of the machine's locale.
            generatedUtc = DateTime.UtcNow.ToString(StringTable.GetTableString3852(), CultureInfo.InvariantCulture);
            Directory.CreateDirectory(folder);

            var result = new ExportResult();

            // Each builder is wrapped in a lambda so disabled sections never read the model;
            // sections always run in this order: status, disconnected, health, performance.
            WriteSection(result, options.IncludeStatus, StringTable.GetTableString3853(), folder, progress, StringTable.GetTableString3854(), new Func<string>(() => BuildStatusReport(doc)));
            WriteSection(result, options.IncludeDisconnected, StringTable.GetTableString3855(), folder, progress, StringTable.GetTableString3856(), new Func<string>(() => BuildDisconnectedSnapshot(doc, options.MaxDisconnected)));
            // The health builder also receives progress so messages from the check runner reach
            // the caller while it works.
            WriteSection(result, options.IncludeHealth, StringTable.GetTableString3857(), folder, progress, StringTable.GetTableString3858(), () => BuildHealthSnapshot(doc, progress));
            WriteSection(result, options.IncludeFamilies, StringTable.GetTableString3859(), folder, progress, StringTable.GetTableString3860(), () => BuildPerformanceSnapshot(doc, options.MaxFamilies));

            return result;
        }

        /// <summary>
        /// Reports the label to progress before building, so the caller sees which section is
        /// running even if it then fails.
        /// </summary>
        private static void WriteSection(ExportResult result, bool enabled, string fileName, string folder, Action<string> progress, string label,
            Func<string> build)
        {
            if (!enabled) { result.Skipped.Add(fileName); return; }
            try
            {
                if (progress != null) progress(label);
                // Building happens inside the try, so an exception from the model or a builder is
                // recorded under this file's name and the remaining sections still run.
                string content = build();
                // Overwrites any existing file of the same name in the folder.
                File.WriteAllText(Path.Combine(folder, fileName), content, Utf8NoBom);
                result.Written.Add(fileName);
            }
            catch (Exception ex)
            {
                result.Failed.Add(fileName + StringTable.GetStringAt1420() + ex.GetType().Name + StringTable.D() + ex.Message);
            }
        }

        /// <summary>
        /// Must be called right after BeginObject; writes the kind, the shared timestamp and a
        /// fixed table string, then the guarded document properties.
        /// </summary>
        private static void WriteHeader(JsonWriter writer, Document doc, string kind)
        {
            writer.WriteNullableStringProperty(StringTable.GetTableString3861(), kind);
            writer.WriteNullableStringProperty(StringTable.GetTableString3862(), generatedUtc);
            writer.WriteNullableStringProperty(StringTable.GetTableString3863(), StringTable.GetStringAt1438());

            // Everything read off the Document is guarded, so a provider error on one
            // property does not lose the snapshot.
            writer.WriteNullableStringProperty(StringTable.GetTableString3864(), SafeString(() => doc.Title));
            writer.WriteNullableStringProperty(StringTable.GetTableString3865(), SafeString(() => doc.PathName));
            writer.WriteNullableStringProperty(StringTable.GetTableString3866(), SafeString(() => doc.Application.VersionNumber));
            writer.WriteNullableStringProperty(StringTable.GetTableString3867(), SafeString(() => QuantityExporter.GetProjectUniqueId(doc)));
        }

        /// <summary>
        /// Returns the StringTable.cv() fallback both when the read throws and when it returns
        /// null, so header and status fields never carry a null.
        /// </summary>
        private static string SafeString(Func<string> read)
        {
            try { return read() ?? StringTable.cv(); }
            catch { return StringTable.cv(); }
        }

        /// <summary>
        /// Internal rather than private, so it can be called without going through Export; in that
        /// case the header uses whatever generatedUtc holds at the time.
        /// </summary>
        internal static string BuildStatusReport(Document doc)
        {
            JsonWriter writer = new JsonWriter(true);
            writer.BeginObject();
            WriteHeader(writer, doc, StringTable.GetStringAt1551());

            // SafeBool reports false on failure, so a failed read looks the same as a genuine
            // false in the output.
            writer.WriteBoolProperty(StringTable.GetTableString3868(), SafeBool(() => doc.IsWorkshared));
            writer.WriteBoolProperty(StringTable.GetTableString3869(), SafeBool(() => doc.IsModelInCloud));
            writer.WriteBoolProperty(StringTable.GetTableString3870(), SafeBool(() => doc.IsFamilyDocument));
            writer.WriteNullableStringProperty(StringTable.GetTableString3871(), SafeString(() => doc.ActiveView == null ? StringTable.cv() : doc.ActiveView.Name));

            writer.WriteName(StringTable.GetTableString3872()).BeginObject();
            // Counts use CountElements, which writes -1 when a collector fails, so a failure stays
            // distinct from a real zero.
            writer.WriteLongProperty(StringTable.GetString2552(), CountElements(doc, () => new FilteredElementCollector(doc).WhereElementIsNotElementType()));
            writer.WriteLongProperty(StringTable.StringAt524(), CountElements(doc, () => new FilteredElementCollector(doc).OfClass(typeof(Level))));
            writer.WriteLongProperty(StringTable.StringAt521(), CountElements(doc, () => new FilteredElementCollector(doc).OfClass(typeof(View))));
            writer.WriteLongProperty(StringTable.StringAt522(), CountElements(doc, () => new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))));
            // The warning count is guarded the same way and becomes -1 if GetWarnings throws.
            writer.WriteLongProperty(StringTable.GetTableString3873(), SafeCount(() => doc.GetWarnings().Count));
            writer.EndObject();

            // The level array reuses the table string from the level count above as its property
            // name.
            writer.WriteName(StringTable.StringAt524()).BeginArray();
            try
            {
                // Levels are listed from lowest to highest elevation.
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(level => level.Elevation)
                    .ToList();
                foreach (var level in levels)
                {
                    writer.BeginObject();
                    writer.WriteNullableStringProperty(StringTable.StringAt537(), SafeString(() => level.Name));
                    // Elevation is multiplied by 304.8 and rounded to one decimal; an elevation of
                    // 10.0 becomes 3048.0.
                    writer.WriteDoubleProperty(StringTable.StringAt485(), Math.Round(level.Elevation * 304.8, 1));
                    writer.EndObject();
                }
            }
            catch { }
            // EndArray sits outside the try, so the array is still closed when collecting levels
            // throws.
            writer.EndArray();

            // Same pattern as the levels: any failure is swallowed and the array is closed
            // afterwards.
            writer.WriteName(StringTable.StringAt523()).BeginArray();
            try
            {
                // A model that is not workshared gets an empty array here. Only user worksets are
                // listed, in name order.
                if (doc.IsWorkshared)
                {
                    var worksets = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset)
                        .ToWorksets()
                        .OrderBy(workset => workset.Name)
                        .ToList();
                    foreach (var workset in worksets)
                    {
                        writer.BeginObject();
                        writer.WriteNullableStringProperty(StringTable.StringAt537(), workset.Name ?? StringTable.cv());
                        writer.WriteBoolProperty(StringTable.GetTableString3874(), workset.IsOpen);
                        writer.EndObject();
                    }
                }
            }
            catch { }
            writer.EndArray();

            writer.EndObject();
            return writer.ToString();
        }

        /// <summary>
        /// Items are sorted by severity rank descending, then category, then name; null category or
        /// name sorts as the StringTable.cv() fallback.
        /// </summary>
        private static string BuildDisconnectedSnapshot(Document doc, int maxRecords)
        {
            List<DisconnectedItem> items = new DisconnectedFinder().FindDisconnected(doc)
                .OrderByDescending(item => item.SeverityRank)
                .ThenBy(item => item.Category ?? StringTable.cv())
                .ThenBy(item => item.Name ?? StringTable.cv())
                .ToList();

            // With maxRecords 500 and 730 items, emitted is 500; with maxRecords 0 or fewer, or
            // 300 items, every item is emitted.
            int emitted = maxRecords > 0 && items.Count > maxRecords ? maxRecords : items.Count;

            JsonWriter writer = new JsonWriter(true);
            writer.BeginObject();
            WriteHeader(writer, doc, StringTable.GetTableString3875());
            // Totals and severity buckets are computed over every item, not just the emitted ones.
            writer.WriteLongProperty(StringTable.GetTableString3876(), (long)items.Count);
            // Open ends are summed as long to avoid int overflow across many items.
            writer.WriteLongProperty(StringTable.GetTableString3877(), items.Sum(item => (long)item.OpenEnds));
            writer.WriteName(StringTable.GetTableString3878()).BeginObject();
            // Buckets match severity strings exactly, so items with any other severity fall into
            // none and the buckets need not add up to the total.
            writer.WriteLongProperty(StringTable.GetTableString3879(), (long)items.Count(item => item.Severity == StringTable.GetStringAt1490()));
            writer.WriteLongProperty(StringTable.GetTableString3880(), (long)items.Count(item => item.Severity == StringTable.GetStringAt1491()));
            writer.WriteLongProperty(StringTable.GetTableString3881(), (long)items.Count(item => item.Severity == StringTable.GetStringAt1492()));
            writer.EndObject();
            writer.WriteLongProperty(StringTable.GetTableString3882(), (long)emitted);
            // Truncated is true only when the cap actually dropped items.
            writer.WriteBoolProperty(StringTable.GetTableString3883(), (emitted < items.Count));
            writer.WriteName(StringTable.GetTableString3884()).BeginArray();
            for (int i = 0; i < emitted; i++)
            {
                DisconnectedItem item = items[i];
                writer.BeginObject();
                // ElementSelection.ToIdValue turns the element id into the long written here.
                writer.WriteLongProperty(StringTable.GetTableString3885(), ElementSelection.ToIdValue(item.Id));
                writer.WriteNullableStringProperty(StringTable.GetTableString3886(), item.Category ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.StringAt537(), item.Name ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.GetTableString3887(), item.TypeName ?? StringTable.cv());
                writer.WriteLongProperty(StringTable.GetTableString3888(), (long)item.OpenEnds);
                writer.WriteNullableStringProperty(StringTable.CachedString1792(), item.Level ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.StringAt467(), item.Severity ?? StringTable.cv());
                writer.EndObject();
            }
            writer.EndArray();
            writer.EndObject();
            return writer.ToString();
        }

        /// <summary>
        /// Originator and owner come from user settings; a throwing or null read leaves the
        /// StringTable.cv() fallback, and both are passed to the check runner and written out.
        /// </summary>
        private static string BuildHealthSnapshot(Document doc, Action<string> progress)
        {
            string originator = StringTable.cv();
            string owner = StringTable.cv();
            try { originator = UserSettings.Originator ?? StringTable.cv(); } catch { }
            try { owner = UserSettings.Owner ?? StringTable.cv(); } catch { }

            HealthCheckReport report = new HealthCheckRunner().RunChecks(doc, originator, owner, message =>
            {
                // Null or empty runner messages are dropped; the rest are prefixed before being
                // forwarded.
                if (progress != null && !string.IsNullOrEmpty(message))
                    progress(StringTable.GetCachedString4563() + message);
            });

            JsonWriter writer = new JsonWriter(true);
            writer.BeginObject();
            WriteHeader(writer, doc, StringTable.GetTableString3889());
            writer.WriteNullableStringProperty(StringTable.GetTableString3890(), originator);
            writer.WriteNullableStringProperty(StringTable.GetTableString3891(), owner);
            // Score, grade and totals are copied from the report as produced by the runner.
            writer.WriteLongProperty(StringTable.CachedString1776(), (long)report.Score);
            writer.WriteNullableStringProperty(StringTable.GetTableString3892(), report.Grade ?? StringTable.cv());
            writer.WriteLongProperty(StringTable.GetTableString3893(), (long)report.TotalIssues);
            writer.WriteLongProperty(StringTable.GetTableString3894(), (long)report.TotalElements);
            writer.WriteName(StringTable.StringAt546()).BeginArray();
            foreach (HealthCheckSection section in report.Sections)
            {
                writer.BeginObject();
                writer.WriteNullableStringProperty(StringTable.StringAt465(), section.Key ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.StringAt460(), section.Title ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.GetString3210(), section.Description ?? StringTable.cv());
                // Severity enums are written by name through ToString.
                writer.WriteNullableStringProperty(StringTable.StringAt467(), section.Severity.ToString());
                writer.WriteBoolProperty(StringTable.GetTableString3895(), section.WasSkipped);
                writer.WriteNullableStringProperty(StringTable.GetTableString3896(), section.SkippedReason ?? StringTable.cv());
                writer.WriteLongProperty(StringTable.GetTableString3897(), (long)section.TotalCount);
                writer.WriteName(StringTable.GetTableString3898()).BeginArray();
                foreach (HealthIssue issue in section.Issues)
                {
                    writer.BeginObject();
                    writer.WriteNullableStringProperty(StringTable.StringAt460(), issue.Title ?? StringTable.cv());
                    writer.WriteNullableStringProperty(StringTable.GetTableString3899(), issue.Detail ?? StringTable.cv());
                    writer.WriteLongProperty(StringTable.GetTableString3900(), (long)issue.Count);
                    writer.WriteNullableStringProperty(StringTable.StringAt467(), issue.Severity.ToString());
                    // Counts ids actually written for this issue, so the cap check and the
                    // truncation flag below stay in step.
                    int written = 0;
                    writer.WriteName(StringTable.GetTableString3901()).BeginArray();
                    foreach (ElementId id in issue.ElementIds)
                    {
                        // Stops at MaxElementIdsPerIssue; with 250 ids, 200 are written.
                        if (written >= MaxElementIdsPerIssue) break;
                        writer.WriteLong(ElementSelection.ToIdValue(id));
                        written++;
                    }
                    writer.EndArray();
                    // True when ids were left out; 250 ids against 200 written gives true, 150 ids
                    // gives false.
                    writer.WriteBoolProperty(StringTable.GetTableString3902(), (issue.ElementIds.Count > written));
                    writer.EndObject();
                }
                writer.EndArray();
                writer.EndObject();
            }
            writer.EndArray();
            writer.EndObject();
            return writer.ToString();
        }

        private static string BuildPerformanceSnapshot(Document doc, int maxRecords)
        {
            // A failed project id lookup leaves the StringTable.cv() fallback, which is passed
            // into CollectEntries.
            string projectId = StringTable.cv();
            try { projectId = QuantityExporter.GetProjectUniqueId(doc); } catch { }

            string projectName = StringTable.cv();
            // The same table string is used as the settings key here and as the JSON property name
            // below.
            try { projectName = UserSettings.GetValue(StringTable.GetTableString3903(), StringTable.cv()); } catch { }

            // Records are ordered by Scale, largest first, so a cap keeps the highest-scale
            // records.
            List<ExportRecord> records = QuantityExporter.CollectEntries(doc, projectId, projectName)
                .OrderByDescending(record => record.Scale)
                .ToList();

            // Same cap rule as the disconnected snapshot: values of 0 or less disable it.
            int emitted = maxRecords > 0 && records.Count > maxRecords ? maxRecords : records.Count;

            JsonWriter writer = new JsonWriter(true);
            writer.BeginObject();
            WriteHeader(writer, doc, StringTable.GetTableString3904());
            writer.WriteNullableStringProperty(StringTable.GetTableString3903(), projectName);
            writer.WriteLongProperty(StringTable.GetTableString3905(), (long)records.Count);
            writer.WriteLongProperty(StringTable.GetTableString3906(), (long)emitted);
            // Shares its property name with the disconnected snapshot's truncation flag.
            writer.WriteBoolProperty(StringTable.GetTableString3883(), (emitted < records.Count));
            writer.WriteName(StringTable.GetStringAt1555()).BeginArray();
            for (int i = 0; i < emitted; i++)
            {
                ExportRecord record = records[i];
                writer.BeginObject();
                writer.WriteNullableStringProperty(StringTable.GetTableString3886(), record.Category ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.GetString2670(), record.Description ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.GetTableString3887(), record.Prefix ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.GetString3210(), record.Suffix ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.aHy(), record.Footer ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.GetTableString3907(), record.Label ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.GetTableString3908(), record.Tooltip ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.GetString2662(), record.Owner ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.GetTableString3909(), record.Comment ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.GetTableString3910(), record.Status ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.CachedString1792(), record.Notes ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.GetTableString3911(), record.Code ?? StringTable.cv());
                writer.WriteNullableStringProperty(StringTable.GetTableString3912(), record.Reference ?? StringTable.cv());
                writer.WriteDoubleProperty(StringTable.GetTableString3913(), record.Scale);
                writer.WriteLongProperty(StringTable.GetString2552(), (long)record.Count);
                writer.WriteNullableStringProperty(StringTable.GetString2554(), record.Title ?? StringTable.cv());
                writer.WriteBoolProperty(StringTable.GetTableString3914(), record.IsEnabled);
                writer.EndObject();
            }
            writer.EndArray();
            writer.EndObject();
            return writer.ToString();
        }

        /// <summary>
        /// Returns -1 when building or counting the collector throws, so the status counts can show
        /// a failure.
        /// </summary>
        private static long CountElements(Document doc, Func<FilteredElementCollector> collect)
        {
            try { return collect().GetElementCount(); }
            catch { return -1; }
        }

        /// <summary>
        /// Any exception becomes false.
        /// </summary>
        private static bool SafeBool(Func<bool> read) { try { return read(); } catch { return false; } }

        /// <summary>
        /// Any exception becomes -1; a successful int count is widened to long.
        /// </summary>
        private static long SafeCount(Func<int> read) { try { return read(); } catch { return -1; } }
    }
}
