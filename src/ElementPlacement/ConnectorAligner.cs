/*
 * Aligns host-model elements to their paired elements in a linked model, moving each host element
 * so its location curve ends or insertion point match the transformed link geometry. AlignElements
 * measures every pair, collects PendingMove records for pairs that are off by more than 1 mm, and
 * applies them in one transaction, with a sub-transaction per element. RetryUnaligned then
 * re-measures the results and retries the misses after disconnecting their connectors. Both passes
 * fill a shared AlignmentStats and use FailureSuppressor, which deletes warnings and resolves
 * errors only for elements in the caller's owned set.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Alignment;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace ElementPlacement
{
    public class ConnectorAligner
    {
        /// <summary>
        /// Feet, the internal length unit; this is both the gap below which a pair counts as
        /// already aligned and the pass/fail threshold when results are re-measured.
        /// </summary>
        private const double EndTolerance = 0.0032808398950131233; // 1 mm
        private const double SizeTolerance = 0.0016404199475065617; // 0.5 mm，直径长度/大小对齐检查阈值

        /// <summary>
        /// Copies each double-valued diameter parameter from source to target when they differ by
        /// more than SizeTolerance, and returns how many Set calls succeeded. A parameter that is
        /// missing on either side, read-only on the target, not a double, or unset on the source is
        /// skipped. An exception on one parameter skips only that parameter.
        /// </summary>
        private static int SyncSizeParameters(Element source, Element target)
        {
            if (source == null || target == null) return 0;

            int changed = 0;
            foreach (BuiltInParameter bip in SizeParameters)
            {
                try
                {
                    Parameter sourceParam = source.get_Parameter(bip);
                    Parameter targetParam = target.get_Parameter(bip);
                    if (sourceParam == null || targetParam == null || targetParam.IsReadOnly) continue;
                    if (sourceParam.StorageType is not StorageType.Double) continue;
                    if (targetParam.StorageType is not StorageType.Double) continue;
                    if (!sourceParam.HasValue) continue;

                    double value = sourceParam.AsDouble();
                    // Skipping near-equal values avoids writes for differences under 0.5 mm, so
                    // such a pair adds nothing to the returned count.
                    if (Math.Abs(value - targetParam.AsDouble()) <= SizeTolerance) continue;
                    if (targetParam.Set(value)) changed++;
                }
                catch { }
            }
            return changed;
        }

        /// <summary>
        /// The static initializer runs before SyncSizeParameters can first read it, so declaring it
        /// after the method is harmless.
        /// </summary>
        private static readonly BuiltInParameter[] SizeParameters = new BuiltInParameter[]
        {
            BuiltInParameter.RBS_PIPE_DIAMETER_PARAM,
            BuiltInParameter.RBS_PIPE_OUTER_DIAMETER,
            BuiltInParameter.RBS_CURVE_DIAMETER_PARAM,
        };

        /// <summary>
        /// Mutable counter bag returned to the caller. Both alignment passes write to it, and some
        /// fields are overwritten or reset at the end of RetryUnaligned or when a transaction fails
        /// to commit.
        /// </summary>
        public class AlignmentStats
        {
            private int processed;
            private int candidates;
            private int parameterChanges;
            private int failed;
            private int coincident;
            /// <summary>
            /// Largest candidate offset seen, in millimetres.
            /// </summary>
            private double maxDisplacement;
            private int moved;
            /// <summary>
            /// Despite its name, this accumulates the number of connector links broken by
            /// DisconnectAll for elements moved in the retry pass.
            /// </summary>
            private int totalLength;
            private int detached;
            private double maxDetached;
            private readonly List<ElementId> detachedIds = new List<ElementId>();
            private int unresolved;
            private int disconnected;
            private int reconnected;
            private int connected;
            private int rerouted;
            private int kept;
            private string? errorMessage;

            private readonly Dictionary<string, int> categoryCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            private readonly List<string> messages = new List<string>();

            public int Processed { get => this.processed; set => this.processed = value; }
            public int Candidates { get => this.candidates; set => this.candidates = value; }
            public int ParameterChanges { get => this.parameterChanges; set => this.parameterChanges = value; }
            public int Failed { get => this.failed; set => this.failed = value; }
            public int Coincident { get => this.coincident; set => this.coincident = value; }

            public double MaxDisplacement { get => this.maxDisplacement; set => this.maxDisplacement = value; }
            public int Moved { get => this.moved; set => this.moved = value; }
            public int TotalLength { get => this.totalLength; set => this.totalLength = value; }
            public int Detached { get => this.detached; set => this.detached = value; }
            public double MaxDetached { get => this.maxDetached; set => this.maxDetached = value; }
            public List<ElementId> DetachedIds => this.detachedIds;

            public int Unresolved { get => this.unresolved; set => this.unresolved = value; }
            public int Disconnected { get => this.disconnected; set => this.disconnected = value; }
            public int Reconnected { get => this.reconnected; set => this.reconnected = value; }
            public int Connected { get => this.connected; set => this.connected = value; }
            public int Rerouted { get => this.rerouted; set => this.rerouted = value; }
            public int Kept { get => this.kept; set => this.kept = value; }
            public string? ErrorMessage { get => this.errorMessage; set => this.errorMessage = value; }
            public Dictionary<string, int> CategoryCounts => this.categoryCounts;
            public List<string> Messages => this.messages;
        }

        /// <summary>
        /// Pass maxPointOffset to leave point-located elements that are farther off than that many
        /// feet untouched. They are reported as Detached. The default of infinity never detaches
        /// anything. Curve elements ignore this limit.
        /// </summary>
        public AlignmentStats AlignElements(Document hostDocument, Document linkDocument, ElementPairBuffer pairs, Transform transform, ICollection<ElementId>? ownedIds = null,
            bool syncSizes = false, double maxPointOffset = double.PositiveInfinity)
        {
            AlignmentStats stats = new AlignmentStats();
            // An empty or missing input returns all-zero stats without opening a transaction.
            if (hostDocument == null || linkDocument == null || pairs == null || pairs.ElementPairs.Count == 0) return stats;

            Transform linkTransform = transform ?? Transform.Identity;
            double tolerance;
            // The host's short-curve tolerance decides whether a target line would be too short.
            // If it can't be read, the 1 mm EndTolerance is used instead.
            try { tolerance = hostDocument.Application.ShortCurveTolerance; }
            catch { tolerance = EndTolerance; }

            var moves = new List<PendingMove>();
            foreach (var kv in pairs.ElementPairs)
            {
                try
                {
                    Element source = linkDocument.GetElement(kv.Key);
                    Element target = hostDocument.GetElement(kv.Value);
                    if (source == null || target == null) continue;

                    // Item3 tells curve (true) from point (false). A pair whose two elements have
                    // different location kinds can't be matched end to end, so it is skipped
                    // before being counted as processed.
                    var sourceEnds = GetEndpoints(source);
                    var targetEnds = GetEndpoints(target);
                    if (sourceEnds == null || targetEnds == null) continue;
                    if (sourceEnds.Item3 != targetEnds.Item3) continue;

                    stats.Processed++;

                    XYZ start = linkTransform.OfPoint(sourceEnds.Item1);
                    XYZ end = linkTransform.OfPoint(sourceEnds.Item2);
                    // Both orientations are measured because the paired curve may run the other
                    // way. Example: source ends (0,0,0)-(10,0,0) and target ends
                    // (10.01,0,0)-(0,0,0) give direct = 10 and reversed = 0.01, so flip is true
                    // and the offset is 0.01 ft.
                    double direct = Math.Max(start.DistanceTo(targetEnds.Item1), end.DistanceTo(targetEnds.Item2));
                    double reversed = Math.Max(start.DistanceTo(targetEnds.Item2), end.DistanceTo(targetEnds.Item1));
                    bool flip = reversed < direct;
                    double offset = Math.Min(direct, reversed);
                    // Pairs already within 1 mm at both ends count as processed but not as
                    // candidates, and are left alone.
                    if (offset <= EndTolerance) continue;
                    stats.Candidates++;

                    // 304.8 mm per foot, so the 0.01 ft example offset becomes 3.048 mm.
                    double offsetMm = offset * 304.8;
                    stats.MaxDisplacement = Math.Max(stats.MaxDisplacement, offsetMm);

                    if (!sourceEnds.Item3 && offset > maxPointOffset)
                    {
                        stats.Detached++;
                        stats.MaxDetached = Math.Max(stats.MaxDetached, offsetMm);
                        stats.DetachedIds.Add(kv.Value);
                        continue;
                    }
                    // A source curve whose transformed ends are closer than the short-curve
                    // tolerance would give a line that is too short, so it is counted as
                    // Coincident and not moved.
                    if (sourceEnds.Item3 && start.DistanceTo(end) < tolerance) { stats.Coincident++; continue; }

                    string categoryName;
                    try { categoryName = target.Category?.Name ?? StringTable.CachedString992(); } catch { categoryName = StringTable.CachedString992(); }
                    bool hasVerticalConnector = HasVerticalConnector(source);
                    // The new points are stored already ordered to match the target's own start
                    // and end. ApplyLocation can then use them directly, and the retry pass can
                    // measure against them.
                    moves.Add(new PendingMove
                    {
                        TargetId = kv.Value,
                        SourceId = kv.Key,
                        StartPoint = flip ? end : start,
                        EndPoint = flip ? start : end,
                        Distance = offsetMm,
                        CategoryName = categoryName,
                        Label = ElementSelection.ToIdText(kv.Key),
                        IsPointLocation = !sourceEnds.Item3,
                        HasConnectors = hasVerticalConnector
                    });
                    // Connected counts the candidates that have a near-vertical connector, the
                    // same test that sets HasConnectors.
                    if (hasVerticalConnector) { stats.Connected++; }
                }
                catch { }
            }

            if (moves.Count == 0) return stats;

            // Only the 40 largest offsets are reported as messages. All moves are still applied.
            foreach (var move in moves.OrderByDescending(m => m.Distance).Take(40))
            {
                stats.Messages.Add($"{move.CategoryName}{StringTable.CachedString981()}{move.Label}{StringTable.GetCachedString2364()}{move.Distance.ToString(StringTable.CachedString955())}{StringTable.CachedString977()}");
            }

            using (Transaction transaction = new Transaction(hostDocument, StringTable.GetCachedString2365()))
            {
                transaction.Start();
                FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
                // Warnings are removed for every element. Errors are resolved only when all of
                // their failing elements are in ownedIds.
                failureHandlingOptions.SetFailuresPreprocessor(new FailureSuppressor(ownedIds));
                transaction.SetFailureHandlingOptions(failureHandlingOptions);

                try
                {
                    foreach (var move in moves)
                    {
                        // Each move runs in its own sub-transaction, so a failed move rolls back
                        // alone and the others in the outer transaction are kept.
                        SubTransaction subTransaction = new SubTransaction(hostDocument);
                        try
                        {
                            subTransaction.Start();

                            Element element = hostDocument.GetElement(move.TargetId);
                            if (ApplyLocation(element, move))
                            {
                                if (syncSizes)
                                {
                                    try
                                    {
                                        Element source = linkDocument.GetElement(move.SourceId);
                                        // A size sync happens only after the location is set,
                                        // inside the same sub-transaction. Elements whose
                                        // parameters actually changed are counted in Disconnected.
                                        if (SyncSizeParameters(source, element) > 0)
                                        {
                                            stats.Disconnected++;
                                        }
                                    }
                                    catch { }
                                }

                                // Only point-located elements with a near-vertical connector go
                                // through instance alignment. See TryAlignInstance.
                                if (move.HasConnectors && TryAlignInstance(hostDocument, linkDocument, element, move, linkTransform))
                                {
                                    stats.Reconnected++;
                                }

                                subTransaction.Commit();
                            }
                            else
                            {
                                subTransaction.RollBack();
                                stats.Failed++;
                            }
                        }
                        catch
                        {
                            try
                            {
                                if (subTransaction.HasStarted() && !subTransaction.HasEnded())
                                    subTransaction.RollBack();
                            }
                            catch { }

                            stats.Failed++;
                        }
                        finally
                        {
                            try { subTransaction.Dispose(); } catch { }
                        }
                    }

                    // Commit can return a non-committed status without throwing, for example when
                    // failure handling cancels it. The stats then report an error and the retry
                    // pass is skipped.
                    TransactionStatus transactionStatus = transaction.Commit();
                    if (transactionStatus != TransactionStatus.Committed)
                    {
                        stats.ErrorMessage = StringTable.GetCachedString2366();
                        stats.ParameterChanges = 0;
                        stats.CategoryCounts.Clear();
                        return stats;
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        if (transaction.HasStarted() && !transaction.HasEnded())
                            transaction.RollBack();
                    }
                    catch { }
                    // Any exception that escapes the loop discards the whole outer transaction,
                    // and the retry pass never runs.
                    stats.ErrorMessage = ex.Message;
                    stats.ParameterChanges = 0;
                    stats.CategoryCounts.Clear();
                    return stats;
                }
            }

            // Runs after the first transaction has committed, so the re-measurement sees the moved
            // geometry.
            RetryUnaligned(hostDocument, linkDocument, moves, tolerance, stats, ownedIds, linkTransform);

            return stats;
        }

        /// <summary>
        /// Verifies each move against the element's current geometry. Moves within 1 mm are counted
        /// as done. The rest get a second attempt in a new transaction that first breaks all
        /// connector links, which may have held the element in place. Moved, Unresolved and Kept
        /// are recomputed from the final geometry.
        /// </summary>
        private static void RetryUnaligned(Document hostDocument, Document linkDocument, List<PendingMove> moves, double tolerance, AlignmentStats stats, ICollection<ElementId>? ownedIds, Transform linkTransform)
        {
            var pending = new List<PendingMove>();
            foreach (var move in moves)
            {
                try
                {
                    var ends = GetEndpoints(hostDocument.GetElement(move.TargetId));
                    if (ends == null) { pending.Add(move); continue; }

                    // The same two-orientation test as in AlignElements, this time measured from
                    // the stored target points to where the element actually ended up.
                    double direct = Math.Max(move.StartPoint.DistanceTo(ends.Item1), move.EndPoint.DistanceTo(ends.Item2));
                    double reversed = Math.Max(move.StartPoint.DistanceTo(ends.Item2), move.EndPoint.DistanceTo(ends.Item1));
                    if (Math.Min(direct, reversed) > EndTolerance) { pending.Add(move); continue; }

                    // ParameterChanges and CategoryCounts are filled only here and in the final
                    // tally below, so they count only verified alignments.
                    stats.ParameterChanges++;

                    if (move.HasConnectors)
                    {
                        stats.Rerouted++;
                    }

                    // CategoryCounts compares keys without regard to case, so category names that
                    // differ only in letter case share one count.
                    stats.CategoryCounts[move.CategoryName] = stats.CategoryCounts.TryGetValue(move.CategoryName, out int count) ? (count + 1) : 1;
                }
                catch { pending.Add(move); }
            }

            if (pending.Count == 0) return;

            using (Transaction transaction = new Transaction(hostDocument, StringTable.GetCachedString2367()))
            {
                transaction.Start();
                FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
                failureHandlingOptions.SetFailuresPreprocessor(new FailureSuppressor(ownedIds));
                transaction.SetFailureHandlingOptions(failureHandlingOptions);

                try
                {
                    foreach (var move in pending)
                    {
                        SubTransaction subTransaction = new SubTransaction(hostDocument);
                        try
                        {
                            subTransaction.Start();

                            Element element = hostDocument.GetElement(move.TargetId);
                            bool isCurve = element?.Location is LocationCurve;
                            bool isPoint = element?.Location is LocationPoint;
                            // Elements that were deleted, or that now have neither a curve nor a
                            // point location, can't be moved. Their sub-transaction is rolled
                            // back, and they end up counted as Unresolved.
                            if (element == null || (!isCurve && !isPoint))
                            {
                                subTransaction.RollBack();
                                continue;
                            }

                            if (isCurve && move.StartPoint.DistanceTo(move.EndPoint) < tolerance)
                            {
                                subTransaction.RollBack();
                                continue;
                            }

                            // Connections are broken before the move so that connected neighbours
                            // don't constrain or undo it. The count is added to TotalLength only
                            // when the move is committed.
                            int disconnectedCount = DisconnectAll(element);

                            if (!ApplyLocation(element, move))
                            {
                                subTransaction.RollBack();
                                if (move.HasConnectors)
                                {
                                    // This increment is replaced by the recount at the end
                                    // whenever the transaction commits.
                                    stats.Kept++;
                                }
                                continue;
                            }

                            if (move.HasConnectors && TryAlignInstance(hostDocument, linkDocument, element, move, linkTransform))
                            {
                                stats.Reconnected++;
                            }

                            subTransaction.Commit();
                            stats.Moved++;
                            stats.TotalLength = stats.TotalLength + disconnectedCount;
                        }
                        catch
                        {
                            try
                            {
                                if (subTransaction.HasStarted() && !subTransaction.HasEnded())
                                    subTransaction.RollBack();
                            }
                            catch { }
                        }
                        finally
                        {
                            try { subTransaction.Dispose(); } catch { }
                        }
                    }

                    TransactionStatus transactionStatus = transaction.Commit();
                    if (transactionStatus != TransactionStatus.Committed)
                    {
                        // When the retry transaction fails, every pending move is reported as
                        // unresolved and nothing is reported as moved.
                        stats.Moved = 0;
                        stats.TotalLength = 0;
                        stats.Unresolved = pending.Count;
                        return;
                    }
                }
                catch
                {
                    try
                    {
                        if (transaction.HasStarted() && !transaction.HasEnded())
                            transaction.RollBack();
                    }
                    catch { }
                    stats.Moved = 0;
                    stats.TotalLength = 0;
                    stats.Unresolved = pending.Count;
                    return;
                }
            }

            // The geometry is re-measured after commit because a committed sub-transaction does
            // not prove that the element landed within tolerance. Failure resolution or connected
            // elements may have shifted it.
            int aligned = 0;
            int alignedWithConnectors = 0;
            foreach (var move in pending)
            {
                bool isAligned = false;
                try
                {
                    var ends = GetEndpoints(hostDocument.GetElement(move.TargetId));
                    if (ends != null)
                    {
                        double direct = Math.Max(move.StartPoint.DistanceTo(ends.Item1), move.EndPoint.DistanceTo(ends.Item2));
                        double reversed = Math.Max(move.StartPoint.DistanceTo(ends.Item2), move.EndPoint.DistanceTo(ends.Item1));
                        isAligned = Math.Min(direct, reversed) <= EndTolerance;
                    }
                }
                catch { }

                if (isAligned)
                {
                    aligned++;
                    if (move.HasConnectors)
                    {
                        alignedWithConnectors++;
                    }

                    stats.ParameterChanges++;

                    if (move.HasConnectors)
                    {
                        stats.Rerouted++;
                    }

                    stats.CategoryCounts[move.CategoryName] = stats.CategoryCounts.TryGetValue(move.CategoryName, out int count) ? count + 1 : 1;
                }
            }

            stats.Moved = aligned;
            stats.Unresolved = pending.Count - aligned;
            // Kept is the number of pending moves with vertical connectors that still missed.
            // Example: 5 pending, 3 with connectors, 2 of those aligned, gives Kept = 1.
            stats.Kept = pending.Count(m => m.HasConnectors) - alignedWithConnectors;
        }

        /// <summary>
        /// Breaks every link from the element's connectors to connectors on other elements and
        /// returns how many DisconnectFrom calls succeeded. Elements with no connector manager
        /// return 0.
        /// </summary>
        private static int DisconnectAll(Element element)
        {
            int count = 0;
            ConnectorManager? manager = null;
            try
            {
                if (element is MEPCurve c) manager = c.ConnectorManager;
                else if (element is FamilyInstance f) manager = f.MEPModel?.ConnectorManager;
            }
            catch { }
            if (manager == null) return 0;

            try
            {
                foreach (Connector connector in manager.Connectors)
                {
                    if (connector == null || !connector.IsConnected) continue;
                    // The partners are collected first so the loop does not disconnect while it
                    // enumerates AllRefs, which disconnecting changes.
                    var list = new List<Connector>();
                    foreach (Connector? item in connector.AllRefs)
                    {
                        // Reference connectors and connectors owned by the element itself are not
                        // physical links to other elements, so they are left as they are.
                        if (item == null || item.Owner == null || item.ConnectorType == ConnectorType.Reference) continue;
                        if (ElementSelection.ToIdValue(item.Owner.Id) == ElementSelection.ToIdValue(element.Id)) continue;
                        list.Add(item);
                    }
                    foreach (Connector other in list)
                    {
                        try
                        {
                            connector.DisconnectFrom(other);
                            count++;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return count;
        }

        /// <summary>
        /// One planned move. The points are in host coordinates, and Distance is in millimetres.
        /// For point-located elements StartPoint and EndPoint are the same point. The null! fields
        /// are always set where AlignElements creates the record.
        /// </summary>
        private class PendingMove
        {
            public ElementId TargetId = null!;
            public XYZ StartPoint = XYZ.Zero;
            public XYZ EndPoint = XYZ.Zero;
            public double Distance;
            public string CategoryName = null!;
            public string Label = null!;
            public ElementId SourceId = null!;
            public bool IsPointLocation;
            public bool HasConnectors;
        }

        /// <summary>
        /// True when any connector's Z axis has a vertical component above 0.7 in magnitude, that
        /// is, it points within about 45 degrees of straight up or down. Elements with no connector
        /// manager, or where every connector read fails, return false.
        /// </summary>
        private static bool HasVerticalConnector(Element element)
        {
            try
            {
                ConnectorManager? connectorManager = null;
                if (element is MEPCurve mEPCurve)
                    connectorManager = mEPCurve.ConnectorManager;
                else if (element is FamilyInstance familyInstance)
                    connectorManager = familyInstance.MEPModel?.ConnectorManager;
                if (connectorManager == null) return false;

                foreach (Connector connector in connectorManager.Connectors)
                {
                    try
                    {
                        XYZ? basisZ = connector.CoordinateSystem?.BasisZ;
                        if (basisZ != null && Math.Abs(basisZ.Z) > 0.7) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Runs during each transaction's commit. It deletes all warnings. For errors, it picks a
        /// resolution only when every failing element is in the owned set, and other errors are
        /// left to the normal failure handling.
        /// </summary>
        private class FailureSuppressor : IFailuresPreprocessor
        {
            /// <summary>
            /// Tried in order. The first type that the message offers and the accessor permits is
            /// used.
            /// </summary>
            private static readonly FailureResolutionType[] PreferredResolutions = new FailureResolutionType[]
            {
                FailureResolutionType.FixElements,
                FailureResolutionType.UnlockConstraints,
                FailureResolutionType.DeleteElements
            };

            private readonly HashSet<ElementId> ownedIds;

            public FailureSuppressor(ICollection<ElementId>? ids)
            {
                this.ownedIds = ids == null ? new HashSet<ElementId>() : new HashSet<ElementId>(ids);
            }

            private bool IsOwnFailure(FailureMessageAccessor message)
            {
                // With no owned ids, no error counts as owned, so errors are never resolved here.
                if (this.ownedIds.Count == 0)
                    return false;

                try
                {
                    ICollection<ElementId>? failingIds = message.GetFailingElementIds();
                    if (failingIds == null || failingIds.Count == 0)
                        return false;

                    foreach (ElementId id in failingIds)
                    {
                        if (!this.ownedIds.Contains(id))
                            return false;
                    }
                }
                catch
                {
                    return false;
                }

                return true;
            }

            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                var list = new List<FailureMessageAccessor>();
                foreach (FailureMessageAccessor item in failuresAccessor.GetFailureMessages())
                {
                    try
                    {
                        // 警告必须删除。
                        if (item.GetSeverity() == FailureSeverity.Warning)
                        {
                            failuresAccessor.DeleteWarning(item);
                            continue;
                        }

                        // 不接管其他构件的失败。
                        if (!this.IsOwnFailure(item))
                            continue;

                        FailureResolutionType resolution = default(FailureResolutionType);
                        foreach (FailureResolutionType candidate in PreferredResolutions)
                        {
                            if (item.HasResolutionOfType(candidate) && failuresAccessor.IsFailureResolutionPermitted(item, candidate))
                            {
                                resolution = candidate;
                                break;
                            }
                        }

                        // The enum's default value marks "no preferred type found". The message's
                        // current resolution is then used if there is one and it is permitted.
                        // Otherwise the message is left unresolved.
                        if (resolution == default(FailureResolutionType))
                        {
                            if (!item.HasResolutions())
                                continue;

                            resolution = item.GetCurrentResolutionType();
                            if (resolution == default(FailureResolutionType))
                                continue;

                            if (!failuresAccessor.IsFailureResolutionPermitted(item, resolution))
                                continue;
                        }

                        item.SetCurrentResolutionType(resolution);
                        list.Add(item);
                    }
                    catch { }
                }

                // ProceedWithCommit is returned only after ResolveFailures succeeds on at least
                // one message. Otherwise Continue lets the commit go on with the remaining
                // failures handled normally.
                if (list.Count == 0)
                    return FailureProcessingResult.Continue;

                try
                {
                    failuresAccessor.ResolveFailures(list);
                }
                catch
                {
                    return FailureProcessingResult.Continue;
                }

                return FailureProcessingResult.ProceedWithCommit;
            }
        }

        /// <summary>
        /// Builds the full transform from link-document space through the link instance's own
        /// transform, and hands the host element to InstanceAligner.AlignInstance. Its result is
        /// returned, and any exception returns false.
        /// </summary>
        private static bool TryAlignInstance(Document hostDocument, Document linkDocument, Element element, PendingMove move, Transform linkTransform)
        {
            if (!move.HasConnectors || !move.IsPointLocation) return false;

            try
            {
                Instance? instance = linkDocument.GetElement(move.SourceId) as Instance;
                if (instance == null) return false;

                // The link transform is applied last (outermost), so the instance's transform maps
                // first into link-document coordinates.
                Transform combined = linkTransform.Multiply(instance.GetTransform());
                return InstanceAligner.AlignInstance(hostDocument, element, combined);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Curve-located elements get a new straight bound line between the stored points.
        /// Point-located elements get their insertion point moved, without rotation. Any exception,
        /// such as a line too short to create, returns false so the caller rolls back.
        /// </summary>
        private static bool ApplyLocation(Element element, PendingMove move)
        {
            if (element == null) return false;
            try
            {
                LocationCurve? locationCurve = element.Location as LocationCurve;
                if (locationCurve != null)
                {
                    locationCurve.Curve = Line.CreateBound(move.StartPoint, move.EndPoint);
                    return true;
                }

                LocationPoint? locationPoint = element.Location as LocationPoint;
                if (locationPoint != null)
                {
                    locationPoint.Point = move.StartPoint;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the curve's two ends with true, the insertion point twice with false, or null
        /// when the element is null, has neither location kind, or can't be read.
        /// </summary>
        private static Tuple<XYZ, XYZ, bool>? GetEndpoints(Element? element)
        {
            try
            {
                LocationCurve? locationCurve = element?.Location as LocationCurve;
                if (locationCurve?.Curve != null)
                    return Tuple.Create(locationCurve.Curve.GetEndPoint(0), locationCurve.Curve.GetEndPoint(1), true);

                LocationPoint? locationPoint = element?.Location as LocationPoint;
                if (locationPoint?.Point != null)
                    return Tuple.Create(locationPoint.Point, locationPoint.Point, false);
            }
            catch { }
            return null;
        }

    }
}
