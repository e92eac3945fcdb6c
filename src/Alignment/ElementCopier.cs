/*
 * Pairs elements of a base Revit document with elements of a project document, then copies
 * parameter values across each pair inside the project document. BuildMapping matches elements
 * whose geometry key is unique on both sides. It then hands the unmatched base elements to
 * SpatialAttach, a nearest-neighbour search over a 2 m grid, which shares the set of already-used
 * project ids. CopyElements walks the resulting pairs in batches, each in its own Transaction
 * nested in one TransactionGroup. Per parameter, ResolveTarget finds a single destination,
 * StripFamilyParamWrapper filters it, and ValuesDiffer and AssignValue write only changed values
 * while counters in CopyResult record each outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using CadWallImport;
using ElementPlacement;
using PELBEZA.Models;

namespace Alignment
{
    /// <summary>
    /// Pairs elements of a base document with elements of a project document and
    /// copies parameter values from each base element onto its project counterpart.
    ///
    /// Pairing first matches unique geometry keys. Elements left over are matched by
    /// a spatial grid search on category, type name and bounding-box size.
    ///
    /// What is copied:
    ///   1. Built-in parameters on the syncable list.
    ///   2. Shared parameters present on both elements with the same GUID.
    ///   3. Other parameters present on both elements with the same Name, the same
    ///      StorageType and the same data type.
    ///
    /// What is NOT copied:
    ///   - ElementId values
    ///   - Read-only destination parameters
    ///   - Excluded or conditional built-in parameters
    ///
    /// Writes happen in one transaction per batch of <see cref="KeysPerTransaction"/>
    /// pairs. All transactions live inside one TransactionGroup whose Assimilate is
    /// deferred until every batch has committed.
    /// </summary>
    public class ElementCopier
    {
        /// <summary>
        /// Number of pairs written per Transaction; for example 1000 pairs run as batches of 400,
        /// 400 and 200.
        /// </summary>
        private const int KeysPerTransaction = 400;
        /// <summary>
        /// Grid cell edge length in Revit internal feet (2 / 0.3048). It is also the exclusive
        /// upper limit on match distance in SpatialAttach.
        /// </summary>
        private const double CellSize = 6.561679790026246; // 2 m in feet
        /// <summary>
        /// Allowed size difference as a fraction of the base element's bounding-box diagonal; 0.1
        /// on a 10 ft diagonal admits candidates from 9 to 11 ft.
        /// </summary>
        private const double SizeTolerance = 0.1;

        /// <summary>
        /// Built-in source parameters that ResolveTarget copies by id; any other built-in source
        /// parameter is counted as UnsupportedBuiltIn and skipped.
        /// </summary>
        private static readonly BuiltInParameter[] SyncableBuiltInParameters = Array.Empty<BuiltInParameter>();

        /// <summary>
        /// Destination built-ins that StripFamilyParamWrapper rejects with ConditionalSkipped.
        /// </summary>
        private static readonly BuiltInParameter[] ConditionalBuiltInParameters = Array.Empty<BuiltInParameter>();

        /// <summary>
        /// Parameters that Revit computes at regeneration and that must never be pushed.
        /// </summary>
        private static readonly BuiltInParameter[] LockedBuiltInParameters =
        {
            BuiltInParameter.HOST_AREA_COMPUTED,
            BuiltInParameter.CURVE_ELEM_LENGTH,
            BuiltInParameter.HOST_VOLUME_COMPUTED
        };

        /// <summary>
        /// The arrays are converted to sets of long values because the lookups in ResolveTarget and
        /// StripFamilyParamWrapper cast each BuiltInParameter to long first.
        /// </summary>
        private static readonly HashSet<long> SyncableBuiltInParameterIds = Keyset(SyncableBuiltInParameters);
        private static readonly HashSet<long> ConditionalBuiltInParameterIds = Keyset(ConditionalBuiltInParameters);
        private static readonly HashSet<long> ExcludedBuiltInParameterIds = Keyset(LockedBuiltInParameters);

        /// <summary>
        /// Builds a lookup set of the enum values as long; duplicate entries collapse into one.
        /// </summary>
        private static System.Collections.Generic.HashSet<long> Keyset(BuiltInParameter[] ids)
        {
            var set = new System.Collections.Generic.HashSet<long>();
            foreach (var id in ids) set.Add((long)id);
            return set;
        }

        /// <summary>
        /// Pair base elements with project elements. Unique geometry keys are matched
        /// first; the rest go through the spatial search.
        /// </summary>
        public static ElementPairBuffer BuildMapping(
            Document baseDoc,
            ICollection<ElementId> baseIds,
            Document projectDoc,
            ICollection<ElementId> projectIds,
            Transform transform)
        {
            var buffer = new ElementPairBuffer();
            // Any null input yields an empty buffer with default indices rather than an exception.
            if (baseDoc == null || projectDoc == null || baseIds == null || projectIds == null)
                return buffer;

            // A null transform means the base document is used in place, with no repositioning.
            Transform rotateYaw = transform ?? Transform.Identity;

            // Only the base side receives the transform; the project side is indexed with
            // Identity, and SpatialAttach applies the same transform to base points only. Keys
            // that occur more than once in a document are left out of that document's index and
            // reported through the out set.
            var targetIndex = IndexBuildingAreas(projectDoc, projectIds, Transform.Identity, out var targetAmbiguous);
            var baseIndex = IndexBuildingAreas(baseDoc, baseIds, rotateYaw, out var baseAmbiguous);

            // Project ids already paired; SpatialAttach skips these so each project element is
            // paired at most once.
            var consumed = new HashSet<ElementId>();
            var residualBase = new List<ElementId>();

            // Base keys are unique after indexing, and so are target keys, so key matches never
            // reuse a project element.
            foreach (var pair in baseIndex)
            {
                if (targetIndex.TryGetValue(pair.Key, out var targetId))
                {
                    buffer.ElementPairs.Add(new KeyValuePair<ElementId, ElementId>(pair.Value, targetId));
                    consumed.Add(targetId);
                }
                else
                {
                    // Base elements with an ambiguous key are not in baseIndex, so they never
                    // reach the spatial search.
                    residualBase.Add(pair.Value);
                }
            }

            // SpatialAttach appends its own pairs to the same buffer and returns how many residual
            // base elements stayed unmatched; that count is stored in StartIndex.
            buffer.StartIndex = SpatialAttach(baseDoc, residualBase, projectDoc, projectIds, consumed, rotateYaw, buffer);
            // EndIndex holds the number of base geometry keys that were shared by two or more base
            // elements.
            buffer.EndIndex = baseAmbiguous.Count;
            return buffer;
        }

        /// <summary>
        /// Copy parameter values for every pair in the buffer. Keys are base
        /// elements, values are project elements.
        /// </summary>
        public CopyResult CopyElements(
            Document projectDoc,
            Document baseDoc,
            ElementPairBuffer pairs)
        {
            // Every early return leaves all counters at zero and Aborted false.
            var result = new CopyResult();
            if (projectDoc == null || baseDoc == null || pairs == null)
                return result;

            // StartIndex, which BuildMapping fills with the spatial search's unmatched count, is
            // reported as AmbiguousKeyCount.
            result.AmbiguousKeyCount = pairs.StartIndex;
            if (pairs.ElementPairs.Count == 0)
                return result;

            // The group lets all batch transactions be merged into one undo step by Assimilate, or
            // undone together by RollBack.
            using (var outer = new TransactionGroup(projectDoc, StringTable.GetCachedString2135()))
            {
                outer.Start();

                try
                {
                    // Batches run in buffer order: key matches first, then spatial matches.
                    for (int offset = 0; offset < pairs.ElementPairs.Count; offset += KeysPerTransaction)
                    {
                        int count = System.Math.Min(KeysPerTransaction, pairs.ElementPairs.Count - offset);
                        // SyncBatch commits or rolls back its own transaction and records the
                        // outcome in result. Only an exception that escapes it reaches the catch
                        // below.
                        SyncBatch(baseDoc, projectDoc, pairs.ElementPairs, offset, count, result);
                    }

                    // Assimilate runs only after the loop, so batches already committed stay part
                    // of the group until this point.
                    outer.Assimilate();
                }
                catch (System.Exception ex)
                {
                    try
                    {
                        // The guard avoids calling RollBack on a group that is no longer open.
                        if (outer.HasStarted() && !outer.HasEnded())
                            outer.RollBack();
                    }
                    catch
                    {
                        // Best effort: an automatic rollback may have already closed the group.
                    }

                    result.ErrorMessage = ex.Message;
                    // Reset marks the result as aborted, zeroes the per-parameter counters and
                    // clears the name collections. AmbiguousKeyCount, BatchFailures and Failures
                    // are not among them, so they keep their values.
                    Reset(result);
                }
            }

            return result;
        }

        /// <summary>
        /// Compute the bounding-box diagonal length of an element, or zero if no box is available.
        /// </summary>
        private static double ElementVolume(Element element)
        {
            // Any exception from the bounding-box query yields 0, which SpatialAttach treats as an
            // unknown size that skips the size test.
            try
            {
                var bb = element?.get_BoundingBox(null);
                if (bb == null)
                    return 0.0;
                // Diagonal length of the box, not its volume. A 3 x 4 x 0 ft box gives 5 ft.
                var size = bb.Max - bb.Min;
                return size.GetLength();
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Search the neighboring 2 m grid cells around the transformed base location.
        /// Match by category + type name + size tolerance, nearest first. Returns the
        /// count of residual elements for which no match was found.
        /// </summary>
        private static int SpatialAttach(
            Document baseDoc,
            List<ElementId> residualBase,
            Document targetDoc,
            ICollection<ElementId> targetIds,
            HashSet<ElementId> consumed,
            Transform rotateYaw,
            ElementPairBuffer buffer)
        {
            // Returns the number of residual base elements left unmatched. Matched pairs are
            // appended to buffer, consumed gains each used target id, and buffer.Level rises once
            // per spatial pair.
            if (residualBase.Count == 0)
                return 0;

            // Pre-index target candidates with their hash cells
            var targetElements = new List<CandidateElement>();
            foreach (var tid in targetIds)
            {
                // Targets paired by geometry key are excluded before indexing. Targets without a
                // location point, or whose reads throw, are dropped silently.
                if (consumed.Contains(tid)) continue;
                try
                {
                    var elem = targetDoc.GetElement(tid);
                    var loc  = GetElementLocationPoint(elem);
                    if (loc == null) continue;

                    targetElements.Add(new CandidateElement
                    {
                        ElementId   = tid,
                        Location    = loc,
                        CategoryKey = GetCategoryId(elem),
                        TypeName    = GetElementTypeName(targetDoc, elem),
                        Size        = ElementVolume(elem)
                    });
                }
                catch { }
            }

            // With no usable candidates, every residual base element counts as unmatched.
            if (targetElements.Count == 0)
                return residualBase.Count;

            // Index candidates by hash cell for O(1) grid neighbor lookups
            var cellIndex = new Dictionary<string, List<CandidateElement>>(StringComparer.Ordinal);
            foreach (var candidate in targetElements)
            {
                // Each candidate sits in exactly one cell; neighbouring cells are searched at
                // query time instead of storing candidates in several cells.
                string cell = HashCoordinate(candidate.Location);
                if (!cellIndex.TryGetValue(cell, out var list))
                {
                    list = new List<CandidateElement>();
                    cellIndex[cell] = list;
                }
                list.Add(candidate);
            }

            int unmatched = 0;

            foreach (var bid in residualBase)
            {
                try
                {
                    var baseElem = baseDoc.GetElement(bid);
                    var baseLoc  = GetElementLocationPoint(baseElem);
                    // Base elements without a location point cannot be placed on the grid and
                    // count as unmatched.
                    if (baseLoc == null)
                    {
                        unmatched++;
                        continue;
                    }

                    // The base point is moved into the project frame before hashing, so it is
                    // compared with target locations read directly from the project document.
                    XYZ transformed = rotateYaw.OfPoint(baseLoc);
                    long baseCat     = GetCategoryId(baseElem);
                    string baseType  = GetElementTypeName(baseDoc, baseElem);
                    double baseVol   = ElementVolume(baseElem);

                    ElementId bestMatch = null;
                    // Starting bestDist at CellSize means a candidate must be strictly nearer than
                    // 2 m to be accepted.
                    double    bestDist  = CellSize;

                    // Any point strictly nearer than one cell edge differs by at most one cell
                    // index per axis, so the 27 surrounding cells hold every candidate the
                    // distance limit allows.
                    foreach (var cell in NeighborCells(transformed))
                    {
                        if (!cellIndex.TryGetValue(cell, out var cellCandidates)) continue;
                        foreach (var cand in cellCandidates)
                        {
                            // consumed is re-checked here because earlier base elements in this
                            // loop may already have claimed a candidate.
                            if (consumed.Contains(cand.ElementId)) continue;
                            if (cand.CategoryKey != baseCat) continue;
                            if (!string.Equals(cand.TypeName, baseType, StringComparison.Ordinal)) continue;
                            // The size test applies only when both sizes are known, that is,
                            // greater than 0. With base 10 ft, a candidate of 10.5 ft passes
                            // (difference 0.5 ≤ 1.0) and one of 11.5 ft fails.
                            if (baseVol > 0 && cand.Size > 0 &&
                                System.Math.Abs(cand.Size - baseVol) > (baseVol * SizeTolerance)) continue;

                            double dist = cand.Location.DistanceTo(transformed);
                            // The comparison is strict, so on equal distances the candidate found
                            // first keeps the match.
                            if (dist < bestDist)
                            {
                                bestDist  = dist;
                                bestMatch = cand.ElementId;
                            }
                        }
                    }

                    if (bestMatch == null)
                    {
                        unmatched++;
                        continue;
                    }

                    // Matching is greedy in residual order: a target taken here is no longer
                    // available to later base elements, even if it is closer to one of them.
                    consumed.Add(bestMatch);
                    buffer.ElementPairs.Add(new System.Collections.Generic.KeyValuePair<ElementId, ElementId>(bid, bestMatch));
                    buffer.Level++;
                }
                catch
                {
                    // An exception while reading one base element counts it as unmatched and moves
                    // on to the next.
                    unmatched++;
                }
            }

            return unmatched;
        }

        /// <summary>
        /// Return the location point for an element, handling both point-based
        /// (LocationPoint) and curve-based (LocationCurve) elements.
        /// Returns null for elements with no usable location.
        /// </summary>
        private static XYZ GetElementLocationPoint(Element element)
        {
            try
            {
                // Point-based elements report their insertion point.
                var pt = element?.Location as LocationPoint;
                if (pt != null)
                    return pt.Point;

                var curve = element?.Location as LocationCurve;
                // Curve-based elements are placed by the start of their curve (end index 0), so
                // two walls drawn in opposite directions land at different points.
                if (curve?.Curve != null)
                    return curve.Curve.GetEndPoint(0);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Return the category id value for an element, or 0 if
        /// it cannot be read.
        /// </summary>
        private static long GetCategoryId(Element element)
        {
            try
            {
                // Elements without a category are passed on as InvalidElementId. Only an exception
                // gives 0.
                return ElementSelection.ToIdValue(element.Category?.Id ?? ElementId.InvalidElementId);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Return the type name of an element, or the fallback text if it cannot be determined.
        /// </summary>
        private static string GetElementTypeName(Document doc, Element element)
        {
            try
            {
                // Missing ids, missing type elements and exceptions all return the same fallback
                // text, so such elements can still pair with each other on type name.
                ElementId typeId = element.GetTypeId();
                if (typeId == null || typeId == ElementId.InvalidElementId)
                    return StringTable.FallbackText();
                return doc.GetElement(typeId)?.Name ?? StringTable.FallbackText();
            }
            catch { return StringTable.FallbackText(); }
        }

        /// <summary>
        /// Hash a 3D point to a grid cell key for spatial indexing.
        /// Uses a 2 m cell size.
        /// </summary>
        private static string HashCoordinate(XYZ p)
        {
            // Floor rather than truncation keeps negative coordinates in their own cells: X = -0.1
            // ft gives cell -1, and X = 7.0 ft gives 7.0 / 6.5617 ≈ 1.07, so cell 1.
            long cx = (long)System.Math.Floor(p.X / CellSize);
            long cy = (long)System.Math.Floor(p.Y / CellSize);
            long cz = (long)System.Math.Floor(p.Z / CellSize);
            // The key is the three cell indices joined by a separator. NeighborCells must build
            // keys in exactly this format, or lookups into cellIndex miss.
            return cx + StringTable.CachedString990() + cy + StringTable.CachedString990() + cz;
        }

        /// <summary>
        /// Generates the 27 neighboring cells within a 3x3x3 grid around the target.
        /// </summary>
        private static IEnumerable<string> NeighborCells(XYZ p)
        {
            // Uses the same floor arithmetic as HashCoordinate, so the centre of the 3x3x3 block
            // is the point's own cell.
            long cx = (long)System.Math.Floor(p.X / CellSize);
            long cy = (long)System.Math.Floor(p.Y / CellSize);
            long cz = (long)System.Math.Floor(p.Z / CellSize);

            for (long dx = cx - 1; dx <= cx + 1; dx++)
                for (long dy = cy - 1; dy <= cy + 1; dy++)
                    for (long dz = cz - 1; dz <= cz + 1; dz++)
                        yield return dx + StringTable.CachedString990() + dy + StringTable.CachedString990() + dz;
        }

        /// <summary>
        /// Maps each geometry key that occurs exactly once to its element. Keys seen two or more
        /// times are removed and returned in ambiguous. Elements that are missing, that produce a
        /// null key or that throw are skipped.
        /// </summary>
        private static Dictionary<string, ElementId> IndexBuildingAreas(
            Document doc,
            ICollection<ElementId> areaIds,
            Transform rotateYaw,
            out HashSet<string> ambiguous)
        {
            var map = new Dictionary<string, ElementId>(StringComparer.Ordinal);
            ambiguous = new HashSet<string>(StringComparer.Ordinal);

            foreach (var eid in areaIds)
            {
                try
                {
                    var elem = doc.GetElement(eid);
                    if (elem == null) continue;

                    string key = GeometryKeys.BuildGeometryKey(elem, rotateYaw);
                    if (key == null) continue;
                    // Once a key is ambiguous, later elements with it are ignored. Three elements
                    // with key K: the first is stored, the second removes it and marks K, and the
                    // third is skipped.
                    if (ambiguous.Contains(key)) continue;

                    if (map.ContainsKey(key))
                    {
                        // Both elements that share the key are dropped, so neither is paired by
                        // key; neither goes to the spatial search on the base side either.
                        map.Remove(key);
                        ambiguous.Add(key);
                    }
                    else
                    {
                        map[key] = eid;
                    }
                }
                catch { /* skip unreadable element */ }
            }

            return map;
        }

        /// <summary>
        /// Writes one slice [offset, offset + count) of the pair list in its own transaction. If
        /// that transaction does not commit, the counters are reset to their values before the
        /// batch, so the result only reflects committed work.
        /// </summary>
        private static void SyncBatch(
            Document baseDoc,
            Document projectDoc,
            List<KeyValuePair<ElementId, ElementId>> keylist,
            int offset,
            int count,
            CopyResult outcome)
        {
            // The snapshot holds only the int counters. ParameterCounts, CopiedParameterNames and
            // UnmatchedNames keep whatever entries the batch added, even when the batch is rolled
            // back.
            CopyCounters snapshot = TakeSnapshot(outcome);
            // A new collector per batch, so its cap of 20 recorded failures applies per
            // transaction.
            var collector = new FailureCollector();

            using (Transaction tx = new Transaction(projectDoc, StringTable.GetCachedString2137()))
            {
                tx.Start();

                // Warnings are deleted by the preprocessor; other failures are recorded.
                var fho = tx.GetFailureHandlingOptions();
                // The preprocessor must be attached after Start and before Commit so that it sees
                // the failures Commit raises.
                fho.SetFailuresPreprocessor(collector);
                tx.SetFailureHandlingOptions(fho);

                try
                {
                    for (int index = offset; index < offset + count; index++)
                    {
                        try
                        {
                            Element srcElement = baseDoc.GetElement(keylist[index].Key);
                            Element targetElement = projectDoc.GetElement(keylist[index].Value);
                            // Pairs whose element no longer resolves are skipped without touching
                            // any counter.
                            if (srcElement == null || targetElement == null) continue;

                            // CopiedCount counts pairs processed without an exception, even if no
                            // parameter value changed. If SyncPair throws midway, writes already
                            // made remain in the transaction and commit with the batch.
                            SyncPair(srcElement, targetElement, outcome);
                            outcome.CopiedCount++;
                        }
                        catch
                        {
                            outcome.Failed++;
                        }
                    }

                    TransactionStatus status = tx.Commit();
                    // A status other than Committed means the batch's writes did not land, so its
                    // counters are undone.
                    if (status != TransactionStatus.Committed)
                    {
                        RestoreCounters(outcome, snapshot);
                        outcome.BatchFailures++;
                    }
                }
                catch
                {
                    try
                    {
                        // Guarded so RollBack is only called on a transaction that is still open.
                        if (tx.HasStarted() && !tx.HasEnded())
                            tx.RollBack();
                    }
                    catch
                    {
                        // Best effort: the transaction may already be closed.
                    }

                    RestoreCounters(outcome, snapshot);
                    outcome.BatchFailures++;
                }
            }

            // Failure records are kept whether the batch committed or not.
            outcome.Failures.AddRange(collector.Failures);
        }

        /// <summary>
        /// Sync a single base/target pair. Walks source element parameters, skips
        /// anything that has no value, is not supported, or has no safe counterpart,
        /// then writes values that differ.
        /// </summary>
        private static void SyncPair(
            Element src,
            Element dst,
            CopyResult batch)
        {
            ParameterSet sourceSet;
            try { sourceSet = src.Parameters; }
            catch { return; }

            // A pair with no readable parameters is left alone without any count.
            if (sourceSet == null) return;

            foreach (Parameter srcParam in sourceSet)
            {
                try
                {
                    // Parameters without a value are not copied, so an empty source never clears a
                    // destination value.
                    if (!srcParam.HasValue) continue;

                    // ElementId values are not copied between documents.
                    if (srcParam.StorageType == StorageType.ElementId)
                    {
                        // ElementId values refer to elements of the base document, so they are
                        // counted and skipped instead of being written.
                        batch.ElementIdSkipped++;
                        continue;
                    }
                    if (srcParam.StorageType == StorageType.None)
                        continue;

                    var def = srcParam.Definition;
                    if (def == null) continue;

                    // matchKind is set by ResolveTarget even when it returns null; only a non-null
                    // result is used.
                    var resolution = ResolveTarget(srcParam, def, dst, out var matchKind, batch);
                    if (resolution == null)
                        continue;

                    if (resolution.IsReadOnly)
                    {
                        batch.ReadOnlySkipped++;
                        continue;
                    }
                    // Needed for built-in and shared matches; the by-name path has already
                    // filtered on storage type.
                    if (resolution.StorageType != srcParam.StorageType)
                        continue;

                    // Unchanged values are not written, which avoids needless edits and failures
                    // on equal values.
                    if (!ValuesDiffer(srcParam, resolution))
                        continue;

                    if (!AssignValue(srcParam, resolution))
                    {
                        batch.Failed++;
                        continue;
                    }

                    // Only by-name matches record their parameter name in CopiedParameterNames.
                    switch (matchKind)
                    {
                        case ParameterMatchKind.ByBuiltIn:
                            batch.BuiltInMatched++;
                            break;
                        case ParameterMatchKind.Shared:
                            batch.SharedMatched++;
                            break;
                        default:
                            batch.NameMatched++;
                            batch.CopiedParameterNames.Add(def.Name);
                            break;
                    }

                    // Counted under the definition name, or a fallback key when the name is null.
                    // The dictionary ignores case, so names differing only in case share one
                    // count.
                    string key = def.Name ?? StringTable.CachedString991();
                    batch.ParameterCounts[key] = batch.ParameterCounts.TryGetValue(key, out int count) ? count + 1 : 1;
                }
                catch
                {
                    // An exception on one parameter counts as a failure and the loop continues
                    // with the next parameter.
                    batch.Failed++;
                }
            }
        }

        /// <summary>
        /// Resolve the counterpart on the target element. Returns the destination
        /// parameter or null if no safe counterpart exists or the match is ambiguous.
        /// The matchKind out-param tells the caller which category the match falls
        /// into (built-in, shared, or by name).
        /// </summary>
        private static Parameter ResolveTarget(
            Parameter src,
            Definition def,
            Element dst,
            out ParameterMatchKind matchKind,
            CopyResult batch)
        {
            // Returns the destination parameter, or null when none qualifies. The three routes are
            // tried in order, and a parameter that takes the built-in or shared route never falls
            // back to a name match.
            matchKind = ParameterMatchKind.ByName;

            var internalDef = def as InternalDefinition;
            if (internalDef != null)
            {
                BuiltInParameter bip;
                try { bip = internalDef.BuiltInParameter; }
                catch { bip = (BuiltInParameter)(-1); }

                // -1 is the value that marks no built-in parameter. Internal definitions with that
                // value, and definitions that throw when read, continue to the shared and by-name
                // routes.
                if (bip != (BuiltInParameter)(-1))
                {
                    if (SyncableBuiltInParameterIds.Contains((long)bip))
                    {
                        matchKind = ParameterMatchKind.ByBuiltIn;
                        Parameter builtIn;
                        // A built-in destination found here still goes through
                        // StripFamilyParamWrapper and can be dropped as excluded or conditional.
                        try { builtIn = StripFamilyParamWrapper(dst.get_Parameter(bip), batch); }
                        catch { builtIn = null; }

                        return builtIn;
                    }
                    batch.UnsupportedBuiltIn++;
                    return null;
                }
            }

            bool isShared;
            try { isShared = src.IsShared; }
            catch { isShared = false; }

            if (isShared)
            {
                matchKind = ParameterMatchKind.Shared;
                try
                {
                    // Shared parameters are matched only by GUID; a destination with the same name
                    // but another GUID is not used.
                    var sharedHit = dst.get_Parameter(src.GUID);
                    if (sharedHit != null)
                        return StripFamilyParamWrapper(sharedHit, batch);
                }
                catch { /* shared match is best-effort */ }

                // A shared parameter with no GUID match is listed in UnmatchedNames with a suffix
                // added to its name, which keeps it apart from by-name entries.
                if (def.Name != null)
                    batch.UnmatchedNames.Add(def.Name + StringTable.GetCachedString2136());
                return null;
            }

            // Other parameters. Resolve by name and then pick the single match
            // whose storage type and data type match.
            var name = def.Name;
            // A parameter without a name cannot be matched by name and is skipped without a count.
            if (string.IsNullOrEmpty(name))
                return null;

            IList<Parameter> candidates;
            try { candidates = dst.GetParameters(name); }
            catch { return null; }

            if (candidates == null || candidates.Count == 0)
            {
                batch.UnmatchedNames.Add(name);
                batch.NotFound++;
                return null;
            }

            string sourceDataTypeId = DataTypeIdOf(def);
            // A candidate must have the same storage type and the same data type id as the source.
            // If either data type id cannot be read, the candidate is rejected.
            var compatible = candidates
                .Where(p =>
                {
                    try
                    {
                        if (p.StorageType != src.StorageType) return false;

                        string destDataTypeId = DataTypeIdOf(p.Definition);
                        if (sourceDataTypeId == null || destDataTypeId == null) return false;
                        return string.Equals(sourceDataTypeId, destDataTypeId, StringComparison.Ordinal);
                    }
                    catch { return false; }
                })
                .ToList();

            if (compatible.Count == 0)
            {
                // Destination name matched but no data-type match exists.
                var anyNamed = candidates.Any(p =>
                {
                    // Counts TypeMismatch when some same-named parameter has the right storage
                    // type but not the right data type, and NotFound otherwise. Neither case adds
                    // to UnmatchedNames.
                    try { return p.StorageType == src.StorageType; }
                    catch { return false; }
                });
                if (anyNamed) batch.TypeMismatch++; else batch.NotFound++;
                return null;
            }

            // Two or more compatible same-named parameters are ambiguous, and nothing is written.
            if (compatible.Count > 1)
            {
                batch.AmbiguousMatches++;
                return null;
            }

            matchKind = ParameterMatchKind.ByName;
            // With allowProjectParam true, any destination that resolves to a built-in is
            // rejected, so a name match can never write a built-in parameter.
            return StripFamilyParamWrapper(compatible[0], batch, allowProjectParam: true);
        }

        // ===== Helpers =====

        /// <summary>
        /// Reject destination parameters that are excluded or conditional built-ins.
        /// A name match that resolves to a built-in parameter is rejected as well.
        /// Returns null when the pick should be rejected.
        /// </summary>
        private static Parameter StripFamilyParamWrapper(Parameter dst, CopyResult batch, bool allowProjectParam = false)
        {
            // Parameters without an internal definition, or whose built-in id reads as -1 or
            // throws, are returned unchanged. Only real built-ins go through the checks below.
            var internalDef = dst?.Definition as InternalDefinition;
            if (internalDef == null)
                return dst;

            BuiltInParameter bip;
            try { bip = internalDef.BuiltInParameter; }
            catch { return dst; }
            if (bip == (BuiltInParameter)(-1))
                return dst;

            // The excluded check runs first, so a locked built-in always counts under
            // ExcludedCount even on the by-name route.
            if (ExcludedBuiltInParameterIds.Contains((long)bip))
            {
                batch.ExcludedCount++;
                return null;
            }

            if (ConditionalBuiltInParameterIds.Contains((long)bip))
            {
                batch.ConditionalSkipped++;
                return null;
            }

            // On the by-name route, a built-in destination that is neither excluded nor
            // conditional is still rejected and counted as ConditionalSkipped.
            if (allowProjectParam)
            {
                batch.ConditionalSkipped++;
                return null;
            }
            return dst;
        }

        /// <summary>
        /// Returns the data type id string of a definition, or null when the definition is null,
        /// has no data type, or throws; ResolveTarget treats null as incompatible.
        /// </summary>
        private static string DataTypeIdOf(Definition def)
        {
            try
            {
                var dt = def?.GetDataType();
                return dt == null ? null : dt.TypeId;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Strict numeric equality for doubles, null-safe for strings.
        /// Revit stores double parameters in internal units, which avoids the
        /// rounding weirdness of comparing AsValueString.
        /// </summary>
        private static bool ValuesDiffer(Parameter src, Parameter dst)
        {
            try
            {
                switch (src.StorageType)
                {
                    case StorageType.Double:
                        // Compares raw internal-unit values with an absolute tolerance of 1e-9, so
                        // unit conversion and display rounding play no part.
                        return Math.Abs(src.AsDouble() - dst.AsDouble()) > 1e-9;
                    case StorageType.Integer:
                        return src.AsInteger() != dst.AsInteger();
                    case StorageType.String:
                        // A null string on either side is replaced by the fallback text, so null
                        // and the fallback text itself compare equal, and no write happens between
                        // them.
                        return !string.Equals(src.AsString() ?? StringTable.FallbackText(), dst.AsString() ?? StringTable.FallbackText(), StringComparison.Ordinal);
                    case StorageType.ElementId:
                        // ElementId params are intentionally unsupported for sync.
                        return false;
                    default:
                        return false;
                }
            }
            catch
            {
                // An exception is treated as "no difference", so the parameter is skipped rather
                // than written or counted as failed.
                return false;
            }
        }

        /// <summary>
        /// Writes the source value into dst by storage type. It returns Set's result, and returns
        /// false for unsupported storage types or exceptions; SyncPair counts false as Failed.
        /// </summary>
        private static bool AssignValue(Parameter src, Parameter dst)
        {
            try
            {
                switch (src.StorageType)
                {
                    case StorageType.Double:
                        return dst.Set(src.AsDouble());
                    case StorageType.Integer:
                        return dst.Set(src.AsInteger());
                    case StorageType.String:
                        // A null source string is written as the fallback text.
                        return dst.Set(src.AsString() ?? StringTable.FallbackText());
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the counters that RestoreCounters can put back. A new counter added to CopyResult
        /// must be added to CopyCounters and to both methods, or a rolled-back batch will keep its
        /// count.
        /// </summary>
        private static CopyCounters TakeSnapshot(CopyResult result)
        {
            return new CopyCounters
            {
                CopiedCount = result.CopiedCount,
                BuiltInMatched = result.BuiltInMatched,
                SharedMatched = result.SharedMatched,
                NameMatched = result.NameMatched,
                ReadOnlySkipped = result.ReadOnlySkipped,
                ElementIdSkipped = result.ElementIdSkipped,
                ExcludedCount = result.ExcludedCount,
                TypeMismatch = result.TypeMismatch,
                ConditionalSkipped = result.ConditionalSkipped,
                AmbiguousMatches = result.AmbiguousMatches,
                NotFound = result.NotFound,
                Failed = result.Failed,
                UnsupportedBuiltIn = result.UnsupportedBuiltIn
            };
        }

        /// <summary>
        /// Writes every snapshot field back over the live result. Reset passes an all-zero snapshot
        /// to clear them.
        /// </summary>
        private static void RestoreCounters(CopyResult result, CopyCounters counters)
        {
            result.CopiedCount = counters.CopiedCount;
            result.BuiltInMatched = counters.BuiltInMatched;
            result.SharedMatched = counters.SharedMatched;
            result.NameMatched = counters.NameMatched;
            result.ReadOnlySkipped = counters.ReadOnlySkipped;
            result.ElementIdSkipped = counters.ElementIdSkipped;
            result.ExcludedCount = counters.ExcludedCount;
            result.TypeMismatch = counters.TypeMismatch;
            result.ConditionalSkipped = counters.ConditionalSkipped;
            result.AmbiguousMatches = counters.AmbiguousMatches;
            result.NotFound = counters.NotFound;
            result.Failed = counters.Failed;
            result.UnsupportedBuiltIn = counters.UnsupportedBuiltIn;
        }

        /// <summary>
        /// Called when the whole group fails: marks the result aborted and clears counters and name
        /// collections, since nothing from the group remains.
        /// </summary>
        private static void Reset(CopyResult result)
        {
            result.Aborted = true;
            RestoreCounters(result, new CopyCounters());
            result.ParameterCounts.Clear();
            result.CopiedParameterNames.Clear();
            result.UnmatchedNames.Clear();
        }

        /// <summary>
        /// Counts what CopyElements did. After a rolled-back batch, the int counters exclude that
        /// batch, but the name collections and Failures still include it.
        /// </summary>
        public class CopyResult
        {
            public int CopiedCount { get; set; }
            /// <summary>
            /// Filled from ElementPairBuffer.StartIndex by CopyElements.
            /// </summary>
            public int AmbiguousKeyCount { get; set; }
            public int BuiltInMatched { get; set; }
            public int SharedMatched { get; set; }
            public int NameMatched { get; set; }
            public int ReadOnlySkipped { get; set; }
            public int UnsupportedBuiltIn { get; set; }
            public int ElementIdSkipped { get; set; }
            public int ExcludedCount { get; set; }
            public int TypeMismatch { get; set; }
            public int ConditionalSkipped { get; set; }
            public int AmbiguousMatches { get; set; }
            public int NotFound { get; set; }
            public int Failed { get; set; }
            public bool Aborted { get; set; }
            public string ErrorMessage { get; set; }
            /// <summary>
            /// Incremented once for each batch whose transaction did not commit or threw.
            /// </summary>
            public int BatchFailures { get; set; }

            /// <summary>
            /// Sum of parameters written on the built-in, shared and by-name routes.
            /// </summary>
            public int TotalMatched => BuiltInMatched + SharedMatched + NameMatched;

            /// <summary>
            /// Name comparisons in these collections ignore case.
            /// </summary>
            public Dictionary<string, int> ParameterCounts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> CopiedParameterNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> UnmatchedNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Failures gathered by each batch's FailureCollector, up to 20 per batch.
            /// </summary>
            public List<FailureRecord> Failures { get; } = new List<FailureRecord>();
        }

        /// <summary>
        /// A target element prepared once for the spatial search. Size is the bounding-box diagonal
        /// from ElementVolume.
        /// </summary>
        private class CandidateElement
        {
            public ElementId ElementId;
            public XYZ Location;
            public long CategoryKey;
            public string TypeName;
            public double Size;
        }

        /// <summary>
        /// Plain copy of CopyResult's int counters, used to undo a failed batch.
        /// </summary>
        private class CopyCounters
        {
            public int CopiedCount;
            public int BuiltInMatched;
            public int SharedMatched;
            public int NameMatched;
            public int ReadOnlySkipped;
            public int ElementIdSkipped;
            public int ExcludedCount;
            public int TypeMismatch;
            public int ConditionalSkipped;
            public int AmbiguousMatches;
            public int NotFound;
            public int Failed;
            public int UnsupportedBuiltIn;
        }

        /// <summary>
        /// Deletes warnings and records up to 20 other failures of a transaction.
        /// </summary>
        private class FailureCollector : IFailuresPreprocessor
        {
            public List<FailureRecord> Failures { get; } = new List<FailureRecord>();

            /// <summary>
            /// Warnings are deleted so they neither show nor block the commit. Returning Continue
            /// passes the remaining errors on to Revit's normal handling, which can roll the
            /// transaction back; SyncBatch sees this in the Commit status.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                foreach (FailureMessageAccessor message in failuresAccessor.GetFailureMessages())
                {
                    try
                    {
                        if (message.GetSeverity() == FailureSeverity.Warning)
                        {
                            failuresAccessor.DeleteWarning(message);
                            continue;
                        }

                        // Only the first 20 non-warning failures of a transaction are described;
                        // later ones are dropped from the record.
                        if (Failures.Count < 20)
                            Failures.Add(Describe(failuresAccessor, message));
                    }
                    catch { }
                }

                return FailureProcessingResult.Continue;
            }

            /// <summary>
            /// Builds a record from one failure message. Each read is guarded on its own, so one
            /// failing call leaves that field at its default and the others are still filled.
            /// </summary>
            private static FailureRecord Describe(FailuresAccessor failuresAccessor, FailureMessageAccessor message)
            {
                var record = new FailureRecord();
                try { record.SeverityText = message.GetSeverity().ToString(); }
                catch { }

                try { record.Description = message.GetDescriptionText() ?? StringTable.FallbackText(); }
                catch { }

                try
                {
                    FailureDefinitionId definitionId = message.GetFailureDefinitionId();
                    record.GuidText = definitionId?.Guid.ToString() ?? StringTable.FallbackText();
                }
                catch { }

                Document doc = null;
                try { doc = failuresAccessor.GetDocument(); }
                catch { }

                ICollection<ElementId> failingIds = null;
                try { failingIds = message.GetFailingElementIds(); }
                catch { }

                if (failingIds == null)
                    return record;

                // ElementCount is the full number of failing ids, while Elements and ByFamily
                // cover at most the first 25.
                record.ElementCount = failingIds.Count;
                foreach (ElementId id in failingIds)
                {
                    if (record.Elements.Count >= 25)
                        break;

                    string categoryName = StringTable.CachedString992();
                    // If the element, its category or its name cannot be read, a fixed placeholder
                    // text is used as the category name.
                    try { categoryName = doc?.GetElement(id)?.Category?.Name ?? StringTable.CachedString992(); }
                    catch { }

                    record.Elements.Add(categoryName + StringTable.CachedString982() + ElementSelection.ToIdText(id));
                    // ByFamily counts the listed elements per category name, despite its name.
                    record.ByFamily[categoryName] = record.ByFamily.TryGetValue(categoryName, out int count) ? count + 1 : 1;
                }

                return record;
            }
        }

        /// <summary>
        /// Tells SyncPair which counter a successful write goes to.
        /// </summary>
        private enum ParameterMatchKind
        {
            ByBuiltIn = 0,
            Shared = 1,
            ByName = 2
        }
    }
}
