/*
 * Finds end-connector connections among a set of elements and later rebuilds them in a document.
 * FindConnections records each connected joint as a PlacementLink. The link holds the geometry
 * keys of both owners, their connector profiles and the joint position. RunPairing resolves those
 * links again through a ConnectorIndex and adds bridged links across elements whose keys no longer
 * resolve. It then connects the accepted pairs in one transaction, with a sub-transaction per
 * link. Gaps up to SearchRadius are closed first by moving a free element or stretching a straight
 * MEP curve end, and TallyResults resolves every original link again to fill PairingStatistics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using PELBEZA.Models;

namespace ElementPlacement
{
    /// <summary>
    /// The only instance state is SearchRadius; FindConnections and the helpers that never read it
    /// are static.
    /// </summary>
    public class ConnectorPairFinder
    {
        /// <summary>
        /// Distance in feet within which two connector origins count as coincident; scaled by the
        /// 304.8 factor used further down it is 1 mm. It also bounds bridged joints and is the
        /// fallback short-curve tolerance.
        /// </summary>
        private const double TightConnectTolerancePp = 0.0032808398950131233;

        /// <summary>
        /// Smallest difference between the best and second-best candidate distances (0.25 mm by the
        /// same factor) that still lets FindNearestConnector pick one connector.
        /// </summary>
        private const double LooseConnectTolerancePp = 0.0008202099737532808;

        /// <summary>
        /// Upper bound on the dot product of two connector directions for AreFacing to accept the
        /// pair.
        /// </summary>
        private const double UpwardBlockDotMax = -0.7;

        /// <summary>
        /// Default search radius in feet (5 mm by the same factor), used as the initial
        /// SearchRadius and when an index is given a zero or negative radius.
        /// </summary>
        private const double RouteElbowTouchToleranceFeet = 0.016404199475065617;

        /// <summary>
        /// Serves as the search tolerance of every ConnectorIndex built by this instance and as the
        /// largest gap TryCloseGap will try to close.
        /// </summary>
        public double SearchRadius { get; set; } = RouteElbowTouchToleranceFeet;

        /// <summary>
        /// Scans every end connector that is currently connected on each element in elementIds and
        /// records one link per connection to another in-scope element. Positions and directions
        /// are mapped through the transform, or through the identity when it is null. A null
        /// document or an empty id set returns an empty list. Elements or connectors that throw are
        /// skipped rather than ending the scan. Elements whose geometry key is null or shared with
        /// another element of the set are left out, because a link names its ends by key.
        /// </summary>
        public static List<PlacementLink> FindConnections(Autodesk.Revit.DB.Document document, ICollection<Autodesk.Revit.DB.ElementId> elementIds, Autodesk.Revit.DB.Transform transform)
        {
            var links = new List<PlacementLink>();
            if (document == null || elementIds == null || elementIds.Count == 0)
            {
                return links;
            }
            var scope = new HashSet<Autodesk.Revit.DB.ElementId>(elementIds);
            // Holds ordered key pairs plus rounded positions; a joint is reached once from each
            // side, and only the first visit adds a link.
            var seenPairs = new HashSet<string>(StringComparer.Ordinal);
            Autodesk.Revit.DB.Transform effective = transform ?? Autodesk.Revit.DB.Transform.Identity;
            // Shared with FindDuplicateKeys and the loop below, so each element's key is built
            // once per call and always with the same transform.
            var keyCache = new Dictionary<Autodesk.Revit.DB.ElementId, string>();
            // Computed over the whole set before scanning, since a key can only be known to repeat
            // after every element has been keyed.
            HashSet<string> duplicateKeys = FindDuplicateKeys(document, elementIds, effective, keyCache);
            foreach (Autodesk.Revit.DB.ElementId elementId in elementIds)
            {
                Autodesk.Revit.DB.Element element;
                try
                {
                    element = document.GetElement(elementId);
                }
                catch
                {
                    continue;
                }
                if (element == null)
                {
                    continue;
                }
                Autodesk.Revit.DB.ConnectorManager manager = ConnectorHelpers.GetConnectorManager(element);
                if (manager == null)
                {
                    continue;
                }
                // Elements without a unique key are dropped before their connectors are read.
                string key = GetGeometryKey(document, elementId, effective, keyCache);
                if (key == null || duplicateKeys.Contains(key))
                {
                    continue;
                }
                try
                {
                    foreach (Autodesk.Revit.DB.Connector connector in manager.Connectors)
                    {
                        try
                        {
                            // Only end connectors that already have a connection contribute;
                            // connectors of other types are ignored.
                            if (connector.ConnectorType != Autodesk.Revit.DB.ConnectorType.End)
                            {
                                continue;
                            }
                            if (!connector.IsConnected)
                            {
                                continue;
                            }
                            // The joint position comes from this element's connector only, so the
                            // two visits of one joint give the same pair key only when both
                            // origins round to the same position key.
                            Autodesk.Revit.DB.XYZ position = effective.OfPoint(connector.Origin);
                            PlacementSpec spec = ReadConnectorSpec(connector, effective);
                            if (!spec.IsValid)
                            {
                                continue;
                            }
                            // AllRefs yields the connectors joined to this one, which can include
                            // connectors owned by an MEP system as well as those of other
                            // elements.
                            foreach (Autodesk.Revit.DB.Connector other in connector.AllRefs)
                            {
                                Autodesk.Revit.DB.Element owner;
                                try
                                {
                                    owner = other.Owner;
                                }
                                catch
                                {
                                    continue;
                                }
                                // Self references are dropped, so a link always joins two distinct
                                // elements.
                                if (owner == null || owner.Id == element.Id)
                                {
                                    continue;
                                }
                                // Connectors owned by an MEPSystem are skipped.
                                if (owner is Autodesk.Revit.DB.MEPSystem)
                                {
                                    continue;
                                }
                                // Owners outside the input set are skipped, so both ends of a link
                                // are in scope.
                                if (!scope.Contains(owner.Id))
                                {
                                    continue;
                                }
                                PlacementSpec otherSpec = ReadConnectorSpec(other, effective);
                                if (!otherSpec.IsValid)
                                {
                                    continue;
                                }
                                string otherKey = GetGeometryKey(document, owner.Id, effective, keyCache);
                                if (otherKey == null || duplicateKeys.Contains(otherKey))
                                {
                                    continue;
                                }
                                // Ordinal ordering makes the link independent of which side was
                                // scanned. For keys "b" (this element) and "a" (the owner),
                                // ordered is false, so Code is "a", FirstId is the owner and Start
                                // is the owner's spec.
                                bool ordered = string.CompareOrdinal(key, otherKey) <= 0;
                                string pairKey = (ordered ? key : otherKey) + StringTable.GetCachedString2402()
                                                 + (ordered ? otherKey : key) + StringTable.GetCachedString2402()
                                                 + BuildPositionKey(position);
                                // Add returns false for a joint already recorded from the other
                                // element, so each joint yields one link.
                                if (seenPairs.Add(pairKey))
                                {
                                    links.Add(new PlacementLink
                                    {
                                        Code = ordered ? key : otherKey,
                                        Note = ordered ? otherKey : key,
                                        FirstId = ordered ? elementId : owner.Id,
                                        SecondId = ordered ? owner.Id : elementId,
                                        Start = ordered ? spec : otherSpec,
                                        End = ordered ? otherSpec : spec,
                                        Position = position
                                    });
                                }
                            }
                        }
                        catch
                        {
                            // connector sin geometria comparable.
                        }
                    }
                }
                catch
                {
                    // elemento sin connectors legibles.
                }
            }
            return links;
        }

        /// <summary>
        /// Keys every element through the shared cache and returns the keys that occur on two or
        /// more elements; null keys are not collected. For three elements keyed "k", "k" and "m"
        /// the result is {"k"}.
        /// </summary>
        private static HashSet<string> FindDuplicateKeys(Autodesk.Revit.DB.Document document, ICollection<Autodesk.Revit.DB.ElementId> elementIds, Autodesk.Revit.DB.Transform transform, Dictionary<Autodesk.Revit.DB.ElementId, string> keyCache)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var duplicates = new HashSet<string>(StringComparer.Ordinal);
            foreach (Autodesk.Revit.DB.ElementId elementId in elementIds)
            {
                string key = GetGeometryKey(document, elementId, transform, keyCache);
                if (key != null && !seen.Add(key))
                {
                    duplicates.Add(key);
                }
            }
            return duplicates;
        }

        /// <summary>
        /// Returns the cached key when the id was seen before. Otherwise it asks
        /// GeometryKeys.BuildGeometryKey for the element placed through the transform; a missing
        /// element or a throwing builder yields null.
        /// </summary>
        private static string GetGeometryKey(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.ElementId elementId, Autodesk.Revit.DB.Transform transform, Dictionary<Autodesk.Revit.DB.ElementId, string> keyCache)
        {
            if (keyCache.TryGetValue(elementId, out string cached))
            {
                return cached;
            }
            string key = null;
            try
            {
                Autodesk.Revit.DB.Element element = document.GetElement(elementId);
                if (element != null)
                {
                    key = global::CadWallImport.GeometryKeys.BuildGeometryKey(element, transform);
                }
            }
            catch
            {
                // elemento sin geometria comparable.
            }
            // Null results are cached too, so a failing element is not retried later in the same
            // call.
            keyCache[elementId] = key;
            return key;
        }

        /// <summary>
        /// Rounds each coordinate to a whole number of 0.0001 steps and joins the three integers,
        /// so points that round alike share a key: X 1.23456 becomes 12346.
        /// </summary>
        private static string BuildPositionKey(Autodesk.Revit.DB.XYZ point)
        {
            return ((long)Math.Round(point.X / 0.0001)).ToString() + StringTable.CachedString990()
                   + ((long)Math.Round(point.Y / 0.0001)).ToString() + StringTable.CachedString990()
                   + ((long)Math.Round(point.Z / 0.0001)).ToString();
        }

        /// <summary>
        /// Builds the profile of one connector: domain, connector type and direction, the domain's
        /// system type, then shape, radius, width, height and the transformed BasisZ direction,
        /// each in the PlacementSpec field assigned below. If the first group throws, the spec is
        /// returned before IsValid is set. A failure in any later field only leaves that field
        /// unset.
        /// </summary>
        private static PlacementSpec ReadConnectorSpec(Autodesk.Revit.DB.Connector connector, Autodesk.Revit.DB.Transform transform)
        {
            var spec = new PlacementSpec();
            try
            {
                spec.Category = connector.Domain.ToString();
                spec.WorksetName = connector.ConnectorType.ToString();
                spec.LevelName = connector.Direction.ToString();
                // Each supported domain reads its own system-type property; any other domain gets
                // a fixed table string instead.
                switch (connector.Domain)
                {
                    case Autodesk.Revit.DB.Domain.DomainPiping:
                        spec.Family = connector.PipeSystemType.ToString();
                        break;
                    case Autodesk.Revit.DB.Domain.DomainHvac:
                        spec.Family = connector.DuctSystemType.ToString();
                        break;
                    case Autodesk.Revit.DB.Domain.DomainElectrical:
                        spec.Family = connector.ElectricalSystemType.ToString();
                        break;
                    default:
                        spec.Family = StringTable.StringAt544();
                        break;
                }
            }
            catch
            {
                // Returns the spec without marking it valid, so callers skip this connector.
                return spec;
            }
            // Shape, radius, width and height are each guarded on their own, because a connector
            // exposes only the dimensions of its shape and reading another can throw.
            try
            {
                spec.TypeName = connector.Shape.ToString();
            }
            catch
            {
            }
            try
            {
                spec.Offset = connector.Radius;
            }
            catch
            {
            }
            try
            {
                spec.Elevation = connector.Width;
            }
            catch
            {
            }
            try
            {
                spec.Thickness = connector.Height;
            }
            catch
            {
            }
            try
            {
                Autodesk.Revit.DB.XYZ direction = connector.CoordinateSystem?.BasisZ;
                if (direction != null)
                {
                    // OfVector applies only the rotation part of the transform, so the stored
                    // direction turns with the elements but is not shifted.
                    spec.Origin = (transform ?? Autodesk.Revit.DB.Transform.Identity).OfVector(direction);
                }
            }
            catch
            {
            }
            // Reached once domain, type and direction were read, even when shape or sizes were
            // not.
            spec.IsValid = true;
            return spec;
        }

        /// <summary>
        /// Matches each link to connectors in the current document, connects what it can and
        /// reports counts. It returns with only InputCount set when any input is missing or empty,
        /// and counts every link as unresolved when the index maps no element. The first pass
        /// accepts links whose pairs resolve as linkable and claims their connector keys. Bridged
        /// links are appended, ConnectPairs works on the accepted list, and TallyResults then
        /// classifies every original link.
        /// </summary>
        public PairingStatistics RunPairing(Autodesk.Revit.DB.Document document, ICollection<Autodesk.Revit.DB.ElementId> elementIds, List<PlacementLink> links, IEnumerable<KeyValuePair<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.ElementId>> replacements = null)
        {
            var stats = new PairingStatistics();
            stats.InputCount = links?.Count ?? 0;
            if (document == null || elementIds == null || elementIds.Count == 0 || links == null || links.Count == 0)
            {
                return stats;
            }
            // SearchRadius becomes both the index's search tolerance and, in ConnectPairs, the
            // largest gap TryCloseGap may close.
            var index = new ConnectorIndex(document, elementIds, replacements, SearchRadius);
            if (index.IsEmpty)
            {
                stats.UnresolvedCount = links.Count;
                return stats;
            }
            var accepted = new List<PlacementLink>();
            var usedKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (PlacementLink link in links)
            {
                // Claims in usedKeys stop two links that resolve to the same connector from both
                // being accepted; the link earlier in the list wins.
                ConnectorPair pair = ResolvePair(index, link, usedKeys);
                if (pair != null && pair.IsLinkable)
                {
                    accepted.Add(link);
                    usedKeys.Add(pair.FirstKey);
                    usedKeys.Add(pair.SecondKey);
                }
            }
            // Bridged links are counted in OutOfRangeCount and AcceptedCount but are not in links,
            // so TallyResults never classifies them one by one.
            List<PlacementLink> bridged = FindBridgedPairs(index, links);
            if (bridged.Count > 0)
            {
                stats.OutOfRangeCount = bridged.Count;
                accepted.AddRange(bridged);
            }
            if (accepted.Count > 0)
            {
                stats.AcceptedCount = accepted.Count;
                ConnectPairs(document, index, accepted, elementIds, stats);
            }
            // Runs even when nothing was accepted, so every link still lands in a counter.
            TallyResults(document, elementIds, links, accepted, stats, replacements);
            return stats;
        }

        /// <summary>
        /// Opens one transaction for the batch and one sub-transaction per link. A link that cannot
        /// be closed and connected is rolled back alone, while earlier successes stay. Failures
        /// raised at the outer commit go through a FailureCollector scoped to elementIds. Its
        /// records are copied into stats whether the commit succeeds, fails or throws.
        /// </summary>
        private void ConnectPairs(Autodesk.Revit.DB.Document document, ConnectorIndex index, List<PlacementLink> links, ICollection<Autodesk.Revit.DB.ElementId> elementIds, PairingStatistics stats)
        {
            using (var transaction = new Autodesk.Revit.DB.Transaction(document, StringTable.GetString2403()))
            {
                transaction.Start();
                // The collector's scope is the whole input set, so a failure that names any
                // element outside it forces a rollback.
                var collector = new FailureCollector(elementIds);
                Autodesk.Revit.DB.FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(collector);
                // Clears the transaction's failure messages after a rollback.
                options.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(options);
                try
                {
                    // A fresh claim set for this pass. Earlier iterations may have moved or
                    // stretched elements, so every pair is resolved again against current geometry
                    // instead of reusing the first pass.
                    var usedKeys = new HashSet<string>(StringComparer.Ordinal);
                    foreach (PlacementLink link in links)
                    {
                        var subTransaction = new Autodesk.Revit.DB.SubTransaction(document);
                        try
                        {
                            try
                            {
                                subTransaction.Start();
                                ConnectorPair pair = ResolvePair(index, link, usedKeys);
                                bool closed = false;
                                Autodesk.Revit.DB.ElementId movedId = null;
                                // The checks short-circuit: the gap is handled only for a linkable
                                // pair, and ConnectTo runs only once TryCloseGap reports the
                                // origins within tolerance. Any false result rolls back the
                                // sub-transaction, which also undoes a move or stretch that did
                                // not lead to a connection.
                                if (pair != null && pair.IsLinkable
                                    && TryCloseGap(document, pair, link.Position, SearchRadius, out closed, out movedId)
                                    && TryConnect(pair))
                                {
                                    subTransaction.Commit();
                                    // closed is true only when an element was actually moved or
                                    // stretched; a pair already within tolerance commits without
                                    // counting as extended.
                                    if (closed)
                                    {
                                        stats.ExtendedCount++;
                                        if (movedId != null)
                                        {
                                            stats.ModifiedElementIds.Add(movedId);
                                        }
                                    }
                                    // Keys are claimed only after a committed connection, so a
                                    // rolled-back link leaves its connectors free for later links.
                                    usedKeys.Add(pair.FirstKey);
                                    usedKeys.Add(pair.SecondKey);
                                }
                                else
                                {
                                    subTransaction.RollBack();
                                }
                            }
                            catch
                            {
                                try
                                {
                                    if (subTransaction.HasStarted() && !subTransaction.HasEnded())
                                    {
                                        subTransaction.RollBack();
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                        finally
                        {
                            try
                            {
                                subTransaction.Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }
                    // The collector runs during this commit. If it asks for rollback, the status
                    // is not Committed and every connection of the batch is undone, while the
                    // counts gathered in the loop are kept.
                    if (transaction.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed)
                    {
                        stats.ErrorMessage = StringTable.GetString2404();
                    }
                }
                catch (Exception ex)
                {
                    // An exception anywhere in the batch ends it: the transaction is rolled back
                    // if still open, and the exception message replaces any earlier error text.
                    try
                    {
                        if (transaction.HasStarted() && !transaction.HasEnded())
                        {
                            transaction.RollBack();
                        }
                    }
                    catch
                    {
                    }
                    stats.ErrorMessage = ex.Message;
                }
                // Copied after the using block's work in every path, so failures behind a rollback
                // are reported too.
                stats.FailureRecords.AddRange(collector.Records);
            }
        }

        /// <summary>
        /// Classifies every original link after the connection pass. Each link is resolved again
        /// with no claimed keys, through a new index built from the document as it now stands.
        /// Links without a pair, links accepted but still unconnected and links never accepted also
        /// add their current elements to TouchedElementIds.
        /// </summary>
        private void TallyResults(Autodesk.Revit.DB.Document document, ICollection<Autodesk.Revit.DB.ElementId> elementIds, List<PlacementLink> links, List<PlacementLink> accepted, PairingStatistics stats, IEnumerable<KeyValuePair<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.ElementId>> replacements = null)
        {
            // Links accepted by RunPairing, bridged ones included; only members of links are
            // looked up here.
            var acceptedLinks = new HashSet<PlacementLink>(accepted);
            var index = new ConnectorIndex(document, elementIds, replacements, SearchRadius);

            // Maps each side to its current element, preferring a replacement for the stored id
            // and falling back to the key; sides that map to nothing add no id.
            void RecordTouched(PlacementLink link)
            {
                Autodesk.Revit.DB.ElementId firstId = index.FindCounterpart(link.FirstId, link.Code);
                Autodesk.Revit.DB.ElementId secondId = index.FindCounterpart(link.SecondId, link.Note);
                if (firstId != null)
                {
                    stats.TouchedElementIds.Add(firstId);
                }
                if (secondId != null)
                {
                    stats.TouchedElementIds.Add(secondId);
                }
            }

            foreach (PlacementLink link in links)
            {
                // Passing null for usedKeys means no claim check happens here, so ConflictingKey
                // cannot come back from this call.
                ConnectorPair pair = ResolvePair(index, link, null, out PairDecision decision, out string reason);
                if (pair == null)
                {
                    // A null pair counts as both unresolved and failed, then the decision adds one
                    // more specific counter.
                    stats.UnresolvedCount++;
                    stats.FailedCount++;
                    RecordTouched(link);
                    // FirstMissing (no element for id or key) feeds NotFoundCount, OutOfRange
                    // feeds AmbiguousCount, and SecondMissing (two candidates too close to choose)
                    // feeds BlockedCount. Unresolved from missing input, and Built left by a
                    // throwing connection check, both land in ExcludedCount.
                    switch (decision)
                    {
                        case PairDecision.FirstMissing:
                            stats.NotFoundCount++;
                            continue;
                        case PairDecision.OutOfRange:
                            stats.AmbiguousCount++;
                            if (string.IsNullOrEmpty(reason))
                            {
                                continue;
                            }
                            int separator = reason.IndexOf('\u001F');
                            string prefix = separator < 0 ? reason : reason.Substring(0, separator);
                            string detail = separator < 0 ? StringTable.FallbackText() : reason.Substring(separator + 1);
                            // FailureCounts grows for every out-of-range link with a reason, even
                            // when its text is not kept below.
                            stats.FailureCounts[prefix] = stats.FailureCounts.TryGetValue(prefix, out int count) ? count + 1 : 1;
                            // ReasonList keeps at most 40 entries overall and at most 4 per
                            // prefix, counted by entries starting with it; a fifth link with the
                            // same prefix only raises FailureCounts.
                            if (stats.ReasonList.Count >= 40
                                || stats.ReasonList.Count(entry => entry.StartsWith(prefix, StringComparison.Ordinal)) >= 4)
                            {
                                continue;
                            }
                            stats.ReasonList.Add(prefix + StringTable.GetStringAt1420() + detail + StringTable.GetString2405()
                                                 + ElementSelection.ToIdText(link.FirstId) + StringTable.GetString2406()
                                                 + ElementSelection.ToIdText(link.SecondId) + StringTable.StringAt697());
                            continue;
                        // Ambiguous status arrives here as SecondMissing.
                        case PairDecision.SecondMissing:
                            stats.BlockedCount++;
                            continue;
                        default:
                            stats.ExcludedCount++;
                            continue;
                    }
                }
                // The pair resolved and its connectors are now joined: accepted links count as
                // AlreadyConnectedCount, links never accepted as ConnectedCount.
                if (pair.IsConnected)
                {
                    if (acceptedLinks.Contains(link))
                    {
                        stats.AlreadyConnectedCount++;
                    }
                    else
                    {
                        stats.ConnectedCount++;
                    }
                }
                else if (acceptedLinks.Contains(link))
                {
                    // Accepted but not joined afterwards, such as when its sub-transaction rolled
                    // back or the batch commit did not go through.
                    stats.NoPeerCount++;
                    RecordTouched(link);
                }
                else
                {
                    // Never accepted and not connected; the decision from this second resolution
                    // tells which counter applies.
                    stats.UnresolvedCount++;
                    RecordTouched(link);
                    // Linkable here means the pair could be connected now yet was not accepted in
                    // the first pass, for instance because another link claimed one of its
                    // connectors. It shares ErrorCount with ConflictingKey, and NotLinkable marks
                    // connectors that do not face each other.
                    switch (decision)
                    {
                        case PairDecision.ConnectedElsewhere:
                            stats.UnsupportedCount++;
                            break;
                        case PairDecision.NotLinkable:
                            stats.OutOfScopeCount++;
                            break;
                        case PairDecision.Linkable:
                        case PairDecision.ConflictingKey:
                            stats.ErrorCount++;
                            break;
                        default:
                            stats.FailedCount++;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds replacement links across an element that no longer resolves. Each link with
        /// exactly one missing key is grouped by that key, and a key found in exactly two such
        /// links joins their surviving ends into a new link. For links A–B and B–C with B missing,
        /// the result is A–C, made only when the two recorded joints lie within
        /// TightConnectTolerancePp of each other. New links carry keys, specs and a position but no
        /// element ids, so later lookups use the keys alone.
        /// </summary>
        private static List<PlacementLink> FindBridgedPairs(ConnectorIndex index, List<PlacementLink> links)
        {
            var bridged = new List<PlacementLink>();
            var byMissingKey = new Dictionary<string, List<PlacementLink>>(StringComparer.Ordinal);
            foreach (PlacementLink link in links)
            {
                bool firstMissing = !index.ContainsKey(link.Code);
                bool secondMissing = !index.ContainsKey(link.Note);
                // Links with both keys present or both missing are not candidates.
                if (firstMissing != secondMissing)
                {
                    string missingKey = firstMissing ? link.Code : link.Note;
                    if (!byMissingKey.TryGetValue(missingKey, out List<PlacementLink> group))
                    {
                        group = new List<PlacementLink>();
                        byMissingKey[missingKey] = group;
                    }
                    group.Add(link);
                }
            }
            foreach (KeyValuePair<string, List<PlacementLink>> entry in byMissingKey)
            {
                // A missing key met in only one link, or in three or more, does not define a
                // single pair of surviving ends and is left alone.
                if (entry.Value.Count != 2)
                {
                    continue;
                }
                PlacementLink firstLink = entry.Value[0];
                PlacementLink secondLink = entry.Value[1];
                string firstKey = firstLink.Code == entry.Key ? firstLink.Note : firstLink.Code;
                string secondKey = secondLink.Code == entry.Key ? secondLink.Note : secondLink.Code;
                // Both links lead back to the same surviving element, so there is nothing to
                // bridge.
                if (firstKey == secondKey)
                {
                    continue;
                }
                // The surviving side's spec is End when the missing key is the link's Code, and
                // Start otherwise.
                PlacementSpec firstSpec = firstLink.Code == entry.Key ? firstLink.End : firstLink.Start;
                PlacementSpec secondSpec = secondLink.Code == entry.Key ? secondLink.End : secondLink.Start;
                // Written as not greater than, so a distance exactly at the tolerance is accepted.
                if (firstLink.Position != null && secondLink.Position != null
                    && !(firstLink.Position.DistanceTo(secondLink.Position) > TightConnectTolerancePp))
                {
                    bridged.Add(new PlacementLink
                    {
                        Code = firstKey,
                        Note = secondKey,
                        Start = firstSpec,
                        End = secondSpec,
                        Position = firstLink.Position
                    });
                }
            }
            return bridged;
        }

        /// <summary>
        /// Brings the two connectors of a pair together when their gap is at most maxGap. It
        /// returns true at once for a gap within the tight tolerance, moving nothing. It returns
        /// false for a gap above maxGap or when no element can be adjusted. Otherwise it returns
        /// true only if the adjustment left the origins within the tight tolerance, with closed set
        /// and movedId naming the changed element. Each adjustment calls Regenerate, so the final
        /// distance uses updated origins.
        /// </summary>
        private static bool TryCloseGap(Autodesk.Revit.DB.Document document, ConnectorPair pair, Autodesk.Revit.DB.XYZ position, double maxGap, out bool closed, out Autodesk.Revit.DB.ElementId movedId)
        {
            closed = false;
            movedId = null;
            double gap;
            try
            {
                gap = pair.First.Origin.DistanceTo(pair.Second.Origin);
            }
            catch
            {
                return false;
            }
            if (gap <= TightConnectTolerancePp)
            {
                return true;
            }
            if (gap > maxGap)
            {
                return false;
            }
            Autodesk.Revit.DB.Connector moving;
            Autodesk.Revit.DB.Connector anchor;
            try
            {
                double firstDistance = position == null ? 0d : pair.First.Origin.DistanceTo(position);
                double secondDistance = position == null ? 0d : pair.Second.Origin.DistanceTo(position);
                // The connector farther from the recorded joint moves, so the element still at the
                // joint stays put: with distances 0.004 and 0.001, First moves. Without a position
                // both distances are 0 and First moves.
                if (firstDistance >= secondDistance)
                {
                    moving = pair.First;
                    anchor = pair.Second;
                }
                else
                {
                    moving = pair.Second;
                    anchor = pair.First;
                }
            }
            catch
            {
                return false;
            }
            Autodesk.Revit.DB.Connector adjusted;
            bool moved;
            // Tried in order. The moving element shifts whole when its connector is not a curve
            // end and it has no other connection, and a curve end is stretched. Failing both, the
            // anchor is stretched if it is a curve end, or its element is moved if it has no other
            // connection. Two fittings each connected elsewhere cannot be adjusted.
            if (!IsCurveEnd(moving) && !HasOtherConnection(moving))
            {
                adjusted = moving;
                moved = TryMoveOwner(document, moving, anchor.Origin);
            }
            else if (IsCurveEnd(moving))
            {
                adjusted = moving;
                moved = TryStretchCurve(document, moving, anchor.Origin);
            }
            else if (IsCurveEnd(anchor))
            {
                adjusted = anchor;
                moved = TryStretchCurve(document, anchor, moving.Origin);
            }
            else if (!HasOtherConnection(anchor))
            {
                adjusted = anchor;
                moved = TryMoveOwner(document, anchor, moving.Origin);
            }
            else
            {
                return false;
            }
            // A failed move or stretch leaves closed false and movedId null.
            if (!moved)
            {
                return false;
            }
            try
            {
                movedId = adjusted.Owner?.Id;
            }
            catch
            {
                movedId = null;
            }
            try
            {
                // Measured again after regeneration; an adjustment that leaves the origins farther
                // apart than the tight tolerance reports false, and ConnectPairs rolls the
                // sub-transaction back.
                closed = pair.First.Origin.DistanceTo(pair.Second.Origin) <= TightConnectTolerancePp;
            }
            catch
            {
                closed = false;
            }
            return closed;
        }

        /// <summary>
        /// True for an end connector on an MEPCurve, whose location line can be stretched; any
        /// exception counts as false.
        /// </summary>
        private static bool IsCurveEnd(Autodesk.Revit.DB.Connector connector)
        {
            try
            {
                return connector.Owner is Autodesk.Revit.DB.MEPCurve
                       && connector.ConnectorType == Autodesk.Revit.DB.ConnectorType.End;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when any other connector of the same owner is connected, so moving the owner whole
        /// would pull that connection apart. A missing manager or an exception reports false.
        /// </summary>
        private static bool HasOtherConnection(Autodesk.Revit.DB.Connector connector)
        {
            try
            {
                Autodesk.Revit.DB.ConnectorManager manager = ConnectorHelpers.GetConnectorManager(connector.Owner);
                if (manager == null)
                {
                    return false;
                }
                foreach (Autodesk.Revit.DB.Connector other in manager.Connectors)
                {
                    if (other.Id != connector.Id && other.IsConnected)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Moves the location-line endpoint nearest the connector to target and regenerates. Only
        /// straight Line locations are handled, so other curves and elements without a
        /// LocationCurve return false. The change is refused when the new line would be no longer
        /// than the short-curve tolerance. It is also refused when a line rising more than the
        /// tight tolerance would end up level or sloping the other way.
        /// </summary>
        private static bool TryStretchCurve(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.Connector connector, Autodesk.Revit.DB.XYZ target)
        {
            try
            {
                var location = connector.Owner.Location as Autodesk.Revit.DB.LocationCurve;
                var line = location?.Curve as Autodesk.Revit.DB.Line;
                if (line == null)
                {
                    return false;
                }
                Autodesk.Revit.DB.XYZ start = line.GetEndPoint(0);
                Autodesk.Revit.DB.XYZ end = line.GetEndPoint(1);
                // A tie between the two endpoints goes to the start point.
                bool movesStart = start.DistanceTo(connector.Origin) <= end.DistanceTo(connector.Origin);
                Autodesk.Revit.DB.XYZ newStart = movesStart ? target : start;
                Autodesk.Revit.DB.XYZ newEnd = movesStart ? end : target;
                // Falls back to TightConnectTolerancePp when the application value cannot be read.
                double shortCurveTolerance;
                try
                {
                    shortCurveTolerance = document.Application.ShortCurveTolerance;
                }
                catch
                {
                    shortCurveTolerance = TightConnectTolerancePp;
                }
                if (newStart.DistanceTo(newEnd) <= shortCurveTolerance)
                {
                    return false;
                }
                // A line from Z 10 to Z 9 has a rise of 1; stretching its start to Z 8.5 gives
                // -0.5, the signs differ and the stretch is refused. A line whose rise is within
                // the tolerance may be stretched either way.
                double oldRise = start.Z - end.Z;
                double newRise = newStart.Z - newEnd.Z;
                if (Math.Abs(oldRise) > TightConnectTolerancePp && Math.Sign(oldRise) != Math.Sign(newRise))
                {
                    return false;
                }
                // Replaces the location curve; the following Regenerate updates connector origins
                // so TryCloseGap can measure the new gap.
                location.Curve = Autodesk.Revit.DB.Line.CreateBound(newStart, newEnd);
                document.Regenerate();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Translates the owner by the vector from the connector to target, which puts that
        /// connector on target and carries all the element's other connectors along.
        /// </summary>
        private static bool TryMoveOwner(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.Connector connector, Autodesk.Revit.DB.XYZ target)
        {
            try
            {
                // Regenerate follows so the moved connector origin is current when the gap is
                // measured again.
                Autodesk.Revit.DB.ElementTransformUtils.MoveElement(document, connector.Owner.Id, target - connector.Origin);
                document.Regenerate();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// These overloads discard the outputs their callers do not need and forward to the full
        /// resolver.
        /// </summary>
        private ConnectorPair ResolvePair(ConnectorIndex index, PlacementLink link, HashSet<string> usedKeys)
        {
            return ResolvePair(index, link, usedKeys, out PairDecision _);
        }

        private ConnectorPair ResolvePair(ConnectorIndex index, PlacementLink link, HashSet<string> usedKeys, out PairDecision decision)
        {
            return ResolvePair(index, link, usedKeys, out decision, out string _);
        }

        /// <summary>
        /// Resolves both ends of a link and grades the pair. It returns null with a failure
        /// decision when either side cannot be resolved, and the first side's status and reason
        /// take precedence. It returns null with decision Built if reading connection state throws.
        /// Otherwise the pair comes back with the first decision that applies: AlreadyConnected,
        /// ConnectedElsewhere, ConflictingKey, NotLinkable or Linkable. IsLinkable is set only for
        /// Linkable.
        /// </summary>
        private ConnectorPair ResolvePair(ConnectorIndex index, PlacementLink link, HashSet<string> usedKeys, out PairDecision decision, out string reason)
        {
            reason = null;
            Autodesk.Revit.DB.Connector first = index.FindNearestConnector(link.FirstId, link.Code, link.Position, link.Start, out ResolveStatus firstStatus, out string firstReason);
            Autodesk.Revit.DB.Connector second = index.FindNearestConnector(link.SecondId, link.Note, link.Position, link.End, out ResolveStatus secondStatus, out string secondReason);
            if (first == null || second == null)
            {
                ResolveStatus status = first == null ? firstStatus : secondStatus;
                reason = first == null ? firstReason : secondReason;
                // NotFound becomes FirstMissing, OutOfRange stays OutOfRange, Ambiguous becomes
                // SecondMissing, and MissingInput or any other status becomes Unresolved.
                switch (status)
                {
                    case ResolveStatus.NotFound:
                        decision = PairDecision.FirstMissing;
                        break;
                    case ResolveStatus.OutOfRange:
                        decision = PairDecision.OutOfRange;
                        break;
                    case ResolveStatus.Ambiguous:
                        decision = PairDecision.SecondMissing;
                        break;
                    default:
                        decision = PairDecision.Unresolved;
                        break;
                }
                return null;
            }
            // Connector keys join the element key and the connector id, so claims in usedKeys are
            // per connector rather than per element.
            decision = PairDecision.Built;
            var pair = new ConnectorPair
            {
                First = first,
                Second = second,
                FirstKey = index.BuildConnectorKey(link.Code, first),
                SecondKey = index.BuildConnectorKey(link.Note, second)
            };
            try
            {
                pair.IsConnected = first.IsConnectedTo(second);
            }
            catch
            {
                return null;
            }
            if (pair.IsConnected)
            {
                decision = PairDecision.AlreadyConnected;
                return pair;
            }
            // A connector already joined to something else is not reconnected, even when the pair
            // otherwise qualifies.
            try
            {
                if (first.IsConnected || second.IsConnected)
                {
                    decision = PairDecision.ConnectedElsewhere;
                    return pair;
                }
            }
            catch
            {
                return null;
            }
            // A null usedKeys, as passed by TallyResults, skips this check.
            if (usedKeys != null && (usedKeys.Contains(pair.FirstKey) || usedKeys.Contains(pair.SecondKey)))
            {
                decision = PairDecision.ConflictingKey;
                return pair;
            }
            // Orientation is checked after the claim test, so a claimed pair reports
            // ConflictingKey even if it does not face.
            if (!AreFacing(first, second))
            {
                decision = PairDecision.NotLinkable;
                return pair;
            }
            decision = PairDecision.Linkable;
            pair.IsLinkable = true;
            return pair;
        }

        /// <summary>
        /// Accepts a pair whose BasisZ directions point roughly against each other: the dot product
        /// must be at most -0.7, about 134 degrees or more apart for unit vectors. Opposite
        /// directions give -1 and pass; perpendicular ones give 0 and fail. Curve-type connectors,
        /// missing directions and exceptions are all accepted without the test.
        /// </summary>
        private static bool AreFacing(Autodesk.Revit.DB.Connector first, Autodesk.Revit.DB.Connector second)
        {
            try
            {
                Autodesk.Revit.DB.XYZ firstDirection = first.CoordinateSystem?.BasisZ;
                Autodesk.Revit.DB.XYZ secondDirection = second.CoordinateSystem?.BasisZ;
                if (first.ConnectorType == Autodesk.Revit.DB.ConnectorType.Curve
                    || second.ConnectorType == Autodesk.Revit.DB.ConnectorType.Curve)
                {
                    return true;
                }
                if (firstDirection == null || secondDirection == null)
                {
                    return true;
                }
                return firstDirection.DotProduct(secondDirection) <= UpwardBlockDotMax;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// ConnectTo either completes or throws; an exception is reported as false so the caller
        /// rolls back the sub-transaction.
        /// </summary>
        private static bool TryConnect(ConnectorPair pair)
        {
            try
            {
                pair.First.ConnectTo(pair.Second);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counters filled by RunPairing, ConnectPairs and TallyResults; several can move for one
        /// link, so they need not add up to InputCount.
        /// </summary>
        public class PairingStatistics
        {
            /// <summary>
            /// Number of links passed in, set even when the run stops early.
            /// </summary>
            public int InputCount { get; set; }

            /// <summary>
            /// Accepted links including bridged ones; set only when at least one was accepted.
            /// </summary>
            public int AcceptedCount { get; set; }

            /// <summary>
            /// Links whose pair is joined after the run but that were not accepted.
            /// </summary>
            public int ConnectedCount { get; set; }

            /// <summary>
            /// Accepted links whose pair is joined after the run.
            /// </summary>
            public int AlreadyConnectedCount { get; set; }

            /// <summary>
            /// Accepted links whose pair is still not joined after the run.
            /// </summary>
            public int NoPeerCount { get; set; }

            /// <summary>
            /// Number of bridged links added by FindBridgedPairs.
            /// </summary>
            public int OutOfRangeCount { get; set; }

            /// <summary>
            /// Committed connections for which an element was moved or stretched to close the gap.
            /// </summary>
            public int ExtendedCount { get; set; }

            /// <summary>
            /// One entry per extended connection, so an element adjusted twice appears twice.
            /// </summary>
            public List<Autodesk.Revit.DB.ElementId> ModifiedElementIds { get; } = new List<Autodesk.Revit.DB.ElementId>();

            /// <summary>
            /// Current elements of links that ended unresolved or unconnected, as mapped by the
            /// post-run index.
            /// </summary>
            public HashSet<Autodesk.Revit.DB.ElementId> TouchedElementIds { get; } = new HashSet<Autodesk.Revit.DB.ElementId>();

            /// <summary>
            /// Links with no pair or with a pair neither joined nor accepted; every link when the
            /// index is empty.
            /// </summary>
            public int UnresolvedCount { get; set; }

            /// <summary>
            /// Every null pair, plus non-null unaccepted pairs whose decision no other counter
            /// handles.
            /// </summary>
            public int FailedCount { get; set; }

            /// <summary>
            /// Null pairs whose element could not be found.
            /// </summary>
            public int NotFoundCount { get; set; }

            /// <summary>
            /// Null pairs with no matching connector within tolerance.
            /// </summary>
            public int AmbiguousCount { get; set; }

            /// <summary>
            /// Null pairs whose two nearest candidates were too close to choose between.
            /// </summary>
            public int BlockedCount { get; set; }

            /// <summary>
            /// Null pairs from missing input or an unreadable connection state.
            /// </summary>
            public int ExcludedCount { get; set; }

            /// <summary>
            /// Out-of-range counts per reason prefix.
            /// </summary>
            public Dictionary<string, int> FailureCounts { get; } =
                new Dictionary<string, int>(StringComparer.Ordinal);

            /// <summary>
            /// Sample reason lines, at most 40 in all and 4 per prefix.
            /// </summary>
            public List<string> ReasonList { get; } = new List<string>();

            /// <summary>
            /// Unaccepted, unconnected pairs whose connectors are joined elsewhere.
            /// </summary>
            public int UnsupportedCount { get; set; }

            /// <summary>
            /// Unaccepted, unconnected pairs whose connectors do not face each other.
            /// </summary>
            public int OutOfScopeCount { get; set; }

            /// <summary>
            /// Unaccepted, unconnected pairs that resolved as linkable or conflicting during the
            /// tally.
            /// </summary>
            public int ErrorCount { get; set; }

            /// <summary>
            /// Set when the batch commit does not end as Committed or the batch throws.
            /// </summary>
            public string ErrorMessage { get; set; }

            /// <summary>
            /// Failures recorded by the collector during the batch commit.
            /// </summary>
            public List<FailureRecord> FailureRecords { get; } = new List<FailureRecord>();
        }

        /// <summary>
        /// Two resolved connectors with their per-connector keys and the state ResolvePair found;
        /// IsLinkable gates connection attempts.
        /// </summary>
        private class ConnectorPair
        {
            public Autodesk.Revit.DB.Connector First;
            public Autodesk.Revit.DB.Connector Second;
            public string FirstKey;
            public string SecondKey;
            public bool IsConnected;
            public bool IsLinkable;
        }

        /// <summary>
        /// Maps geometry keys and replacement ids to elements of a document and finds, for one link
        /// end, the matching connector nearest the recorded joint. Connector lists are cached per
        /// element, so they reflect the document when each element was first queried by this index.
        /// </summary>
        private class ConnectorIndex
        {
            private readonly Autodesk.Revit.DB.Document document;

            /// <summary>
            /// Greatest distance from the recorded joint at which a matching connector is accepted.
            /// </summary>
            private readonly double tolerance;

            /// <summary>
            /// Unique keys only; a key found on two elements is removed and blocked.
            /// </summary>
            private readonly Dictionary<string, Autodesk.Revit.DB.ElementId> idsByKey =
                new Dictionary<string, Autodesk.Revit.DB.ElementId>(StringComparer.Ordinal);

            /// <summary>
            /// Connector lists per element, filled lazily by GetConnectors.
            /// </summary>
            private readonly Dictionary<Autodesk.Revit.DB.ElementId, List<Autodesk.Revit.DB.Connector>> connectorCache =
                new Dictionary<Autodesk.Revit.DB.ElementId, List<Autodesk.Revit.DB.Connector>>();

            /// <summary>
            /// Keyed by the numeric value of an old id; values are in-scope elements that existed
            /// when the index was built.
            /// </summary>
            private readonly Dictionary<long, Autodesk.Revit.DB.ElementId> replacementIds =
                new Dictionary<long, Autodesk.Revit.DB.ElementId>();

            public ConnectorIndex(Autodesk.Revit.DB.Document doc, ICollection<Autodesk.Revit.DB.ElementId> elementIds,
                     IEnumerable<KeyValuePair<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.ElementId>> replacements = null,
                     double searchRadius = RouteElbowTouchToleranceFeet)
            {
                document = doc;
                // A zero or negative radius falls back to RouteElbowTouchToleranceFeet.
                tolerance = searchRadius <= 0 ? RouteElbowTouchToleranceFeet : searchRadius;
                var duplicateKeys = new HashSet<string>(StringComparer.Ordinal);
                foreach (Autodesk.Revit.DB.ElementId elementId in elementIds)
                {
                    try
                    {
                        Autodesk.Revit.DB.Element element = doc.GetElement(elementId);
                        if (element == null)
                        {
                            continue;
                        }
                        // Built with the identity transform, whereas FindConnections uses the
                        // caller's transform.
                        string key = global::CadWallImport.GeometryKeys.BuildGeometryKey(element, Autodesk.Revit.DB.Transform.Identity);
                        if (key == null || duplicateKeys.Contains(key))
                        {
                            continue;
                        }
                        // Second occurrence withdraws the key and blocks it, so later elements
                        // with it stop at the check above; for three elements sharing a key, none
                        // is indexed.
                        if (idsByKey.ContainsKey(key))
                        {
                            idsByKey.Remove(key);
                            duplicateKeys.Add(key);
                        }
                        else
                        {
                            idsByKey[key] = elementId;
                        }
                    }
                    catch
                    {
                        // elemento sin geometria comparable: no aporta ningun connector.
                    }
                }

                // Without a replacement map only key lookups are possible.
                if (replacements == null)
                {
                    return;
                }
                // Numeric id values of the scope, so a replacement is kept only when it points
                // into the input set.
                var scopeIds = new HashSet<long>();
                foreach (Autodesk.Revit.DB.ElementId elementId in elementIds)
                {
                    try
                    {
                        scopeIds.Add(ElementSelection.ToIdValue(elementId));
                    }
                    catch
                    {
                        // id sin forma numerica.
                    }
                }
                foreach (KeyValuePair<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.ElementId> entry in replacements)
                {
                    try
                    {
                        if (entry.Key == null || entry.Value == null)
                        {
                            continue;
                        }
                        long valueId = ElementSelection.ToIdValue(entry.Value);
                        if (!scopeIds.Contains(valueId))
                        {
                            continue;
                        }
                        if (doc.GetElement(entry.Value) == null)
                        {
                            continue;
                        }
                        // A later entry for the same old id overwrites an earlier one.
                        replacementIds[ElementSelection.ToIdValue(entry.Key)] = entry.Value;
                    }
                    catch
                    {
                        // entrada basura del mapa.
                    }
                }
            }

            /// <summary>
            /// True only when neither keys nor replacements map to any element; RunPairing then
            /// counts every link as unresolved.
            /// </summary>
            public bool IsEmpty
            {
                get { return idsByKey.Count == 0 && replacementIds.Count == 0; }
            }

            /// <summary>
            /// Only unique keys are present, so a duplicated key reports false.
            /// </summary>
            public bool ContainsKey(string key)
            {
                return key != null && idsByKey.ContainsKey(key);
            }

            /// <summary>
            /// Returns the replacement for elementId when there is one, otherwise the element
            /// indexed under key, or null when neither applies.
            /// </summary>
            public Autodesk.Revit.DB.ElementId FindCounterpart(Autodesk.Revit.DB.ElementId elementId, string key)
            {
                Autodesk.Revit.DB.ElementId counterpart = null;
                if (elementId != null)
                {
                    try
                    {
                        if (!replacementIds.TryGetValue(ElementSelection.ToIdValue(elementId), out counterpart))
                        {
                            counterpart = null;
                        }
                    }
                    catch
                    {
                        counterpart = null;
                    }
                }
                if (counterpart == null && key != null)
                {
                    idsByKey.TryGetValue(key, out counterpart);
                }
                return counterpart;
            }

            /// <summary>
            /// Forms a per-connector key from an element key and the connector id.
            /// </summary>
            public string BuildConnectorKey(string key, Autodesk.Revit.DB.Connector connector)
            {
                int connectorId;
                try
                {
                    connectorId = connector.Id;
                }
                catch
                {
                    // An unreadable id gives -1, so all such connectors of one element share a
                    // key.
                    connectorId = -1;
                }
                return key + StringTable.GetStringAt1633() + connectorId.ToString();
            }

            /// <summary>
            /// These overloads fill in a null element id or discard status and reason.
            /// </summary>
            public Autodesk.Revit.DB.Connector FindNearestConnector(string key, Autodesk.Revit.DB.XYZ position, PlacementSpec spec)
            {
                return FindNearestConnector(null, key, position, spec);
            }

            public Autodesk.Revit.DB.Connector FindNearestConnector(Autodesk.Revit.DB.ElementId elementId, string key, Autodesk.Revit.DB.XYZ position, PlacementSpec spec)
            {
                return FindNearestConnector(elementId, key, position, spec, out ResolveStatus _);
            }

            public Autodesk.Revit.DB.Connector FindNearestConnector(Autodesk.Revit.DB.ElementId elementId, string key, Autodesk.Revit.DB.XYZ position, PlacementSpec spec, out ResolveStatus status)
            {
                return FindNearestConnector(elementId, key, position, spec, out status, out string _);
            }

            /// <summary>
            /// Returns the connector of the link's element that matches spec and lies nearest
            /// position within the tolerance. The element comes from the replacement map via
            /// elementId first, then from key. Status is MissingInput for a null position or
            /// invalid spec, and NotFound when no element maps. It is OutOfRange, with a reason,
            /// when no matching connector is within tolerance. It is Ambiguous when the two nearest
            /// matching distances differ by at most LooseConnectTolerancePp, and Matched otherwise.
            /// </summary>
            public Autodesk.Revit.DB.Connector FindNearestConnector(Autodesk.Revit.DB.ElementId elementId, string key, Autodesk.Revit.DB.XYZ position, PlacementSpec spec, out ResolveStatus status, out string reason)
            {
                status = ResolveStatus.Matched;
                reason = null;
                if (position == null || spec == null || !spec.IsValid)
                {
                    status = ResolveStatus.MissingInput;
                    return null;
                }
                Autodesk.Revit.DB.ElementId targetId = null;
                if (elementId != null)
                {
                    try
                    {
                        if (!replacementIds.TryGetValue(ElementSelection.ToIdValue(elementId), out targetId))
                        {
                            targetId = null;
                        }
                    }
                    catch
                    {
                        targetId = null;
                    }
                }
                // No replacement applied, so the key must name a unique element in the index.
                if (targetId == null)
                {
                    if (key == null || !idsByKey.TryGetValue(key, out targetId))
                    {
                        status = ResolveStatus.NotFound;
                        return null;
                    }
                }

                Autodesk.Revit.DB.Connector best = null;
                double bestDistance = double.MaxValue;
                double secondDistance = double.MaxValue;

                // The closest connector of any profile and the closest matching distance at any
                // range are kept only to explain an out-of-range result.
                Autodesk.Revit.DB.Connector closest = null;
                double closestDistance = double.MaxValue;
                double closestMatchingDistance = double.MaxValue;
                foreach (Autodesk.Revit.DB.Connector candidate in GetConnectors(targetId))
                {
                    try
                    {
                        double distance = candidate.Origin.DistanceTo(position);
                        if (distance < closestDistance)
                        {
                            closestDistance = distance;
                            closest = candidate;
                        }
                        // The candidate's profile is read in document coordinates, and
                        // spec.Matches decides whether it counts as the same kind of connector.
                        if (!spec.Matches(ReadSpec(candidate)))
                        {
                            continue;
                        }
                        if (distance < closestMatchingDistance)
                        {
                            closestMatchingDistance = distance;
                        }
                        // Matching connectors beyond tolerance have already set
                        // closestMatchingDistance, which shapes the reason text.
                        if (distance > tolerance)
                        {
                            continue;
                        }
                        // Keeps the best and second-best distances within tolerance; a second
                        // candidate at exactly the best distance takes the else branch and becomes
                        // the runner-up.
                        if (distance < bestDistance)
                        {
                            secondDistance = bestDistance;
                            bestDistance = distance;
                            best = candidate;
                        }
                        else if (distance < secondDistance)
                        {
                            secondDistance = distance;
                        }
                    }
                    catch
                    {
                        // connector sin geometria comparable.
                    }
                }

                // No matching connector is within tolerance, and the reason depends on what was
                // found. A matching connector farther away gives its distance and a band. Failing
                // that, a connector of another profile within 0.0328 feet (10 mm by the 304.8
                // factor) gives the profile differences. Otherwise the nearest distance is given,
                // or a text for an element with no connectors.
                if (best == null)
                {
                    status = ResolveStatus.OutOfRange;
                    if (closestMatchingDistance < double.MaxValue)
                    {
                        // Converts feet to millimetres: 0.02 ft becomes 6.096 mm, which falls in
                        // the second band (above 5, at most 50).
                        double millimetres = closestMatchingDistance * 304.8;
                        string proximity = millimetres <= 5 ? StringTable.GetCachedString4497()
                                  : millimetres <= 50 ? StringTable.GetCachedString4496()
                                  : millimetres <= 250 ? StringTable.GetCachedString4495()
                                  : millimetres <= 1000 ? StringTable.GetCachedString4494()
                                  : StringTable.GetCachedString4493();
                        reason = StringTable.GetCachedString4498() + proximity + StringTable.GetCachedString4499()
                                 + millimetres.ToString(StringTable.CachedString976()) + StringTable.GetCachedString4500();
                    }
                    else if (closest != null && closestDistance <= 0.03280839895013123)
                    {
                        // Used when only a differently profiled connector sits near the joint.
                        string difference = spec.DescribeDifferences(ReadSpec(closest), out string detail);
                        reason = StringTable.GetCachedString4501() + difference + StringTable.GetCachedString4502() + detail;
                    }
                    else
                    {
                        // Nothing matching exists and nothing is near; the suffix reports the
                        // nearest distance when the element has any connector.
                        string prefix = StringTable.GetCachedString4503();
                        string suffix = closest != null
                            ? StringTable.GetCachedString4504() + (closestDistance * 304.8).ToString(StringTable.CachedString955()) + StringTable.GetCachedString4500()
                            : StringTable.GetCachedString4505();
                        reason = prefix + suffix;
                    }
                    return null;
                }

                // Candidates too close together cannot be told apart: best 0.0030 ft and second
                // 0.0035 ft differ by 0.0005, below 0.00082, so neither is returned. A lone
                // candidate leaves secondDistance at double.MaxValue and passes.
                if (secondDistance - bestDistance <= LooseConnectTolerancePp)
                {
                    status = ResolveStatus.Ambiguous;
                    return null;
                }

                return best;
            }

            /// <summary>
            /// Reads a candidate's profile without any transform.
            /// </summary>
            private static PlacementSpec ReadSpec(Autodesk.Revit.DB.Connector connector)
            {
                return ReadConnectorSpec(connector, Autodesk.Revit.DB.Transform.Identity);
            }

            /// <summary>
            /// Lists every connector of the element, of any type, once per index; an element
            /// without a manager, or one that throws, gets an empty list.
            /// </summary>
            private List<Autodesk.Revit.DB.Connector> GetConnectors(Autodesk.Revit.DB.ElementId elementId)
            {
                if (connectorCache.TryGetValue(elementId, out List<Autodesk.Revit.DB.Connector> cached))
                {
                    return cached;
                }
                var connectors = new List<Autodesk.Revit.DB.Connector>();
                try
                {
                    Autodesk.Revit.DB.ConnectorManager manager = ConnectorHelpers.GetConnectorManager(document.GetElement(elementId));
                    if (manager != null)
                    {
                        foreach (Autodesk.Revit.DB.Connector connector in manager.Connectors)
                        {
                            connectors.Add(connector);
                        }
                    }
                }
                catch
                {
                    // elemento sin connectors: lista vacia.
                }
                // Empty lists are cached too, so a failing element is not read again.
                connectorCache[elementId] = connectors;
                return connectors;
            }
        }

        /// <summary>
        /// Failure preprocessor for the batch transaction. Warnings are deleted and each error is
        /// recorded. The commit proceeds only when every error involves scope elements and a
        /// permitted resolution can be chosen for it. Otherwise the transaction is rolled back.
        /// </summary>
        private class FailureCollector : Autodesk.Revit.DB.IFailuresPreprocessor
        {
            /// <summary>
            /// Resolutions in order of preference; the first one a failure offers, permits and has
            /// not already tried is chosen.
            /// </summary>
            private static readonly Autodesk.Revit.DB.FailureResolutionType[] preferredResolutions =
            {
                Autodesk.Revit.DB.FailureResolutionType.DetachElements,
                Autodesk.Revit.DB.FailureResolutionType.SetValue,
                Autodesk.Revit.DB.FailureResolutionType.FixElements
            };

            private readonly HashSet<Autodesk.Revit.DB.ElementId> scope;

            /// <summary>
            /// Counts preprocessing passes; resolving failures can trigger further passes, and from
            /// the ninth on the transaction is rolled back.
            /// </summary>
            private int passCount;

            private readonly List<FailureRecord> records = new List<FailureRecord>();

            public FailureCollector(ICollection<Autodesk.Revit.DB.ElementId> elementIds)
            {
                scope = new HashSet<Autodesk.Revit.DB.ElementId>(elementIds);
            }

            public List<FailureRecord> Records
            {
                get { return records; }
            }

            public Autodesk.Revit.DB.FailureProcessingResult PreprocessFailures(Autodesk.Revit.DB.FailuresAccessor accessor)
            {
                passCount++;
                if (passCount > 8)
                {
                    return Autodesk.Revit.DB.FailureProcessingResult.ProceedWithRollBack;
                }
                var resolvable = new List<Autodesk.Revit.DB.FailureMessageAccessor>();
                bool mustRollBack = false;
                foreach (Autodesk.Revit.DB.FailureMessageAccessor failure in accessor.GetFailureMessages())
                {
                    Autodesk.Revit.DB.FailureSeverity severity;
                    try
                    {
                        severity = failure.GetSeverity();
                    }
                    catch
                    {
                        // An unreadable severity is treated as an error, so it is recorded and
                        // must be resolved.
                        severity = Autodesk.Revit.DB.FailureSeverity.Error;
                    }
                    // Returns at once, leaving the rest of this pass's messages unexamined.
                    if (severity == Autodesk.Revit.DB.FailureSeverity.DocumentCorruption)
                    {
                        return Autodesk.Revit.DB.FailureProcessingResult.Continue;
                    }
                    if (severity == Autodesk.Revit.DB.FailureSeverity.Warning)
                    {
                        try
                        {
                            accessor.DeleteWarning(failure);
                        }
                        catch
                        {
                        }
                        continue;
                    }
                    // Every error is recorded before its handling is decided, so records also
                    // cover errors that led to a rollback.
                    Records.Add(Describe(accessor, failure));
                    if (!IsInScope(failure))
                    {
                        mustRollBack = true;
                    }
                    else if (TrySelectResolution(accessor, failure))
                    {
                        resolvable.Add(failure);
                    }
                    else
                    {
                        mustRollBack = true;
                    }
                }
                // One unresolvable or out-of-scope error rolls back the whole batch, even when
                // others could be resolved.
                if (mustRollBack)
                {
                    return Autodesk.Revit.DB.FailureProcessingResult.ProceedWithRollBack;
                }
                // ProceedWithCommit lets the commit continue with the resolutions chosen above; a
                // throwing ResolveFailures rolls back instead.
                if (resolvable.Count > 0)
                {
                    try
                    {
                        accessor.ResolveFailures(resolvable);
                        return Autodesk.Revit.DB.FailureProcessingResult.ProceedWithCommit;
                    }
                    catch
                    {
                        return Autodesk.Revit.DB.FailureProcessingResult.ProceedWithRollBack;
                    }
                }
                // Reached when the pass held only warnings or no messages at all.
                return Autodesk.Revit.DB.FailureProcessingResult.Continue;
            }

            /// <summary>
            /// True only when every failing and additional element id is in the scope; an exception
            /// counts as out of scope.
            /// </summary>
            private bool IsInScope(Autodesk.Revit.DB.FailureMessageAccessor failure)
            {
                try
                {
                    foreach (Autodesk.Revit.DB.ElementId failingId in failure.GetFailingElementIds())
                    {
                        if (!scope.Contains(failingId))
                        {
                            return false;
                        }
                    }
                    foreach (Autodesk.Revit.DB.ElementId additionalId in failure.GetAdditionalElementIds())
                    {
                        if (!scope.Contains(additionalId))
                        {
                            return false;
                        }
                    }
                }
                catch
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Sets the first preferred resolution type the failure offers and permits, and returns
            /// false when none qualifies.
            /// </summary>
            private static bool TrySelectResolution(Autodesk.Revit.DB.FailuresAccessor accessor, Autodesk.Revit.DB.FailureMessageAccessor failure)
            {
                IList<Autodesk.Revit.DB.FailureResolutionType> attempted = null;
                try
                {
                    attempted = accessor.GetAttemptedResolutionTypes(failure);
                }
                catch
                {
                }
                foreach (Autodesk.Revit.DB.FailureResolutionType resolution in preferredResolutions)
                {
                    try
                    {
                        // Skipping already attempted types keeps a failure that returns in a later
                        // pass from getting the same resolution again.
                        if (attempted != null && attempted.Contains(resolution))
                        {
                            continue;
                        }
                        if (!failure.HasResolutionOfType(resolution))
                        {
                            continue;
                        }
                        if (!accessor.IsFailureResolutionPermitted(failure, resolution))
                        {
                            continue;
                        }
                        failure.SetCurrentResolutionType(resolution);
                        return true;
                    }
                    catch
                    {
                        continue;
                    }
                }
                return false;
            }

            /// <summary>
            /// Builds a readable record of one failure; each part is read separately, so an
            /// unreadable part leaves only its field empty.
            /// </summary>
            private static FailureRecord Describe(Autodesk.Revit.DB.FailuresAccessor accessor, Autodesk.Revit.DB.FailureMessageAccessor failure)
            {
                var record = new FailureRecord();
                try
                {
                    record.SeverityText = failure.GetSeverity().ToString();
                }
                catch
                {
                }
                try
                {
                    record.Description = failure.GetDescriptionText() ?? StringTable.FallbackText();
                }
                catch
                {
                }
                try
                {
                    Autodesk.Revit.DB.FailureDefinitionId definitionId = failure.GetFailureDefinitionId();
                    record.GuidText = definitionId?.Guid.ToString() ?? StringTable.FallbackText();
                }
                catch
                {
                }
                Autodesk.Revit.DB.Document document = null;
                try
                {
                    document = accessor.GetDocument();
                }
                catch
                {
                }
                ICollection<Autodesk.Revit.DB.ElementId> failingIds = null;
                try
                {
                    failingIds = failure.GetFailingElementIds();
                }
                catch
                {
                }
                if (failingIds == null)
                {
                    return record;
                }
                // ElementCount holds the full number of failing ids even though Elements lists at
                // most 50.
                record.ElementCount = failingIds.Count;
                foreach (Autodesk.Revit.DB.ElementId failingId in failingIds)
                {
                    if (record.Elements.Count >= 50)
                    {
                        break;
                    }
                    string category = StringTable.CachedString992();
                    try
                    {
                        category = document?.GetElement(failingId)?.Category?.Name ?? StringTable.CachedString992();
                    }
                    catch
                    {
                    }
                    record.Elements.Add(category + StringTable.CachedString982() + ElementSelection.ToIdText(failingId));
                    // ByFamily counts listed elements per category name, with the fallback text
                    // for elements whose category cannot be read.
                    record.ByFamily[category] = record.ByFamily.TryGetValue(category, out int count) ? count + 1 : 1;
                }
                return record;
            }
        }

        /// <summary>
        /// Outcome of FindNearestConnector for one link end.
        /// </summary>
        public enum ResolveStatus
        {
            Matched = 0,
            MissingInput = 1,
            NotFound = 2,
            OutOfRange = 3,
            Ambiguous = 4,
        }

        /// <summary>
        /// Outcome of ResolvePair; TallyResults turns each value into a counter.
        /// </summary>
        private enum PairDecision
        {
            Linkable = 0,
            Built = 1,
            FirstMissing = 2,
            OutOfRange = 3,
            SecondMissing = 4,
            Unresolved = 5,
            ConnectedElsewhere = 6,
            ConflictingKey = 7,
            NotLinkable = 8,
            AlreadyConnected = 9,
        }
    }
}
