/*
 * Holds the mutable results of a run in one object: integer and double counters, paths, flags,
 * lists of element ids, labels, messages and failure records, and lookup tables from names to
 * integers, all set or filled by the code that uses it. Its only behaviour is RecordStep, which
 * turns a series of calls into named durations in Timings. Collection properties are created with
 * the object and have no setter, so callers add to them rather than replace them; Families alone
 * can be reassigned. Each dictionary fixes its own key comparison, so NameIndex is case-sensitive
 * while the other maps ignore case.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.DB;

namespace Alignment
{
    public class ReportState
    {
        /// <summary>
        /// Stays null until the first RecordStep call; once set it marks that a timing baseline
        /// exists.
        /// </summary>
        private Stopwatch _stepWatch;

        public int ScanIndex { get; set; }
        public int RetryCount { get; set; }
        /// <summary>
        /// A plain list, so order and duplicate ids are kept; UniqueIds holds each id once.
        /// </summary>
        public List<ElementId> ElementIds { get; } = new List<ElementId>();
        public List<string> Labels { get; } = new List<string>();
        public int SkippedCount { get; set; }
        public string SourcePath { get; set; }
        public int ErrorCount { get; set; }
        public int WarningCount { get; set; }
        public int PassCount { get; set; }
        public int FailCount { get; set; }
        public int TotalCount { get; set; }
        public int ProcessedCount { get; set; }
        public int MaxDepth { get; set; }
        public double Tolerance { get; set; }
        public string OutputPath { get; set; }
        public ElementPlacement.ConnectionAnalyzer.ConnectionSummary Project { get; set; }
        public string ProjectName { get; set; }
        public bool IsValid { get; set; }
        public List<PELBEZA.Models.FailureRecord> Failures { get; } = new List<PELBEZA.Models.FailureRecord>();
        /// <summary>
        /// A separate list from Failures; nothing in this class moves records from one to the
        /// other.
        /// </summary>
        public List<PELBEZA.Models.FailureRecord> PendingFailures { get; } = new List<PELBEZA.Models.FailureRecord>();
        public int LoadedCount { get; set; }
        public int FirstRow { get; set; }
        public int LastRow { get; set; }
        public int Column { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Level { get; set; }
        public int Offset { get; set; }
        public int Stride { get; set; }
        public int Padding { get; set; }
        public int Margin { get; set; }
        public int Gap { get; set; }
        public int NotFound { get; set; }
        public int OutOfRange { get; set; }
        public int Ambiguous { get; set; }
        public bool IsEnabled { get; set; }
        public int Attempts { get; set; }
        public int BatchSize { get; set; }
        public int RetryNotFound { get; set; }
        public int Weight { get; set; }
        public int Rank { get; set; }
        public int Score { get; set; }
        public int Sequence { get; set; }
        public int RetryErrors { get; set; }
        /// <summary>
        /// Ordinal comparer: "Wall" and "wall" are two different keys here, unlike in
        /// ColumnAliases, TypeCodes and the other case-insensitive maps.
        /// </summary>
        public Dictionary<string, int> NameIndex { get; } = new Dictionary<string, int>(System.StringComparer.Ordinal);
        public List<string> Messages { get; } = new List<string>();
        public int Generation { get; set; }
        /// <summary>
        /// Uses ElementId equality, so adding an id that is already present leaves the set
        /// unchanged and Add returns false.
        /// </summary>
        public HashSet<ElementId> UniqueIds { get; } = new HashSet<ElementId>();
        /// <summary>
        /// Entries stay in call order and a step name may appear more than once, since this is a
        /// list of pairs rather than a dictionary.
        /// </summary>
        public List<KeyValuePair<string, double>> Timings { get; } = new List<KeyValuePair<string, double>>();

        /// <summary>
        /// Records how long passed since the previous call, under the given name. For example,
        /// calls named "a", "b" and "c" at 0 s, 1.5 s and 4.0 s add ("b", 1.5) and ("c", 2.5).
        /// </summary>
        public void RecordStep(string stepName)
        {
            // The first call only starts the watch and returns, so its stepName is dropped and it
            // just marks the start point.
            if (_stepWatch == null)
            {
                _stepWatch = Stopwatch.StartNew();
                return;
            }
            Timings.Add(new KeyValuePair<string, double>(stepName, _stepWatch.Elapsed.TotalSeconds));
            // Restarting makes the next entry measure only its own interval; without it, durations
            // would add up from the first call.
            _stepWatch.Restart();
        }

        public int Checkpoint { get; set; }
        public int Found { get; set; }
        public int Skipped { get; set; }
        public int Updated { get; set; }
        public int Created { get; set; }
        /// <summary>
        /// Keys ignore case, so adding "LEVEL" after "Level" with Add throws an ArgumentException,
        /// because both map to the same entry.
        /// </summary>
        public Dictionary<string, int> ColumnAliases { get; } = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        public int Inserted { get; set; }
        public int Deleted { get; set; }
        public int Merged { get; set; }
        public int Renamed { get; set; }
        public Dictionary<string, int> TypeCodes { get; } = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        public int Mismatched { get; set; }
        public double Ratio { get; set; }
        public double Elapsed { get; set; }
        public List<ElementId> PendingIds { get; } = new List<ElementId>();
        public int Flags { get; set; }
        public int Version { get; set; }
        public CadWallImport.ElementComparer.ComparisonReport Options { get; set; }
        public int Phase { get; set; }
        public int Step { get; set; }
        public int Batch { get; set; }
        public int Chunk { get; set; }
        public int Slot { get; set; }
        public int Bucket { get; set; }
        public int Tier { get; set; }
        public int Lane { get; set; }
        public int Group { get; set; }
        public int Cluster { get; set; }
        public int Pool { get; set; }
        public int Queue { get; set; }
        public int Cursor { get; set; }
        public bool IsDirty { get; set; }
        public int Epoch { get; set; }
        public int Anchor { get; set; }
        public int Mark { get; set; }
        public int Tag { get; set; }
        public int Code { get; set; }
        public int Mode { get; set; }
        public int Kind { get; set; }
        public int Bits { get; set; }
        public int Marker { get; set; }
        public List<string> Warnings { get; } = new List<string>();
        public WallSplitting.RoutingComparison.ComparisonResult Settings { get; set; }
        public ElementPlacement.TypeSwapper.SwapReport Mapping { get; set; }
        public WallSplitting.LocationTransforms.CoordinateComparison Parameters { get; set; }
        /// <summary>
        /// Unlike the other collections this one has a setter, so it can be replaced or set to null
        /// after it starts as an empty list.
        /// </summary>
        public List<CadWallImport.DimensionCreator.FamilyRecord> Families { get; set; } = new List<CadWallImport.DimensionCreator.FamilyRecord>();
        public int ArrivedAfterAll { get; set; }
        public int SettledJoints { get; set; }
        public int BridgedJoints { get; set; }
        public List<PELBEZA.Models.SystemRenameRow> SystemRenames { get; } = new List<PELBEZA.Models.SystemRenameRow>();
        public Dictionary<string, int> RenameMap { get; } = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        public int RoutingElementsCreated { get; set; }
        public double Scale { get; set; }
        public Dictionary<string, int> Counters { get; } = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        public List<string> Notes { get; } = new List<string>();
        public int FirstPassBridged { get; set; }
        public int PairsByKey { get; set; }
        public int PairsByPosition { get; set; }
        public int UnpairedSources { get; set; }
        public Dictionary<string, int> Keywords { get; } = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        public ElementCopier.CopyResult Job { get; set; }
        public int WorksetsCreated { get; set; }
        public int WorksetsKept { get; set; }
        public int LeftOnActiveWorkset { get; set; }
        public bool IsComplete { get; set; }
    }
}
