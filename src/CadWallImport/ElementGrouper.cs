/*
 * Splits a set of Revit element IDs into ordered batches so that elements tied together by
 * connectors, hosts, nested families, a related-element parameter or model groups land in the same
 * batch. GroupElements handles a trivial single-batch case itself and otherwise runs
 * GroupInternal. GroupInternal releases pinned elements whose owner is in the input, joins related
 * elements with a union-find over array indices, and can break oversized components apart with
 * SplitComponent. The resulting groups are sorted by a Morton key of a representative point and
 * packed greedily up to the batch size, with a batch of datum-only groups first and one batch per
 * remaining pinned element last. GroupingResult carries the batches and counters, which Describe
 * turns into a summary string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;

namespace CadWallImport
{
    /// <summary>
    /// Stateless: every call builds its own index maps and union-find arrays, so no state is shared
    /// between calls.
    /// </summary>
    internal static class ElementGrouper
    {
        /// <summary>
        /// Default maximum number of elements per batch.
        /// </summary>
        public const int MaxBatchSize = 400;

        // Spatial cell size (feet) and offset used for the ordering key.
        private const double CellSize = 16.4;
        /// <summary>
        /// Each coordinate is divided by CellSize and floored, then shifted by CellOffset so cells
        /// from -32768 to 32767 land in the 0..0xFFFF range that GetCellKey accepts. For example, X
        /// = -20 gives floor(-1.22) = -2, and -2 + 32768 = 32766.
        /// </summary>
        private const long CellOffset = 32768L;

        // Parameter whose ElementId value points to a related element.
        private const BuiltInParameter RelatedElementParameter = (BuiltInParameter)(-1002108);

        /// <summary>
        /// Partitions a list of elements into batches. Elements linked by host, nesting,
        /// group or connector relationships are kept in the same component.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="elementIds">The element IDs to partition.</param>
        /// <param name="batchSize">Maximum elements per combined batch. If 0 or less, no size limit.</param>
        /// <param name="pinnedIds">Elements kept out of the grouping; each gets its own batch at the end,
        /// unless one of its owners is among the input elements. Pass null to disable.</param>
        /// <param name="maxComponentSize">Components larger than this are split. If 0 or less, no splitting.</param>
        /// <returns>Grouping result with batches and statistics.</returns>
        public static GroupingResult GroupElements(
            Document doc, ICollection<ElementId> elementIds, int batchSize,
            ICollection<ElementId> pinnedIds = null,
            int maxComponentSize = 0)
        {
            var result = new GroupingResult();
            // A null document, a null list or an empty list returns an empty result with no groups
            // and all counters at zero.
            if (doc == null || elementIds == null || elementIds.Count == 0)
                return result;

            // Copies the pinned IDs into a new set, so removals made later in ReleaseOwnedPinned
            // never touch the caller's collection. An empty collection is treated like null.
            var pinnedSet = pinnedIds == null || pinnedIds.Count == 0
                ? null
                : new HashSet<ElementId>(pinnedIds);

            // Fast path: small enough to be a single batch, nothing pinned and no splitting needed
            if ((batchSize <= 0 || elementIds.Count <= batchSize) && pinnedSet == null &&
                (maxComponentSize <= 0 || elementIds.Count <= maxComponentSize))
            {
                // No relationships are read on this path, so ComponentCount is reported as 1 even
                // when the elements are unrelated.
                result.Groups.Add(elementIds.ToList());
                result.ComponentCount = 1;
                result.MaxGroupSize = elementIds.Count;
                return result;
            }

            // Any exception escaping GroupInternal discards its partial work and returns every
            // element in one batch, ignoring batchSize, pinning and splitting.
            try
            {
                return GroupInternal(doc, elementIds, batchSize, pinnedSet, maxComponentSize);
            }
            catch
            {
                // Fallback: all-in-one batch
                var fallback = new GroupingResult();
                fallback.Groups.Add(elementIds.ToList());
                fallback.ComponentCount = 1;
                fallback.MaxGroupSize = elementIds.Count;
                return fallback;
            }
        }

        // ─── Internal implementation ─────────────────────────────────────────

        private static GroupingResult GroupInternal(
            Document doc, ICollection<ElementId> elementIds, int batchSize,
            HashSet<ElementId> pinnedSet, int maxComponentSize)
        {
            // The steps must run in this order: pinned release before the union loop reads
            // pinnedSet, components before splitting, and splitting before datum separation and
            // packing.
            var result = new GroupingResult();
            // A non-positive batchSize becomes int.MaxValue, so the packing loop below never
            // flushes because of size.
            int limit = batchSize <= 0 ? int.MaxValue : batchSize;

            // Build index map
            var allIds = new List<ElementId>(elementIds);
            // Maps each ID to its position in allIds so that the union-find can work on int
            // indices instead of ElementIds.
            var indexMap = new Dictionary<ElementId, int>();
            for (int i = 0; i < allIds.Count; i++)
                indexMap[allIds[i]] = i;

            // Pinned elements whose owner is part of the input join the normal grouping
            if (pinnedSet != null && pinnedSet.Count > 0)
                ReleaseOwnedPinned(doc, allIds, indexMap, pinnedSet);

            // Every index starts as its own root; Union later links them.
            var parent = new int[allIds.Count];
            for (int i = 0; i < parent.Length; i++)
                parent[i] = i;

            // Union-Find over all related elements; pinned elements stay out
            var pinnedElements = new List<ElementId>();
            // An element only needs to list a relation from one side, because Union is symmetric:
            // a host found from its child joins the same set as a child found from its host.
            // Relations that point outside the input are ignored because indexMap has no entry for
            // them.
            for (int i = 0; i < allIds.Count; i++)
            {
                if (pinnedSet != null && pinnedSet.Contains(allIds[i]))
                {
                    pinnedElements.Add(allIds[i]);
                    continue;
                }

                Element elem;
                // An element that cannot be fetched, or comes back null, adds no links of its own.
                // It stays alone unless another element points to it.
                try { elem = doc.GetElement(allIds[i]); }
                catch { continue; }
                if (elem == null) continue;

                foreach (var relId in GetRelatedElementIds(doc, elem))
                {
                    if (relId == null) continue;
                    // Links to a pinned element are dropped, so a pinned element never pulls
                    // others into its set.
                    if (pinnedSet != null && pinnedSet.Contains(relId)) continue;
                    // MergeCount grows only when two distinct sets join. For the non-pinned
                    // positions, the number of components therefore equals their count minus
                    // MergeCount.
                    if (indexMap.TryGetValue(relId, out int otherIdx) && Union(parent, i, otherIdx))
                        result.MergeCount++;
                }
            }
            // Counts only the elements still pinned after ReleaseOwnedPinned.
            result.PinnedCount = pinnedElements.Count;

            var components = new Dictionary<int, List<ElementId>>();
            // Members are appended in input order, under the root Find returns for them.
            for (int i = 0; i < allIds.Count; i++)
            {
                if (pinnedSet != null && pinnedSet.Contains(allIds[i])) continue;
                int root = Find(parent, i);
                if (!components.TryGetValue(root, out var group))
                {
                    group = new List<ElementId>();
                    components[root] = group;
                }
                group.Add(allIds[i]);
            }

            // Stats
            result.ComponentCount = components.Count;
            // MaxGroupSize is measured before any splitting, so it can be larger than every final
            // batch when maxComponentSize is in effect.
            result.MaxGroupSize = components.Count == 0 ? 0 : components.Values.Max(x => x.Count);

            // Split components that exceed the maximum component size
            var groups = new List<List<ElementId>>();
            foreach (var component in components.Values)
            {
                // Components within the size cap, or all components when the cap is non-positive,
                // pass through unchanged.
                if (maxComponentSize <= 0 || component.Count <= maxComponentSize)
                {
                    groups.Add(component);
                    continue;
                }

                int cutEdges;
                var parts = SplitComponent(doc, component, maxComponentSize, out cutEdges);
                // A single part means there was no owner/child boundary to cut along, so the
                // component stays whole and is not counted as split.
                if (parts.Count <= 1)
                {
                    groups.Add(component);
                }
                else
                {
                    result.SplitCount++;
                    // SplitElementCount accumulates the number of connector adjacency edges that
                    // SplitComponent reports as cut, not a number of elements.
                    result.SplitElementCount += cutEdges;
                    groups.AddRange(parts);
                }
            }

            // Groups made only of datum elements go together into the first batch
            var datumElements = new List<ElementId>();
            var normalGroups = new List<List<ElementId>>();
            foreach (var group in groups)
            {
                // A group goes to the datum batch only if every member is in one of the four
                // categories IsExcludedCategory tests. One other element keeps the whole group in
                // normal packing.
                if (group.All(id => IsExcludedCategory(doc, id)))
                    datumElements.AddRange(group);
                else
                    normalGroups.Add(group);
            }

            // All datum groups share a single batch placed first, and that batch is not limited by
            // batchSize.
            if (datumElements.Count > 0)
                result.Groups.Add(datumElements);

            // Order spatially, then combine small groups up to the batch size
            var orderedGroups = normalGroups
                .OrderBy(group => GetCellKey(doc, group))
                .ToList();

            // Groups are sorted by GetCellKey so that spatially close groups are packed together.
            // OrderBy is stable, so groups with equal keys, including those with no location
            // (long.MaxValue), keep their previous order and come last. Packing example with limit
            // 400 and sizes 150, 300, 500, 100: 150 is queued; 150+300 > 400 flushes [150] and
            // queues 300; 500 >= 400 flushes [300] and emits 500 alone as a large group; 100 is
            // queued and flushed at the end.
            var combineQueue = new List<ElementId>();
            foreach (var group in orderedGroups)
            {
                // A group at or above the limit is never merged or cut. The queue is flushed first
                // so that batch order still follows spatial order.
                if (group.Count >= limit)
                {
                    if (combineQueue.Count > 0)
                    {
                        result.Groups.Add(combineQueue);
                        combineQueue = new List<ElementId>();
                    }
                    result.Groups.Add(group);
                    result.LargeGroupCount++;
                }
                else
                {
                    // The Count > 0 check keeps an empty queue from being emitted. The queue never
                    // exceeds the limit, because each group added here is itself below the limit
                    // and the queue is flushed whenever the sum would pass it.
                    if (combineQueue.Count + group.Count > limit && combineQueue.Count > 0)
                    {
                        result.Groups.Add(combineQueue);
                        combineQueue = new List<ElementId>();
                    }
                    combineQueue.AddRange(group);
                }
            }
            if (combineQueue.Count > 0)
                result.Groups.Add(combineQueue);

            // Pinned elements each get their own batch at the end
            foreach (var pinnedId in pinnedElements)
                result.Groups.Add(new List<ElementId> { pinnedId });

            return result;
        }

        /// <summary>
        /// Removes from the pinned set every pinned element whose host, super component,
        /// related element or group is among the input elements.
        /// </summary>
        private static void ReleaseOwnedPinned(Document doc,
            List<ElementId> allIds, Dictionary<ElementId, int> indexMap,
            HashSet<ElementId> pinnedSet)
        {
            // Candidates are collected in toRelease and removed after the loop, because removing
            // from pinnedSet while enumerating it would break the enumerator. Ownership is checked
            // one level up only. The owner may itself be pinned, since indexMap holds every input
            // ID.
            List<ElementId> toRelease = null;

            foreach (var pinnedId in pinnedSet)
            {
                Element elem;
                try { elem = doc.GetElement(pinnedId); }
                catch { continue; }
                if (elem == null) continue;

                foreach (var ownerId in GetOwnerIds(elem))
                {
                    if (ownerId != null && indexMap.ContainsKey(ownerId))
                    {
                        (toRelease ?? (toRelease = new List<ElementId>())).Add(pinnedId);
                        // One matching owner is enough, and the break keeps the same ID from being
                        // added twice.
                        break;
                    }
                }
            }

            if (toRelease != null)
            {
                foreach (var id in toRelease)
                    pinnedSet.Remove(id);
            }
        }

        /// <summary>
        /// Splits one component into smaller batches. Sub-components are built from
        /// owner/child relationships, linked through connector adjacency, and collected
        /// breadth-first in spatial order up to the maximum size.
        /// </summary>
        /// <param name="splitCount">Number of adjacency edges cut between the resulting batches.</param>
        private static List<List<ElementId>> SplitComponent(
            Document doc, List<ElementId> component, int maxSize, out int splitCount)
        {
            // Works in two layers. Owner/child links (host, super component, sub-components,
            // related parameter, group) form sub-components that are never divided, using a local
            // union-find. Connector links only become adjacency between those sub-components,
            // which is where cuts may fall. Indices here are positions in component and are
            // independent of GroupInternal's indices.
            splitCount = 0;
            var groups = new List<List<ElementId>>();
            if (component == null || component.Count == 0)
                return groups;

            var indexMap = new Dictionary<ElementId, int>();
            for (int i = 0; i < component.Count; i++)
                indexMap[component[i]] = i;
            var parent = new int[component.Count];
            for (int i = 0; i < parent.Length; i++)
                parent[i] = i;

            for (int i = 0; i < component.Count; i++)
            {
                Element elem;
                try { elem = doc.GetElement(component[i]); }
                catch { continue; }
                if (elem == null) continue;
                // Only ownership links are joined here; connector links are read separately below
                // so that they can be cut.
                foreach (var relId in GetOwnerAndChildIds(elem))
                {
                    if (relId != null && indexMap.TryGetValue(relId, out int otherIdx))
                        Union(parent, i, otherIdx);
                }
            }

            var groupsByRoot = new Dictionary<int, List<ElementId>>();
            for (int i = 0; i < component.Count; i++)
            {
                int root = Find(parent, i);
                if (!groupsByRoot.TryGetValue(root, out var group))
                    groupsByRoot[root] = group = new List<ElementId>();
                group.Add(component[i]);
            }

            // If owner links alone tie everything together, there is nothing to cut; the caller
            // sees one part and keeps the component whole.
            if (groupsByRoot.Count <= 1)
            {
                groups.Add(component);
                return groups;
            }

            // Keyed by sub-component root. Every root gets an entry so the lookups in the walk
            // below never miss, and edges are stored in both directions.
            var adjacency = new Dictionary<int, HashSet<int>>();
            foreach (var kvp in groupsByRoot)
                adjacency[kvp.Key] = new HashSet<int>();

            for (int i = 0; i < component.Count; i++)
            {
                Element elem;
                try { elem = doc.GetElement(component[i]); }
                catch { continue; }
                if (elem == null) continue;

                int root = Find(parent, i);
                foreach (var relId in GetConnectedIds(elem))
                {
                    if (relId != null && indexMap.TryGetValue(relId, out int otherIdx))
                    {
                        int otherRoot = Find(parent, otherIdx);
                        // Connections inside one sub-component are not edges.
                        if (root != otherRoot)
                        {
                            adjacency[root].Add(otherRoot);
                            adjacency[otherRoot].Add(root);
                        }
                    }
                }
            }

            var visited = new HashSet<int>();
            var groupIndexByRoot = new Dictionary<int, int>();
            // Starting roots are tried in the spatial order of their sub-components, so each
            // breadth-first walk begins at the lowest remaining Morton key.
            var orderedRoots = groupsByRoot.Keys
                .OrderBy(root => GetCellKey(doc, groupsByRoot[root]))
                .ToList();
            // currentGroup persists across walks, so one batch may hold sub-components from
            // separate parts of the adjacency graph.
            var currentGroup = new List<ElementId>();
            var currentRoots = new List<int>();

            foreach (var start in orderedRoots)
            {
                if (visited.Contains(start)) continue;
                var queue = new Queue<int>();
                queue.Enqueue(start);
                visited.Add(start);

                while (queue.Count > 0)
                {
                    var cur = queue.Dequeue();
                    // The batch is flushed before adding only if it is non-empty, so a single
                    // sub-component larger than maxSize becomes a batch on its own, over the
                    // limit. Example with maxSize 100 and sub-components of 60, 30 and 50 in walk
                    // order: 60+30 = 90 fits; 90+50 > 100 flushes [60,30], and 50 starts the next
                    // batch.
                    if (currentGroup.Count > 0 && currentGroup.Count + groupsByRoot[cur].Count > maxSize)
                        FlushCurrentGroup();

                    currentGroup.AddRange(groupsByRoot[cur]);
                    currentRoots.Add(cur);

                    foreach (var next in adjacency[cur])
                    {
                        // visited.Add returns false for roots already queued, so each
                        // sub-component is placed exactly once.
                        if (visited.Add(next))
                            queue.Enqueue(next);
                    }
                }
            }
            // Emits the last partly filled batch.
            FlushCurrentGroup();

            // Count adjacency edges that ended up between different batches
            foreach (var kvp in adjacency)
            {
                foreach (var other in kvp.Value)
                {
                    // kvp.Key < other counts each undirected edge once, since adjacency stores
                    // both directions. Every root has been flushed into some batch, so both
                    // lookups find an index.
                    if (kvp.Key < other
                        && groupIndexByRoot.TryGetValue(kvp.Key, out int groupA)
                        && groupIndexByRoot.TryGetValue(other, out int groupB)
                        && groupA != groupB)
                    {
                        splitCount++;
                    }
                }
            }

            // Shares currentGroup, currentRoots, groups and groupIndexByRoot with the loop. It
            // records each root's batch index before appending the batch, then replaces the lists
            // instead of clearing them, because groups now holds the old list.
            void FlushCurrentGroup()
            {
                if (currentGroup.Count == 0) return;
                int index = groups.Count;
                foreach (var root in currentRoots)
                    groupIndexByRoot[root] = index;
                groups.Add(currentGroup);
                currentGroup = new List<ElementId>();
                currentRoots = new List<int>();
            }

            return groups;
        }

        /// <summary>
        /// Host, super component and sub-components of a family instance, followed by
        /// the related element and the group of any element.
        /// </summary>
        private static IEnumerable<ElementId> GetOwnerAndChildIds(Element element)
        {
            // Yields links in both directions, owner and children, so either side of a relation
            // can join the pair. Each property read is wrapped so that an exception skips only
            // that ID. Being an iterator, nothing runs until the caller enumerates.
            if (element is FamilyInstance instance)
            {
                ElementId hostId = null;
                try { hostId = instance.Host?.Id; } catch { }
                if (hostId != null)
                    yield return hostId;

                ElementId superId = null;
                try { superId = instance.SuperComponent?.Id; } catch { }
                if (superId != null)
                    yield return superId;

                ICollection<ElementId> subIds = null;
                try { subIds = instance.GetSubComponentIds(); } catch { }
                if (subIds != null)
                {
                    foreach (var subId in subIds)
                        yield return subId;
                }
            }

            var relatedId = GetRelatedParameterId(element);
            if (relatedId != null)
                yield return relatedId;

            var groupId = GetValidGroupId(element);
            if (groupId != null)
                yield return groupId;
        }

        /// <summary>
        /// IDs of the elements connected to the given element through its connectors.
        /// </summary>
        private static IEnumerable<ElementId> GetConnectedIds(Element element)
        {
            // An exception or a null list from ConnectorHelpers yields nothing, and null entries
            // are skipped.
            List<Element> connected = null;
            try { connected = ConnectorHelpers.GetConnectedElements(element); } catch { }
            if (connected == null)
                yield break;

            foreach (var other in connected)
            {
                if (other != null)
                    yield return other.Id;
            }
        }

        /// <summary>
        /// Host and super component of a family instance, followed by the related
        /// element and the group of any element.
        /// </summary>
        private static IEnumerable<ElementId> GetOwnerIds(Element element)
        {
            // Same as GetOwnerAndChildIds without sub-components: only upward links, plus the
            // related parameter and group, decide whether a pinned element is owned by an input
            // element.
            if (element is FamilyInstance instance)
            {
                ElementId hostId = null;
                try { hostId = instance.Host?.Id; } catch { }
                if (hostId != null)
                    yield return hostId;

                ElementId superId = null;
                try { superId = instance.SuperComponent?.Id; } catch { }
                if (superId != null)
                    yield return superId;
            }

            var relatedId = GetRelatedParameterId(element);
            if (relatedId != null)
                yield return relatedId;

            var groupId = GetValidGroupId(element);
            if (groupId != null)
                yield return groupId;
        }

        /// <summary>
        /// Gets all element IDs related to the given element: connected elements, then
        /// host, super component and sub-components, then related element and group.
        /// </summary>
        private static IEnumerable<ElementId> GetRelatedElementIds(Document doc, Element element)
        {
            // Combines connector links with every ownership link, so the first-level grouping
            // treats both alike; SplitComponent separates them again.
            List<Element> connected = null;
            try { connected = ConnectorHelpers.GetConnectedElements(element); } catch { }
            if (connected != null)
            {
                foreach (var other in connected)
                {
                    if (other != null)
                        yield return other.Id;
                }
            }

            if (element is FamilyInstance instance)
            {
                ElementId hostId = null;
                try { hostId = instance.Host?.Id; } catch { }
                if (hostId != null)
                    yield return hostId;

                ElementId superId = null;
                try { superId = instance.SuperComponent?.Id; } catch { }
                if (superId != null)
                    yield return superId;

                ICollection<ElementId> subIds = null;
                try { subIds = instance.GetSubComponentIds(); } catch { }
                if (subIds != null)
                {
                    foreach (var subId in subIds)
                        yield return subId;
                }
            }

            var relatedId = GetRelatedParameterId(element);
            if (relatedId != null)
                yield return relatedId;

            var groupId = GetValidGroupId(element);
            if (groupId != null)
                yield return groupId;
        }

        private static ElementId GetRelatedParameterId(Element element)
        {
            // Returns null when the parameter is missing, stores something other than an
            // ElementId, holds InvalidElementId, or throws when read.
            try
            {
                var param = element.get_Parameter(RelatedElementParameter);
                if (param != null && param.StorageType == StorageType.ElementId)
                {
                    var pid = param.AsElementId();
                    if (pid != null && pid != ElementId.InvalidElementId)
                        return pid;
                }
            }
            catch { }
            return null;
        }

        private static ElementId GetValidGroupId(Element element)
        {
            try
            {
                // Returns null when the element is in no group (InvalidElementId) or when reading
                // GroupId throws, so callers need only a null check.
                var gid = element.GroupId;
                if (gid != null && gid != ElementId.InvalidElementId)
                    return gid;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Checks whether an element is a level, grid, scope box or reference plane.
        /// </summary>
        private static bool IsExcludedCategory(Document doc, ElementId elemId)
        {
            try
            {
                // An element that cannot be fetched, has no category, or throws counts as not
                // excluded, which keeps its group in normal packing.
                var category = doc.GetElement(elemId)?.Category;
                if (category == null)
                    return false;

                // The category's id value is cast to BuiltInCategory so it can be compared with
                // the four built-in categories.
                var bic = (BuiltInCategory)ElementSelection.ToIdValue(category.Id);
                return bic == BuiltInCategory.OST_Levels
                    || bic == BuiltInCategory.OST_Grids
                    || bic == BuiltInCategory.OST_VolumeOfInterest
                    || bic == BuiltInCategory.OST_CLines;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Computes a spatial ordering key (Morton code of the grid cell) from the first
        /// element of the list that has a usable location.
        /// </summary>
        private static long GetCellKey(Document doc, List<ElementId> elements)
        {
            XYZ point = null;
            // Only the first element that yields a point decides the key; elements that throw or
            // have no point are skipped.
            foreach (var eid in elements)
            {
                try
                {
                    point = GetRepresentativePoint(doc.GetElement(eid));
                }
                catch { }
                if (point != null) break;
            }

            // With no point at all the key is long.MaxValue, so such groups sort after every
            // located one.
            if (point == null)
                return long.MaxValue;

            long x = (long)Math.Floor(point.X / CellSize) + CellOffset;
            long y = (long)Math.Floor(point.Y / CellSize) + CellOffset;
            long z = (long)Math.Floor(point.Z / CellSize) + CellOffset;

            // Cells beyond 16 bits on any axis also get long.MaxValue rather than a truncated
            // code.
            if (x < 0 || x > 0xFFFF || y < 0 || y > 0xFFFF || z < 0 || z > 0xFFFF)
                return long.MaxValue;

            // Interleaves the low 16 bits of x, y and z as ...z1y1x1z0y0x0 into a 48-bit code.
            // Example: x=1, y=0, z=1 sets bit 0 from x and bit 2 from z, so the code is 1 + 4 = 5.
            // The cell at 32768 on every axis sets only bits 45, 46 and 47.
            long code = 0L;
            for (int i = 0; i < 16; i++)
            {
                code |= ((x >> i) & 1L) << (3 * i);
                code |= ((y >> i) & 1L) << (3 * i + 1);
                code |= ((z >> i) & 1L) << (3 * i + 2);
            }

            return code;
        }

        /// <summary>
        /// Gets a representative point for an element: its location point, the midpoint
        /// of its location curve, or the center of its bounding box.
        /// </summary>
        private static XYZ GetRepresentativePoint(Element elem)
        {
            if (elem == null) return null;
            try
            {
                // Tries these in order: the location point, the curve midpoint at normalized
                // parameter 0.5, then the centre of the model bounding box from
                // get_BoundingBox(null). Any exception returns null.
                var lp = elem.Location as LocationPoint;
                if (lp != null)
                    return lp.Point;

                var lc = elem.Location as LocationCurve;
                if (lc?.Curve != null)
                    return lc.Curve.Evaluate(0.5, true);

                var box = elem.get_BoundingBox(null);
                if (box != null)
                    return (box.Min + box.Max) / 2;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Union-Find path-compression find.
        /// </summary>
        private static int Find(int[] parent, int index)
        {
            // Each step points the current node at its grandparent, which shortens later lookups.
            // The loop stops at the node that is its own parent.
            while (parent[index] != index)
            {
                parent[index] = parent[parent[index]];
                index = parent[index];
            }
            return index;
        }

        /// <summary>
        /// Union-Find union by lowest index winning — deterministic root selection.
        /// </summary>
        private static bool Union(int[] parent, int a, int b)
        {
            // The smaller root index always becomes the root, so a set's root is its lowest index
            // whatever order the links arrive in. Returns false when both are already joined,
            // which GroupInternal uses to count merges.
            int rootA = Find(parent, a);
            int rootB = Find(parent, b);
            if (rootA == rootB) return false;
            if (rootA < rootB)
                parent[rootB] = rootA;
            else
                parent[rootA] = rootB;
            return true;
        }

        #region Result Data Class
        /// <summary>
        /// A plain mutable holder filled by GroupInternal or GroupElements. Groups exposes the
        /// internal list itself, so changes made by a caller show up in TotalElementCount and
        /// Describe.
        /// </summary>
        public class GroupingResult
        {
            private readonly List<List<ElementId>> m_groups = new List<List<ElementId>>();
            public List<List<ElementId>> Groups => m_groups;

            private int m_componentCount;
            public int ComponentCount { get => m_componentCount; set => m_componentCount = value; }

            private int m_maxGroupSize;
            public int MaxGroupSize { get => m_maxGroupSize; set => m_maxGroupSize = value; }

            private int m_largeGroupCount;
            public int LargeGroupCount { get => m_largeGroupCount; set => m_largeGroupCount = value; }

            private int m_mergeCount;
            public int MergeCount { get => m_mergeCount; set => m_mergeCount = value; }

            private int m_splitCount;
            public int SplitCount { get => m_splitCount; set => m_splitCount = value; }

            private int m_splitElementCount;
            public int SplitElementCount { get => m_splitElementCount; set => m_splitElementCount = value; }

            private int m_pinnedCount;
            public int PinnedCount { get => m_pinnedCount; set => m_pinnedCount = value; }

            public int TotalElementCount
                => Groups.Sum(g => g.Count);

            /// <summary>
            /// Builds the summary by joining text fragments from StringTable with the counters.
            /// Zero or one group gives the short form with the total element count. Otherwise it
            /// reports the group count, largest batch and component count, then split, large-group
            /// and pinned details only when those counters are positive.
            /// </summary>
            public string Describe()
            {
                if (Groups.Count <= 1)
                    return StringTable.GetCachedString4427() + TotalElementCount + StringTable.GetString2849();

                // largest is measured on the final batches, unlike MaxGroupSize, which is the
                // largest component before splitting.
                var largest = Groups.Max(g => g.Count);
                string summary = Groups.Count + StringTable.GetCachedString4428() + largest
                    + StringTable.GetCachedString4429() + ComponentCount
                    + StringTable.GetCachedString4430()
                    + (SplitCount > 0 ? StringTable.StringAt434() : StringTable.GetCachedString4431());
                if (SplitCount > 0)
                    summary += StringTable.GetCachedString4432() + SplitCount + StringTable.GetCachedString4433() + SplitElementCount + StringTable.GetCachedString4434();
                if (LargeGroupCount > 0)
                    summary += StringTable.StringAt698() + LargeGroupCount + StringTable.GetCachedString4435() + MaxGroupSize + StringTable.CachedString867();
                if (PinnedCount > 0)
                    summary += StringTable.StringAt698() + PinnedCount + StringTable.GetCachedString4436();
                return summary;
            }
        }
        #endregion
    }
}
