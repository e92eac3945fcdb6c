/*
 * Builds a plain-text report of one import run from a ReportState, writes it to a per-user folder
 * under local application data, keeps only the newest files there, and later reads numeric ids
 * back out of the most recent report. WriteReport is the entry point: it ensures the folder
 * exists, names the file from the run's local start time, fills it with BuildReportText, then
 * prunes old files. BuildReportText walks the state section by section and hands repeated shapes
 * to AppendCounts, AppendCopyResult and AppendFailures; every label and number format comes from
 * StringTable. ReadLatestReportIds depends on a table string that AppendFailures also writes, so
 * the writer and reader must agree on it.
 */
namespace CadWallImport
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using global::Alignment;
    using global::App.Resources;
    using global::ElementPlacement;
    using global::PELBEZA.Models;
    using global::WallSplitting;

    /// <summary>
    /// Holds no fields. Every member is static, and the only lasting effect of any call is the set
    /// of report files in the folder that ReportFolder returns.
    /// </summary>
    public static class ReportWriter
    {
        /// <summary>
        /// Recomputed on every call rather than cached. WriteReport, ReadLatestReportIds and
        /// PruneOldReports each call it, so all three use the same three-part path under the
        /// current user's local application data folder.
        /// </summary>
        public static string ReportFolder()
        {
            return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), StringTable.AppFolderName(), StringTable.CachedString1110());
        }

        /// <summary>
        /// Returns the full path of the written report. Returns null when state is null, and also
        /// when any step inside the try throws, such as creating the folder or writing the file, so
        /// callers must check for null rather than expect an exception. The other arguments are
        /// only passed through to BuildReportText.
        /// </summary>
        public static string WriteReport(ReportState state, string sourceName, string targetName, DateTime startedAt, TimeSpan duration, string detail)
        {
            // A null state returns before anything touches the disk, so no folder is created and
            // no pruning happens.
            if (state == null)
            {
                return null;
            }

            try
            {
                // CreateDirectory does nothing when the folder already exists, so it only has work
                // to do on the first run or after the folder has been removed.
                Directory.CreateDirectory(ReportFolder());
                // The stamp is built from local time with a table format. Two runs whose start
                // times format to the same stamp get the same file name, and the later
                // WriteAllText overwrites the earlier report.
                var stamp = startedAt.ToLocalTime().ToString(StringTable.CachedString1111());
                var reportPath = Path.Combine(ReportFolder(), StringTable.CachedString1112() + stamp + StringTable.CachedString1113());
                // Passing true to UTF8Encoding makes the file start with a UTF-8 byte order mark.
                // The whole text is built in memory before this single write.
                File.WriteAllText(reportPath, BuildReportText(state, sourceName, targetName, startedAt, duration, detail), new UTF8Encoding(true));
                // Pruning runs after the write, so the report just written counts toward the
                // retained files. PruneOldReports swallows its own failures, so a pruning problem
                // never turns a successful write into a null result.
                PruneOldReports();
                return reportPath;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Assembles the whole report in one StringBuilder. The header and the skipped-count block
        /// print for every state. The comparison section prints only for a valid state whose
        /// Options has processed elements. The pairing, placement, rename, workset and copy
        /// sections print for any valid state. Failures and labels print last, whatever the
        /// validity. Within sections, most lines are guarded by a positive count, so empty
        /// categories leave no line.
        /// </summary>
        private static string BuildReportText(
            ReportState state,
            string sourceName,
            string targetName,
            DateTime startedAt,
            TimeSpan duration,
            string detail)
        {
            // Both format strings are fetched once and reused for every integer and floating-point
            // value in this method. Changing either one changes all matching numeric output
            // together.
            var intFormat = StringTable.CachedString955();
            var doubleFormat = StringTable.CachedString976();
            var text = new StringBuilder();
            text.AppendLine(StringTable.CachedString1114());
            text.AppendLine(StringTable.CachedString1115());
            text.AppendLine();
            // ToLocalTime leaves a Local-kind value unchanged and treats an Unspecified-kind value
            // as UTC, so the printed time depends on how the caller created startedAt.
            text.AppendLine(StringTable.CachedString1116() + startedAt.ToLocalTime().ToString(StringTable.CachedString899()));
            text.AppendLine(StringTable.CachedString1117() + FormatDuration(duration));
            text.AppendLine(StringTable.CachedString1118() + HostLabel());
            text.AppendLine(StringTable.CachedString1119() + sourceName);
            text.AppendLine(StringTable.CachedString1120() + targetName);
            text.AppendLine(StringTable.CachedString1121() + detail);
            text.AppendLine();
            text.AppendLine(StringTable.CachedString1122());
            text.AppendLine(StringTable.CachedString1123());
            // IsValid picks one of two table strings here. The same flag later decides whether the
            // comparison section and the long valid-only tail appear at all.
            text.AppendLine(StringTable.CachedString1124() + (state.IsValid ? StringTable.CachedString1017() : StringTable.CachedString1125()));
            text.AppendLine(StringTable.CachedString1126() + state.ScanIndex.ToString(intFormat));
            text.AppendLine(StringTable.CachedString1127() + state.RetryCount.ToString(intFormat));
            // The processed, error and fail lines are nested inside this check, so when
            // SkippedCount is zero they are left out even if their own counts are positive.
            // SourcePath is appended only when it is non-empty.
            if (state.SkippedCount > 0)
            {
                text.AppendLine(StringTable.CachedString1128() + state.SkippedCount.ToString(intFormat) + (string.IsNullOrEmpty(state.SourcePath) ? StringTable.EmptyText() : StringTable.CachedString1129() + state.SourcePath));
                if (state.ProcessedCount > 0)
                {
                    text.AppendLine(
                        StringTable.CachedString1130() + state.ProcessedCount.ToString(intFormat) + StringTable.CachedString1131() + state.TotalCount.ToString(intFormat) +
                        StringTable.CachedString1132());
                }

                if (state.ErrorCount > 0)
                {
                    text.AppendLine(
                        StringTable.CachedString1133() + state.ErrorCount.ToString(intFormat) + StringTable.CachedString1134() + state.WarningCount.ToString(intFormat) + StringTable.CachedString1135());
                }

                if (state.FailCount > 0)
                {
                    text.AppendLine(StringTable.CachedString1136() + state.FailCount.ToString(intFormat) + StringTable.CachedString1137() + StringTable.CachedString1138());
                }
            }

            text.AppendLine();
            // Options must be non-null and have at least one processed element. A valid run with
            // zero processed elements skips this entire block, including the connection, swap,
            // parameter, routing and detail-list sections, because all of them sit inside it.
            if (state.IsValid && state.Options != null && state.Options.ProcessedCount > 0)
            {
                ElementComparer.ComparisonReport comparison = state.Options;
                text.AppendLine(StringTable.CachedString1139());
                text.AppendLine(StringTable.CachedString1140());
                text.AppendLine(comparison.IsUnchanged ? StringTable.CachedString1142() : StringTable.CachedString1141());
                text.AppendLine();
                text.AppendLine(StringTable.CachedString1143() + comparison.ProcessedCount.ToString(intFormat));
                // The first number is the constant 1 formatted with the floating-point format, not
                // a field of the comparison. The unchanged count follows it.
                text.AppendLine(StringTable.CachedString1144() + 1d.ToString(doubleFormat) + StringTable.CachedString1145() + comparison.UnchangedCount.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1146() + comparison.MovedCount.ToString(intFormat) + StringTable.CachedString1147() + comparison.MaxAlongRun.ToString(doubleFormat) + StringTable.StringAt644());
                // One of two lines prints only when UniqueIds is non-empty. allowedMoved counts
                // the records whose ChangeKind equals a fixed table string and whose TypeKey is
                // among UniqueIds after ToIdValue conversion. When Records is null or empty,
                // allowedMoved stays zero and the fallback line is used.
                if (state.UniqueIds.Count > 0)
                {
                    var allowedMoved = 0;
                    if (comparison.Records != null && comparison.Records.Count > 0)
                    {
                        // A HashSet keeps each Contains check constant-time, so counting over
                        // Records grows with the number of records rather than records times ids.
                        var allowedIds = new HashSet<long>(state.UniqueIds.Select(id => ElementSelection.ToIdValue(id)));
                        allowedMoved = comparison.Records
                            .Count(record => record.ChangeKind == StringTable.CachedString972() && allowedIds.Contains(record.TypeKey));
                    }

                    if (allowedMoved > 0)
                    {
                        // The second number is the rest of MovedCount. For example, MovedCount 12
                        // with 4 matching records prints 4 and 8.
                        text.AppendLine(StringTable.CachedString1148() + allowedMoved.ToString(intFormat) + StringTable.CachedString1149() + (comparison.MovedCount - allowedMoved).ToString(intFormat) + StringTable.CachedString1150());
                    }
                    else
                    {
                        // Reached both when no moved record matched and when Records is missing.
                        // It prints the size of UniqueIds, not a moved count.
                        text.AppendLine(StringTable.CachedString1151() + state.UniqueIds.Count.ToString(intFormat) + StringTable.CachedString1152());
                    }
                }

                text.AppendLine(StringTable.CachedString1153() + comparison.LargeMoveCount.ToString(intFormat) + StringTable.CachedString1147() + comparison.MaxLargeMove.ToString(intFormat) + StringTable.CachedString1154());
                text.AppendLine(StringTable.CachedString1155() + comparison.MaxMoveDistance.ToString(doubleFormat) + StringTable.CachedString1156() + StringTable.CachedString1157());
                // The vertical-shift line needs MaxVerticalShift to exceed MaxMoveDistance by more
                // than 1. For example, with a distance of 2.5, a shift of 3.4 prints nothing and a
                // shift of 3.6 prints the line together with SlopeChangedCount.
                if (comparison.MaxVerticalShift > comparison.MaxMoveDistance + 1d)
                {
                    text.AppendLine(StringTable.CachedString1158() + comparison.MaxVerticalShift.ToString(doubleFormat) + StringTable.CachedString1156() + StringTable.CachedString1159() + comparison.SlopeChangedCount.ToString(intFormat) + StringTable.CachedString1160());
                }

                // Either a slope difference above 1 or any sign change opens this block. The
                // sign-count suffix is added only when SlopeSignCount is positive, and the three
                // advice lines print whenever the block does.
                if (comparison.MaxSlopeDifference > 1d || comparison.SlopeSignCount > 0)
                {
                    text.AppendLine(StringTable.CachedString1161() + comparison.MaxSlopeDifference.ToString(doubleFormat) + StringTable.StringAt644() + (comparison.SlopeSignCount > 0 ? StringTable.CachedString1162() + comparison.SlopeSignCount.ToString(intFormat) + StringTable.CachedString1163() : StringTable.EmptyText()));
                    text.AppendLine(StringTable.CachedString1164());
                    text.AppendLine(StringTable.CachedString1165());
                    text.AppendLine(StringTable.CachedString1166());
                }

                // Entered when either count is positive. The label line and the Cursor line each
                // have their own guard inside. Every entry of ParameterLog is printed with no
                // limit, unlike the capped lists elsewhere in the report.
                if (comparison.ParamChangedCount > 0 || comparison.LabelChangedCount > 0)
                {
                    text.AppendLine();
                    text.AppendLine(StringTable.CachedString1167() + comparison.ParamChangedCount.ToString(intFormat) + StringTable.CachedString1147() + comparison.MaxParamDifference.ToString(intFormat) + StringTable.CachedString1168());
                    if (comparison.LabelChangedCount > 0)
                    {
                        text.AppendLine(StringTable.CachedString1169() + comparison.LabelChangedCount.ToString(intFormat));
                    }

                    if (state.Cursor > 0)
                    {
                        text.AppendLine(StringTable.CachedString1170() + state.Cursor.ToString(intFormat));
                    }

                    text.AppendLine(StringTable.CachedString1171());
                    text.AppendLine(StringTable.CachedString1172());
                    text.AppendLine(StringTable.CachedString1173());
                    text.AppendLine(StringTable.CachedString1174());
                    text.AppendLine(StringTable.CachedString1175());
                    foreach (var line in comparison.ParameterLog)
                    {
                        text.AppendLine(StringTable.CachedString1176() + line);
                    }
                }

                // Needs a non-null Project with SourceCount above zero. The comparison section
                // must already have been entered for this block to run.
                if (state.Project != null && state.Project.SourceCount > 0)
                {
                    ConnectionAnalyzer.ConnectionSummary connections = state.Project;
                    text.AppendLine();
                    text.AppendLine(
                        StringTable.CachedString1177() + connections.SourceCount.ToString(intFormat) + StringTable.CachedString1178() + connections.ExistingCount.ToString(intFormat) + StringTable.CachedString1179());
                    // Counts the records whose StatusMessage equals one table string exactly. The
                    // == comparison is ordinal and case-sensitive, so a message that differs only
                    // in case is not counted.
                    text.AppendLine(
                        StringTable.CachedString1180() + connections.Records
                            .Count(record => record.StatusMessage == StringTable.GetCachedString2117())
                            .ToString(intFormat));
                    // Each of the five category lines that follow prints only when its own count
                    // is positive.
                    if (connections.NewRecords.Count > 0)
                    {
                        text.AppendLine(StringTable.CachedString1181() + connections.NewRecords.Count.ToString(intFormat));
                    }

                    if (connections.UpgradedRecords.Count > 0)
                    {
                        text.AppendLine(StringTable.CachedString1182() + connections.UpgradedRecords.Count.ToString(intFormat));
                    }

                    if (connections.AlignmentGainedRecords.Count > 0)
                    {
                        text.AppendLine(StringTable.CachedString1183() + connections.AlignmentGainedRecords.Count.ToString(intFormat));
                    }

                    if (connections.DiameterChangedCount > 0)
                    {
                        text.AppendLine(StringTable.CachedString1184() + connections.DiameterChangedCount.ToString(intFormat) + StringTable.CachedString1185());
                    }

                    if (connections.UnmappedCount > 0)
                    {
                        text.AppendLine(StringTable.CachedString1186() + connections.UnmappedCount.ToString(intFormat));
                    }

                    // Samples at most 15 records in a fixed order: new first, then upgraded, then
                    // alignment-gained. Later categories may not appear when earlier ones fill the
                    // quota. For example, 10 new and 8 upgraded records print all 10 new and the
                    // first 5 upgraded.
                    foreach (ConnectionAnalyzer.ConnectionRecord record in connections.NewRecords
                            .Concat(connections.UpgradedRecords)
                            .Concat(connections.AlignmentGainedRecords)
                            .Take(15))
                    {
                        // For each end, the existing size is shown only when it is non-empty and
                        // differs from the new size, so an unchanged size adds no extra text.
                        text.AppendLine(StringTable.CachedString1187() + record.FromElementId + StringTable.CachedString1188() + record.FromConnectedId + StringTable.CachedString1189() + record.FromCategory + StringTable.StringAt698() + record.FromSize + (string.IsNullOrEmpty(record.ExistingFromSize) || record.ExistingFromSize == record.FromSize ? StringTable.EmptyText() : StringTable.CachedString1190() + record.ExistingFromSize) + StringTable.CachedString716() + record.FromLabel + StringTable.CachedString1191() + StringTable.CachedString1192() + record.ToElementId + StringTable.CachedString1188() + record.ToConnectedId + StringTable.CachedString1189() + record.ToCategory + StringTable.StringAt698() + record.ToSize + (string.IsNullOrEmpty(record.ExistingToSize) || record.ExistingToSize == record.ToSize ? StringTable.EmptyText() : StringTable.CachedString1190() + record.ExistingToSize) + StringTable.CachedString716() + record.ToLabel + StringTable.CachedString1193() + record.StatusMessage);
                    }

                    // The project name closes the connection section, and only when it is
                    // non-empty.
                    if (!string.IsNullOrEmpty(state.ProjectName))
                    {
                        text.AppendLine(StringTable.CachedString1194() + state.ProjectName);
                    }
                }

                if (state.Mapping != null)
                {
                    // The section opens only when something was swapped or mismatched. Positive
                    // invalid, missing, rolled-back or failed counts do not open it on their own.
                    if (state.Mapping.MismatchCount() > 0 ||
                        state.Mapping.SwappedCount() > 0)
                    {
                        TypeSwapper.SwapReport swaps = state.Mapping;
                        text.AppendLine();
                        text.AppendLine(
                            StringTable.CachedString1195() + swaps.SwappedCount().ToString(intFormat) + StringTable.StringAt661() + swaps.MismatchCount().ToString(intFormat) + StringTable.CachedString1196());
                        if (swaps.InvalidTypeCount() > 0)
                        {
                            text.AppendLine(
                                StringTable.CachedString1197() + swaps.InvalidTypeCount().ToString(intFormat) + StringTable.CachedString1198() +
                                StringTable.CachedString1199());
                        }

                        if (swaps.MissingTypeCount() > 0)
                        {
                            text.AppendLine(StringTable.CachedString1200() + swaps.MissingTypeCount().ToString(intFormat));
                        }

                        if (swaps.RolledBackCount() > 0)
                        {
                            text.AppendLine(StringTable.CachedString1201() + swaps.RolledBackCount().ToString(intFormat));
                        }

                        if (swaps.FailedCount() > 0)
                        {
                            text.AppendLine(StringTable.CachedString1202() + swaps.FailedCount().ToString(intFormat));
                        }

                        // Swap counts are listed largest first and cut to 15. Messages are the
                        // first 15 in the order Messages returns them.
                        foreach (KeyValuePair<string, int> pair in swaps.SwapCounts()
                                    .OrderByDescending(item => item.Value)
                                    .Take(15))
                        {
                            text.AppendLine(StringTable.CachedString1176() + pair.Value.ToString(intFormat) + StringTable.CachedString1203() + pair.Key);
                        }

                        foreach (string message in swaps.Messages().Take(15))
                        {
                            text.AppendLine(StringTable.CachedString1176() + message);
                        }

                        // These three advice lines print whenever the swap section does, whatever
                        // the individual counts.
                        text.AppendLine(StringTable.CachedString1204());
                        text.AppendLine(StringTable.CachedString1205());
                        text.AppendLine(StringTable.CachedString1206());
                    }
                }

                if (state.Parameters != null)
                {
                    text.AppendLine();
                    text.AppendLine(StringTable.CachedString1207());
                    text.AppendLine(StringTable.CachedString784() + state.Parameters.BuildDescription);
                    // When HasDifferences is false, only the build description is printed. The
                    // angle block compares AngleDegrees against the shared tolerance constant and
                    // formats the angle and the deviation with their own format string, not the
                    // shared double format.
                    if (state.Parameters.HasDifferences)
                    {
                        if (state.Parameters.AngleDegrees > LocationTransforms.CoordinateComparison.MaxAngleTolerance)
                        {
                            text.AppendLine(
                                StringTable.CachedString1208() + state.Parameters.AngleDegrees.ToString(StringTable.CachedString1209()) + StringTable.StringAt644() + StringTable.CachedString1210() + state.Parameters.PointCount.ToString(intFormat) + StringTable.CachedString1211());
                            text.AppendLine(StringTable.CachedString1212());
                            text.AppendLine(StringTable.CachedString1213());
                            text.AppendLine(StringTable.CachedString1214());
                        }

                        // Printed for any difference, whether or not the angle exceeded the
                        // tolerance. DistanceMm uses a third, separate format string.
                        text.AppendLine(
                            StringTable.CachedString1215() + state.Parameters.MaxDeviation.ToString(StringTable.CachedString1209()) + StringTable.StringAt644() + StringTable.CachedString1216() + state.Parameters.DistanceMm.ToString(StringTable.CachedString1217()) + StringTable.CachedString1218());
                        text.AppendLine(StringTable.CachedString1219());
                        text.AppendLine(StringTable.CachedString1220());
                        text.AppendLine(StringTable.CachedString1221());
                    }
                }

                // Needs non-null Settings with at least one entry. The instance total is appended
                // to the matched line only when TotalInstances is positive.
                if (state.Settings != null && state.Settings.Entries.Count > 0)
                {
                    RoutingComparison.ComparisonResult routing = state.Settings;
                    text.AppendLine();
                    text.AppendLine(StringTable.CachedString1222());
                    text.AppendLine(StringTable.CachedString1223() + routing.MatchedCount.ToString(intFormat) + (routing.TotalInstances <= 0 ? StringTable.EmptyText() : StringTable.CachedString1224() + routing.TotalInstances.ToString(intFormat) + StringTable.CachedString1225()));
                    text.AppendLine(StringTable.CachedString1226() + routing.UnmatchedCount.ToString(intFormat));
                    text.AppendLine(StringTable.CachedString1227() + routing.MismatchedCount.ToString(intFormat) + StringTable.CachedString1198() + StringTable.CachedString1228());
                    text.AppendLine(StringTable.CachedString784() + routing.Summary);
                    // Lists up to 10 matched entries that carry warnings, largest InstanceCount
                    // first, each with at most 6 warnings, so this loop can write up to 70 lines.
                    foreach (RoutingComparison.TypeComparison entry in routing.Entries
                                .Where(item => item.IsMatched && item.HasWarnings)
                                .OrderByDescending(item => item.InstanceCount)
                                .Take(10))
                    {
                        text.AppendLine(StringTable.CachedString1176() + entry.TypeName + StringTable.CachedString1229() + entry.CategoryName + StringTable.CachedString1193() + entry.InstanceCount.ToString(intFormat) + StringTable.CachedString1225());
                        foreach (string warning in entry.Warnings.Take(6))
                        {
                            text.AppendLine(StringTable.CachedString1230() + warning);
                        }
                    }

                    // Unmatched entries are taken in their stored order, not sorted, and capped at
                    // 6.
                    foreach (RoutingComparison.TypeComparison entry in routing.Entries
                                .Where(item => !item.IsMatched)
                                .Take(6))
                    {
                        text.AppendLine(StringTable.CachedString1176() + entry.TypeName + StringTable.CachedString1231() + entry.InstanceCount.ToString(intFormat) + StringTable.CachedString1232() + StringTable.CachedString1233());
                    }
                }

                // Still inside the comparison block, so these messages, the added, location and
                // unmatched counts and the detail lists below appear only when that block ran.
                if (comparison.TopMessages.Count > 0)
                {
                    text.AppendLine(StringTable.CachedString1234());
                    foreach (string message in comparison.TopMessages)
                    {
                        text.AppendLine(StringTable.CachedString1176() + message);
                    }
                }

                // Epoch only decides whether the suffix appears. When Epoch is positive the suffix
                // shows Anchor and Mark; Epoch itself is never printed.
                text.AppendLine(StringTable.CachedString1235() + comparison.AddedCount.ToString(intFormat) + (state.Epoch <= 0 ? StringTable.EmptyText() : StringTable.CachedString1162() + state.Anchor.ToString(intFormat) + StringTable.CachedString1236() + StringTable.CachedString1237() + state.Mark.ToString(intFormat)));
                if (state.ArrivedAfterAll > 0)
                {
                    text.AppendLine(StringTable.CachedString1238() + state.ArrivedAfterAll.ToString(intFormat) + StringTable.CachedString1198() + StringTable.CachedString1239());
                }

                text.AppendLine(StringTable.CachedString1240() + comparison.NoLocationCount.ToString(intFormat) + StringTable.CachedString1241());
                text.AppendLine(StringTable.CachedString1242() + comparison.UnmatchedCount.ToString(intFormat) + StringTable.CachedString1243());
                // Entered when Tag or Bits is positive. Code and Mode are printed inside, but they
                // cannot open the block on their own.
                if (state.Tag > 0 || state.Bits > 0)
                {
                    text.AppendLine();
                    text.AppendLine(
                        StringTable.CachedString1244() + state.Tag.ToString(intFormat) + StringTable.CachedString1210() + state.Code.ToString(intFormat) + StringTable.CachedString1245() + state.Mode.ToString(intFormat) + StringTable.CachedString1246());
                    if (state.Marker > 0)
                    {
                        text.AppendLine(StringTable.CachedString1247() + state.Marker.ToString(intFormat));
                    }

                    if (state.Kind > 0)
                    {
                        text.AppendLine(StringTable.CachedString1248() + state.Kind.ToString(intFormat));
                    }

                    if (state.Bits > 0)
                    {
                        text.AppendLine(StringTable.CachedString1249() + state.Bits.ToString(intFormat));
                    }

                    text.AppendLine(StringTable.CachedString1250());
                    text.AppendLine(StringTable.CachedString1251());
                    text.AppendLine(StringTable.CachedString1252());
                    text.AppendLine(StringTable.CachedString1253());
                    text.AppendLine(StringTable.CachedString1254());
                    text.AppendLine(StringTable.CachedString1255());
                    text.AppendLine(StringTable.CachedString1256());
                    text.AppendLine(StringTable.CachedString1257());
                    // The RenameMap table sits inside the Tag/Bits block, so it is left out when
                    // both are zero, even if the map has entries.
                    AppendCounts(text, StringTable.CachedString1258(), state.RenameMap);
                    // Shows at most 20 warnings. With 27 warnings, the first 20 are listed and the
                    // overflow line reports 7 and 27.
                    foreach (string warning in state.Warnings.Take(20))
                    {
                        text.AppendLine(StringTable.CachedString1176() + warning);
                    }

                    if (state.Warnings.Count > 20)
                    {
                        text.AppendLine(
                            StringTable.CachedString1259() + (state.Warnings.Count - 20).ToString(intFormat) + StringTable.CachedString1260() + state.Warnings.Count.ToString(intFormat));
                    }
                }

                // These count tables and line lists print whenever they are non-empty.
                // AppendCounts writes nothing, not even its title, for a null or empty dictionary.
                AppendCounts(text, StringTable.CachedString1261(), comparison.ParameterNameCounts);
                AppendCounts(text, StringTable.CachedString1262(), comparison.MovedCategoryCounts);
                if (comparison.LargeMoveLines.Count > 0)
                {
                    text.AppendLine(StringTable.CachedString1263());
                    foreach (string line in comparison.LargeMoveLines)
                    {
                        text.AppendLine(StringTable.CachedString1176() + line);
                    }
                }

                if (comparison.MovedLines.Count > 0)
                {
                    text.AppendLine(StringTable.CachedString1264());
                    foreach (string line in comparison.MovedLines)
                    {
                        text.AppendLine(StringTable.CachedString1176() + line);
                    }
                }

                AppendCounts(text, StringTable.CachedString1265(), comparison.LargeMoveCategoryCounts);
                if (comparison.SlopeLines.Count > 0)
                {
                    text.AppendLine(StringTable.CachedString1266());
                    foreach (string line in comparison.SlopeLines)
                    {
                        text.AppendLine(StringTable.CachedString1176() + line);
                    }
                }

                text.AppendLine();
                text.AppendLine(StringTable.CachedString1267());
                // When SignFlipped is false, a single table line stands in for the parameter
                // detail. When it is true, the compared, logged and changed-element counts, the
                // tally table and every ParameterLines entry print.
                if (!comparison.SignFlipped)
                {
                    text.AppendLine(StringTable.CachedString1268());
                }
                else
                {
                    text.AppendLine(StringTable.CachedString1269() + comparison.ComparedCount.ToString(intFormat));
                    text.AppendLine(StringTable.CachedString1270() + comparison.ParameterLogCount.ToString(intFormat));
                    text.AppendLine(StringTable.CachedString1271() + comparison.ElementsWithParamChanges.ToString(intFormat));
                    text.AppendLine(StringTable.CachedString1272());
                    text.AppendLine(StringTable.CachedString1273());
                    AppendCounts(text, StringTable.CachedString1274(), comparison.ParameterChangeTallies);
                    if (comparison.ParameterLines.Count > 0)
                    {
                        text.AppendLine(StringTable.CachedString1275());
                        foreach (string line in comparison.ParameterLines)
                        {
                            text.AppendLine(StringTable.CachedString1276() + line);
                        }
                    }
                }

                text.AppendLine();
            }

            // This tail depends only on IsValid, not on Options. A valid run with no comparison
            // still reports pairing, placement, renames, worksets and the copy result.
            if (state.IsValid)
            {
                text.AppendLine(StringTable.CachedString1277());
                text.AppendLine(StringTable.CachedString1278());
                text.AppendLine(StringTable.CachedString1279() + state.PairsByKey.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1280() + state.PairsByPosition.ToString(intFormat) + StringTable.CachedString1281());
                text.AppendLine(StringTable.CachedString1282() + state.UnpairedSources.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1283() + state.Phase.ToString(intFormat));
                text.AppendLine(
                    StringTable.CachedString1284() + state.Step.ToString(intFormat) + StringTable.CachedString1147() + state.Scale.ToString(intFormat) + StringTable.StringAt644());
                text.AppendLine(StringTable.CachedString1285() + state.Batch.ToString(intFormat) + StringTable.CachedString1198() + StringTable.CachedString1286());
                text.AppendLine(StringTable.CachedString1287() + state.Chunk.ToString(intFormat));
                // Entered when Slot or Tier is positive. The first line prints Batch minus Slot;
                // for example, Batch 50 and Slot 8 give 42. Tier gets its own line only when
                // positive.
                if (state.Slot > 0 || state.Tier > 0)
                {
                    text.AppendLine(StringTable.CachedString1288() + (state.Batch - state.Slot).ToString(intFormat));
                    text.AppendLine(
                        StringTable.CachedString1289() + state.Slot.ToString(intFormat) + StringTable.CachedString1210() + state.Bucket.ToString(intFormat) +
                        StringTable.CachedString1290());
                    if (state.Tier > 0)
                    {
                        text.AppendLine(StringTable.CachedString1291() + state.Tier.ToString(intFormat));
                    }
                }

                if (state.Queue > 0)
                {
                    text.AppendLine(StringTable.CachedString1292() + state.Queue.ToString(intFormat) + StringTable.CachedString1293());
                }

                // Step is printed here as well as in the earlier step line, so both show the same
                // value.
                if (state.Group > 0)
                {
                    text.AppendLine();
                    text.AppendLine(
                        StringTable.CachedString1294() + state.Group.ToString(intFormat) + StringTable.CachedString1295() + StringTable.CachedString1296() + state.Step.ToString(intFormat) + StringTable.CachedString1297());
                    text.AppendLine(StringTable.CachedString1298() + state.Cluster.ToString(intFormat));
                    if (state.Lane > 0)
                    {
                        text.AppendLine(StringTable.CachedString1299() + state.Lane.ToString(intFormat) + StringTable.CachedString1198() + StringTable.CachedString1300());
                    }

                    if (state.Pool > 0)
                    {
                        text.AppendLine(StringTable.CachedString1291() + state.Pool.ToString(intFormat));
                    }

                    text.AppendLine(StringTable.CachedString1301());
                }

                // The Counters table prints only when non-empty, and it prints whether or not the
                // Group block above ran.
                AppendCounts(text, StringTable.CachedString1302(), state.Counters);
                if (state.Notes.Count > 0)
                {
                    text.AppendLine(StringTable.CachedString1303());
                    foreach (string note in state.Notes)
                    {
                        text.AppendLine(StringTable.CachedString1176() + note);
                    }
                }

                text.AppendLine();
                text.AppendLine(StringTable.CachedString1304() + state.Inserted.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1305() + state.Deleted.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1306() + state.Merged.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1307() + state.Renamed.ToString(intFormat));
                AppendCounts(text, StringTable.CachedString1308(), state.TypeCodes);
                text.AppendLine();
                if (state.RoutingElementsCreated > 0)
                {
                    text.AppendLine(StringTable.CachedString1309() + state.RoutingElementsCreated.ToString(intFormat) + StringTable.CachedString1310() + StringTable.CachedString1311());
                }

                text.AppendLine(StringTable.CachedString1312() + state.MaxDepth.ToString(intFormat) + StringTable.CachedString1313());
                // Tolerance is shown only when MaxDepth is positive. The MaxDepth line itself
                // prints even at zero.
                if (state.MaxDepth > 0)
                {
                    text.AppendLine(StringTable.CachedString1314() + state.Tolerance.ToString(doubleFormat) + StringTable.CachedString1315());
                }

                text.AppendLine();
                text.AppendLine(StringTable.CachedString1316() + state.Mismatched.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1317() + state.Flags.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1318() + state.Version.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1319() + state.Ratio.ToString(doubleFormat) + StringTable.StringAt680());
                text.AppendLine(StringTable.CachedString1320() + state.Elapsed.ToString(doubleFormat) + StringTable.StringAt680());
                text.AppendLine(StringTable.CachedString1321());
                AppendCounts(text, StringTable.CachedString1322(), state.Keywords);
                // Up to 200 pending ids are joined on a single line with one separator string,
                // each converted by ToIdText. Ids beyond 200 are dropped with no overflow line.
                if (state.PendingIds.Count > 0)
                {
                    text.AppendLine(StringTable.CachedString1323());
                    text.AppendLine(
                        StringTable.CachedString1176() + string.Join(
                            StringTable.CachedString716(),
                            state.PendingIds
                                .Take(200)
                                .Select(id => ElementSelection.ToIdText(id))));
                }

                text.AppendLine();
                text.AppendLine(StringTable.CachedString1324());
                text.AppendLine(StringTable.CachedString1325());
                text.AppendLine(StringTable.CachedString1326() + state.Level.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1327() + state.Offset.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1328() + state.Stride.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1329() + state.Padding.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1330() + state.Margin.ToString(intFormat));
                // The four counts below and the three closing lines need a positive Margin. The
                // retry detail between them also needs IsEnabled.
                if (state.Margin > 0)
                {
                    text.AppendLine(StringTable.CachedString1331() + state.Gap.ToString(intFormat));
                    text.AppendLine(StringTable.CachedString1332() + state.NotFound.ToString(intFormat));
                    text.AppendLine(StringTable.CachedString1333() + state.OutOfRange.ToString(intFormat));
                    text.AppendLine(StringTable.CachedString1334() + state.Ambiguous.ToString(intFormat));
                    if (state.IsEnabled)
                    {
                        text.AppendLine();
                        text.AppendLine(StringTable.CachedString1335());
                        text.AppendLine(StringTable.CachedString1336());
                        text.AppendLine(StringTable.CachedString1337());
                        text.AppendLine(StringTable.CachedString1338());
                        text.AppendLine();
                        text.AppendLine(StringTable.CachedString1339());
                        text.AppendLine(StringTable.CachedString1340());
                        // The first value is Attempts plus SettledJoints and the second is Level. For
                        // example, 3 + 2 of 10 prints 5 and 10. The Generation suffix appears only
                        // when Generation is positive.
                        text.AppendLine(
                            StringTable.CachedString1341() + (state.Attempts + state.SettledJoints).ToString(intFormat) + StringTable.StringAt661() + state.Level.ToString(intFormat)
                            + (state.Generation <= 0 ? StringTable.EmptyText() : StringTable.CachedString1210() + state.Generation.ToString(intFormat) + StringTable.CachedString1342()));
                        text.AppendLine(StringTable.CachedString1343() + state.BatchSize.ToString(intFormat));
                        text.AppendLine(StringTable.CachedString1332() + state.RetryNotFound.ToString(intFormat) + StringTable.CachedString1344());
                        text.AppendLine(StringTable.CachedString1333() + state.Weight.ToString(intFormat) + StringTable.CachedString1345());
                        text.AppendLine(StringTable.CachedString1334() + state.Rank.ToString(intFormat) + StringTable.CachedString1346());
                        text.AppendLine(StringTable.CachedString1347() + state.Score.ToString(intFormat));
                        text.AppendLine(StringTable.CachedString1348() + state.Sequence.ToString(intFormat));
                        text.AppendLine(StringTable.CachedString1349() + state.RetryErrors.ToString(intFormat));
                        // The per-name table and the message list both need a non-empty NameIndex.
                        // Names are listed by count, largest first.
                        if (state.NameIndex.Count > 0)
                        {
                            text.AppendLine();
                            text.AppendLine(StringTable.CachedString1350());
                            foreach (KeyValuePair<string, int> pair in state.NameIndex
                                        .OrderByDescending(item => item.Value))
                            {
                                // PadLeft(6) right-aligns each count in six characters. For
                                // example, 42 gets four leading spaces. Counts of seven or more
                                // digits push their names out of line.
                                text.AppendLine(StringTable.CachedString1230() + pair.Value.ToString(intFormat).PadLeft(6) + StringTable.CachedString1198() + pair.Key);
                            }

                            // Messages are nested under the NameIndex check, so an empty NameIndex
                            // hides them even when Messages has entries. At most 24 are listed.
                            if (state.Messages.Count > 0)
                            {
                                text.AppendLine(StringTable.CachedString1351());
                                foreach (string message in state.Messages.Take(24))
                                {
                                    text.AppendLine(StringTable.CachedString1230() + message);
                                }
                            }
                        }
                    }

                    text.AppendLine(StringTable.CachedString1352() + state.Checkpoint.ToString(intFormat) + StringTable.CachedString1353());
                    text.AppendLine(StringTable.CachedString1354() + state.Found.ToString(intFormat) + StringTable.CachedString1355());
                    text.AppendLine(StringTable.CachedString1356() + state.Skipped.ToString(intFormat) + StringTable.CachedString1357());
                    text.AppendLine(StringTable.CachedString1358());
                }

                // These four counts print for every valid state, outside the Margin block.
                text.AppendLine(StringTable.CachedString1359() + state.LoadedCount.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1360() + state.FirstRow.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1361() + state.FirstPassBridged.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1362() + state.Height.ToString(intFormat));
                text.AppendLine();
                // Needs a non-null, non-empty Families list. Index 0 is read below, so the
                // emptiness check also guards that access.
                if (state.Families != null && state.Families.Count > 0)
                {
                    var placed = DimensionCreator.CountPlaced(state.Families);
                    // expected falls back to placed when Options is null, which makes the
                    // shortfall line below impossible in that case. Otherwise it counts records
                    // whose ChangeKind is not a fixed table string, plus those that are but have
                    // IsVerticalFlip set.
                    var expected = state.Options == null
                        ? placed
                        : state.Options
                            .Records
                            .Count(record => record.ChangeKind != StringTable.CachedString973() || record.IsVerticalFlip);
                    // The mode comes from the first family alone and sets the heading for all
                    // families.
                    var groupedMode = state.Families[0].UsesGrouping();
                    text.AppendLine();
                    text.AppendLine(StringTable.CachedString1363() + (groupedMode ? StringTable.CachedString1365() : StringTable.CachedString1364()));
                    text.AppendLine(
                        StringTable.CachedString784() + state.Families.Count.ToString(intFormat) + StringTable.CachedString1366() + placed.ToString(intFormat) + StringTable.CachedString1367() +
                        expected.ToString(intFormat) + StringTable.StringAt698() + StringTable.CachedString1368());
                    // Only a shortfall is reported, and nothing extra prints when more were placed
                    // than expected. For example, 18 placed against 20 expected prints 2.
                    if (placed < expected)
                    {
                        text.AppendLine(StringTable.CachedString1369() + (expected - placed).ToString(intFormat) + StringTable.CachedString1370() + StringTable.CachedString1371());
                    }

                    text.AppendLine();
                    // Families are numbered from 1. The index uses plain ToString, not the integer
                    // format used elsewhere.
                    var index = 1;
                    foreach (DimensionCreator.FamilyRecord family in state.Families)
                    {
                        text.AppendLine(
                            StringTable.CachedString784() + index.ToString() + StringTable.CachedString1372() +
                            family.Count.ToString(intFormat) + StringTable.CachedString1373() + StringTable.CachedString1374() +
                            family.Centre.X.ToString(doubleFormat) + StringTable.CachedString1375() +
                            family.Centre.Y.ToString(doubleFormat) + StringTable.CachedString1198() + StringTable.CachedString1376() +
                            family.Centre.Z.ToString(doubleFormat) + StringTable.CachedString1377() +
                            family.Rotation().ToString(intFormat) + StringTable.StringAt644());
                        text.AppendLine(
                            StringTable.CachedString1378() + family.Width().ToString(doubleFormat) +
                            StringTable.CachedString1379() + family.Depth().ToString(doubleFormat) +
                            StringTable.CachedString1379() + family.Height().ToString(doubleFormat)
                            + StringTable.StringAt680());
                        // Each family shows its six most frequent types, largest count first,
                        // joined with one separator string.
                        text.AppendLine(
                            StringTable.CachedString1276() + string.Join(
                                StringTable.CachedString982(),
                                family.TypeCounts()
                                    .OrderByDescending(item => item.Value)
                                    .Take(6)
                                    .Select(item => item.Key + StringTable.StringAt698() + item.Value.ToString(intFormat))));
                        if (family.HostIds().Count > 0)
                        {
                            // A marker is appended when HostIdsTruncated reports that the host
                            // list was cut. Orphan ids below have no such marker.
                            text.AppendLine(StringTable.CachedString1380() + string.Join(StringTable.StringAt698(), family.HostIds()) + (family.HostIdsTruncated() ? StringTable.CachedString1381() : StringTable.EmptyText()));
                        }

                        if (family.OrphanIds().Count > 0)
                        {
                            text.AppendLine(StringTable.CachedString1382() + string.Join(StringTable.StringAt698(), family.OrphanIds()));
                        }

                        text.AppendLine();
                        index++;
                    }
                }

                text.AppendLine(StringTable.CachedString1383());
                text.AppendLine(StringTable.CachedString1384());
                // Column is printed in both branches. With renames present, the rows not renamed
                // are grouped by Reason and listed with the most frequent reason first. Renamed
                // rows count only toward the total.
                if (state.SystemRenames.Count > 0)
                {
                    text.AppendLine(
                        StringTable.CachedString1385() + state.Column.ToString(intFormat) +
                        StringTable.StringAt661() + state.SystemRenames.Count.ToString(intFormat) + StringTable.CachedString1386());
                    foreach (IGrouping<string, SystemRenameRow> group in state.SystemRenames
                                 .Where(row => !row.Renamed)
                                 .GroupBy(row => row.Reason)
                                 .OrderByDescending(item => item.Count()))
                    {
                        text.AppendLine(StringTable.CachedString1387() + group.Key + StringTable.CachedString983() + group.Count().ToString(intFormat));
                    }
                }
                else
                {
                    text.AppendLine(StringTable.CachedString1385() + state.Column.ToString(intFormat));
                }

                text.AppendLine(StringTable.CachedString1388() + state.Width.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1389() + state.Updated.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1390() + state.Created.ToString(intFormat));
                AppendCounts(text, StringTable.CachedString1391(), state.ColumnAliases);
                text.AppendLine();
                text.AppendLine(StringTable.CachedString1392());
                text.AppendLine(StringTable.CachedString1278());
                text.AppendLine(StringTable.CachedString1393() + state.WorksetsKept.ToString(intFormat));
                text.AppendLine(StringTable.CachedString1394() + state.WorksetsCreated.ToString(intFormat));
                text.AppendLine(StringTable.GetStringAt1395() + state.LeftOnActiveWorkset.ToString(intFormat));
                text.AppendLine();
                // The copy result closes the valid-only section, and AppendCopyResult writes
                // nothing when Job is null.
                AppendCopyResult(text, state.Job);
            }

            // Failures and labels print for every state, valid or not. AppendFailures always
            // writes its heading, even when there are no failures.
            AppendFailures(text, state.Failures);
            if (state.Labels.Count > 0)
            {
                text.AppendLine(StringTable.GetStringAt1396());
                text.AppendLine(StringTable.GetStringAt1397());
                // Each label is followed by a blank line, which separates labels from one another
                // and from any text that follows.
                foreach (string label in state.Labels)
                {
                    text.AppendLine(label);
                    text.AppendLine();
                }
            }

            return text.ToString();
        }

        /// <summary>
        /// Writes nothing for a null result. An aborted copy prints only its heading, the error
        /// message and a blank line. Otherwise every counter prints, zero or not, followed by the
        /// optional name and count lists.
        /// </summary>
        private static void AppendCopyResult(StringBuilder text, ElementCopier.CopyResult result)
        {
            if (result == null)
            {
                return;
            }

            var intFormat = StringTable.CachedString955();
            text.AppendLine(StringTable.GetStringAt1398());
            text.AppendLine(StringTable.GetStringAt1399());
            if (result.Aborted)
            {
                text.AppendLine(StringTable.GetStringAt1400() + result.ErrorMessage);
                text.AppendLine();
                return;
            }

            text.AppendLine(StringTable.GetStringAt1401() + result.CopiedCount.ToString(intFormat));
            text.AppendLine(StringTable.GetStringAt1402() + result.TotalMatched.ToString(intFormat));
            text.AppendLine(StringTable.GetStringAt1403() + result.BuiltInMatched.ToString(intFormat));
            text.AppendLine(StringTable.GetStringAt1404() + result.SharedMatched.ToString(intFormat));
            text.AppendLine(StringTable.GetStringAt1405() + result.NameMatched.ToString(intFormat));
            text.AppendLine(StringTable.GetStringAt1406() + result.UnsupportedBuiltIn.ToString(intFormat));
            text.AppendLine(StringTable.GetStringAt1407() + result.ExcludedCount.ToString(intFormat));
            text.AppendLine(StringTable.GetStringAt1408() + result.ElementIdSkipped.ToString(intFormat));
            text.AppendLine(StringTable.GetStringAt1409() + result.TypeMismatch.ToString(intFormat));
            text.AppendLine(StringTable.GetStringAt1410() + result.ConditionalSkipped.ToString(intFormat));
            text.AppendLine(StringTable.GetStringAt1411() + result.AmbiguousMatches.ToString(intFormat));
            text.AppendLine(StringTable.GetStringAt1412() + result.ReadOnlySkipped.ToString(intFormat));
            text.AppendLine(StringTable.GetStringAt1413() + result.NotFound.ToString(intFormat));
            text.AppendLine(StringTable.GetStringAt1414() + result.Failed.ToString(intFormat));
            text.AppendLine(StringTable.GetStringAt1415() + result.BatchFailures.ToString(intFormat));
            text.AppendLine(StringTable.GetStringAt1416() + result.AmbiguousKeyCount.ToString(intFormat));
            if (result.CopiedParameterNames.Count > 0)
            {
                text.AppendLine();
                text.AppendLine(StringTable.GetStringAt1417());
                // Names are sorted with the default string comparer, which is culture-sensitive,
                // so the order can differ between machines set to different cultures.
                foreach (string name in result.CopiedParameterNames.OrderBy(item => item))
                {
                    text.AppendLine(StringTable.CachedString784() + name);
                }
            }

            if (result.UnmatchedNames.Count > 0)
            {
                text.AppendLine();
                text.AppendLine(StringTable.GetStringAt1418());
                foreach (string name in result.UnmatchedNames.OrderBy(item => item))
                {
                    text.AppendLine(StringTable.CachedString784() + name);
                }
            }

            if (result.ParameterCounts.Count > 0)
            {
                text.AppendLine();
                text.AppendLine(StringTable.GetStringAt1419());
                // Parameter counts are listed largest first. Ties keep the dictionary's
                // enumeration order, because OrderByDescending is a stable sort.
                foreach (KeyValuePair<string, int> pair in result.ParameterCounts
                            .OrderByDescending(item => item.Value))
                {
                    text.AppendLine(StringTable.CachedString784() + pair.Key + StringTable.GetStringAt1420() + pair.Value.ToString(intFormat));
                }
            }

            text.AppendLine();
        }

        /// <summary>
        /// Groups failure records and prints one block per group, largest total ElementCount first.
        /// A null or empty list prints the heading and a single table line in place of any groups.
        /// </summary>
        private static void AppendFailures(StringBuilder text, List<FailureRecord> failures)
        {
            var intFormat = StringTable.CachedString955();
            text.AppendLine(StringTable.GetStringAt1421());
            text.AppendLine(StringTable.GetStringAt1422());
            if (failures == null || failures.Count == 0)
            {
                text.AppendLine(StringTable.GetStringAt1423());
                text.AppendLine();
                return;
            }

            // A record's group key is its MemberName when set. Otherwise it is its trimmed
            // Description, or the EmptyText value when Description is null. Records with neither
            // value therefore share one group.
            foreach (IGrouping<string, FailureRecord> group in failures
                         .GroupBy(record => !string.IsNullOrEmpty(record.MemberName)
                             ? record.MemberName
                             : (record.Description ?? StringTable.EmptyText()).Trim())
                         .OrderByDescending(item => item.Sum(record => record.ElementCount)))
            {
                // Severity, id, description and offered resolutions come from the first record in
                // each group only. Other records in the group may differ, and their values are not
                // shown.
                var first = group.First();
                text.AppendLine();
                text.AppendLine(StringTable.GetStringAt1424() + group.Key);
                text.AppendLine(StringTable.GetStringAt1425() + group.Count().ToString(intFormat));
                text.AppendLine(StringTable.GetStringAt1426() + group.Sum(record => record.ElementCount).ToString(intFormat));
                text.AppendLine(StringTable.GetStringAt1427() + first.SeverityText);
                if (!string.IsNullOrEmpty(first.GuidText))
                {
                    text.AppendLine(StringTable.GetStringAt1428() + first.GuidText);
                }

                if (!string.IsNullOrEmpty(first.Description))
                {
                    text.AppendLine(StringTable.GetStringAt1429() + first.Description.Trim());
                }

                text.AppendLine(
                    StringTable.GetStringAt1430() + (string.IsNullOrEmpty(first.ResolutionsOffered)
                        ? StringTable.GetStringAt1431()
                        : first.ResolutionsOffered));
                // Applied resolutions are collected across the whole group, with empty values
                // dropped and duplicates removed. When none remain, a table placeholder prints.
                var applied = group.Select(record => record.ResolutionApplied)
                    .Where(item => !string.IsNullOrEmpty(item))
                    .Distinct()
                    .ToList();
                text.AppendLine(StringTable.GetStringAt1432() + (applied.Count == 0 ? StringTable.GetStringAt1433() : string.Join(StringTable.CachedString716(), applied)));
                // Family counts from every record are merged by family name and summed, largest
                // first. The same family reported by three records appears once with the combined
                // total.
                var families = group.SelectMany(record => record.ByFamily)
                    .GroupBy(item => item.Key)
                    .OrderByDescending(item => item.Sum(pair => pair.Value))
                    .ToList();
                if (families.Count > 0)
                {
                    text.AppendLine(StringTable.GetStringAt1434());
                    foreach (IGrouping<string, KeyValuePair<string, int>> family in families)
                    {
                        text.AppendLine(
                            StringTable.CachedString1276() + family.Key + StringTable.GetStringAt1420() +
                            family.Sum(item => item.Value).ToString(intFormat));
                    }
                }

                // At most 60 element lines print per group, taken in record order across the
                // group.
                var elements = group.SelectMany(record => record.Elements)
                    .Take(60)
                    .ToList();
                if (elements.Count > 0)
                {
                    text.AppendLine(StringTable.GetStringAt1435());
                    foreach (string element in elements)
                    {
                        text.AppendLine(StringTable.CachedString1276() + element);
                    }
                }
            }

            text.AppendLine();
        }

        /// <summary>
        /// Writes a titled count table sorted by value, largest first. A null or empty dictionary
        /// writes nothing, so callers need no guard of their own.
        /// </summary>
        private static void AppendCounts(
            StringBuilder text,
            string title,
            Dictionary<string, int> counts)
        {
            if (counts == null || counts.Count == 0)
            {
                return;
            }

            text.AppendLine(title + StringTable.CachedString990());
            foreach (KeyValuePair<string, int> pair in counts.OrderByDescending(item => item.Value))
            {
                text.AppendLine(StringTable.CachedString1176() + pair.Key + StringTable.GetStringAt1420() + pair.Value.ToString(StringTable.CachedString955()));
            }
        }

        /// <summary>
        /// At one minute or more, prints the whole minutes from TotalMinutes plus the Seconds
        /// component. For example, 125.7 seconds gives 2 and 5, and 3725 seconds gives 62 and 5,
        /// because hours are folded into minutes. Under a minute, TotalSeconds prints with the
        /// floating-point format.
        /// </summary>
        private static string FormatDuration(TimeSpan duration)
        {
            return duration.TotalMinutes >= 1d
                ? ((int)duration.TotalMinutes) + StringTable.GetStringAt1437() + duration.Seconds + StringTable.GetStringAt1436()
                : duration.TotalSeconds.ToString(StringTable.CachedString976()) + StringTable.GetStringAt1436();
        }

        /// <summary>
        /// Returns a fixed table string. The catch falls back to a different table string if that
        /// lookup throws.
        /// </summary>
        private static string HostLabel()
        {
            try
            {
                return StringTable.GetStringAt1438();
            }
            catch
            {
                return StringTable.StringAt672();
            }
        }

        /// <summary>
        /// Returns the distinct ids parsed from the newest report by last write time, in first-seen
        /// order. reportName is null when no report exists. Once a report is found, reportName
        /// holds its file name, even if reading then fails. Any exception ends parsing and returns
        /// whatever ids were collected so far.
        /// </summary>
        public static List<long> ReadLatestReportIds(out string reportName)
        {
            var ids = new List<long>();
            reportName = null;
            try
            {
                // GetFiles throws when the folder does not exist. The outer catch turns that into
                // an empty list with a null reportName.
                var latest = new DirectoryInfo(ReportFolder())
                    .GetFiles(StringTable.GetStringAt1439())
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .FirstOrDefault();
                if (latest == null)
                {
                    return ids;
                }

                reportName = latest.Name;
                var inSection = false;
                var inList = false;
                var seen = new HashSet<long>();
                // Two flags drive the parse. A matching heading sets inSection, and a list-start
                // line sets inList. Ids are read only while both are true.
                foreach (string line in File.ReadAllLines(latest.FullName))
                {
                    var trimmedEnd = line.TrimEnd();
                    // Checked on the line with only its end trimmed, so this prefix must start in
                    // the first column. AppendFailures writes the same string before each group
                    // key, so every failure group heading resets both flags.
                    if (trimmedEnd.StartsWith(StringTable.GetStringAt1424(), StringComparison.Ordinal))
                    {
                        inSection = false;
                        inList = false;
                        continue;
                    }

                    var trimmed = trimmedEnd.Trim();
                    // A matching heading sets inSection from whether the line also contains a
                    // second marker. A heading without that marker turns reading off until the
                    // next matching heading.
                    if (trimmed.StartsWith(StringTable.StringAt467(), StringComparison.OrdinalIgnoreCase))
                    {
                        inSection = trimmed.IndexOf(StringTable.GetStringAt1440(), StringComparison.OrdinalIgnoreCase) >= 0;
                        continue;
                    }

                    if (trimmed.StartsWith(StringTable.GetStringAt1441(), StringComparison.OrdinalIgnoreCase))
                    {
                        inList = true;
                        continue;
                    }

                    if (!inSection || !inList)
                    {
                        continue;
                    }

                    // The id is whatever follows the last middle-dot character. A list line
                    // without one ends the list, so inList must be set again before more ids are
                    // read.
                    var separator = trimmed.LastIndexOf('·');
                    if (separator < 0)
                    {
                        inList = false;
                        continue;
                    }

                    // Text after the dot that fails long.TryParse is skipped without ending the
                    // list. The seen set drops repeats, so an id listed twice is returned once, at
                    // its first position.
                    if (long.TryParse(trimmed.Substring(separator + 1).Trim(), out var id) && seen.Add(id))
                    {
                        ids.Add(id);
                    }
                }
            }
            catch
            {
            }

            return ids;
        }

        /// <summary>
        /// Keeps the 40 newest report files by last write time and deletes the rest. Each delete
        /// has its own catch, so a locked file does not stop the others. The outer catch covers a
        /// missing folder or a failed listing.
        /// </summary>
        private static void PruneOldReports()
        {
            try
            {
                var oldFiles = new DirectoryInfo(ReportFolder())
                    .GetFiles(StringTable.GetStringAt1439())
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .Skip(40)
                    .ToList();
                foreach (FileInfo file in oldFiles)
                {
                    try
                    {
                        file.Delete();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }
}
