/*
 * Rehosts family instances in a Revit document. For each placement request in a rehost plan, it
 * creates a new instance of the source's type on the referenced host face, checks the result, and
 * later deletes the source. PlaceFamilyInstances runs every placement inside one transaction and
 * gives each request its own subtransaction in PlaceInstance, so a rejected placement rolls back
 * alone while the others stay. After that commit it re-reads the new ids, counts tags that point
 * at the sources, and then deletes those sources in a second transaction. Every outcome is tallied
 * into the shared BuildingSummary counters and id lists, and per-parameter copy statistics fill
 * its Parts list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alignment;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
namespace ElementPlacement
{
    
    public static class FixturePlacer
    {
        /// <summary>
        /// Returns true when the target ends up on the source's workset, moving the target there if
        /// needed. A document that is not workshared, or a missing workset parameter on either
        /// side, counts as a match. A read-only target parameter on another workset, a null
        /// instance or any exception gives false, which makes PlaceInstance roll the placement
        /// back.
        /// </summary>
        private static bool MatchWorkset(FamilyInstance source, FamilyInstance target)
        {
            try
            {
                if (source == null || target == null)
                    return false;

                if (source.Document == null || !source.Document.IsWorkshared)
                    return true;

                Parameter sourceWorkset = source.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                Parameter targetWorkset = target.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);

                if (sourceWorkset == null || targetWorkset == null)
                    return true;

                int worksetId = sourceWorkset.AsInteger();
                if (targetWorkset.AsInteger() == worksetId)
                    return true;

                if (targetWorkset.IsReadOnly)
                    return false;

                // The value is read back after Set, and the move counts only if the stored workset
                // now equals the source's.
                targetWorkset.Set(worksetId);
                return targetWorkset.AsInteger() == worksetId;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Always returns a summary. A null document or plan, or a plan with no items, sets only
        /// Label. Placement is committed before any source is deleted, so a request that fails to
        /// place never loses its original.
        /// </summary>
        public static BuildingSummary PlaceFamilyInstances(Document doc, RehostPlan plan, NameFilter filter)
        {
            BuildingSummary summary = new BuildingSummary();
            if (doc == null || plan == null)
            {
                summary.Label = StringTable.GetString2935();
                return summary;
            }

            if (filter == null)
                filter = new NameFilter();

            // Flattens the items of every record into one list, and requests are placed in this
            // order.
            List<PlacementRequest> requests = plan.Records.SelectMany(record => record.Items).ToList();
            if (requests.Count == 0)
            {
                summary.Label = StringTable.GetString2936();
                return summary;
            }

            // Both sets compare names case-insensitively, so a flagged term matches a parameter
            // name whatever its case.
            HashSet<string> flaggedNames = new HashSet<string>(filter.NonBlankTerms(), System.StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ProgressInfo> parameterStats = new Dictionary<string, ProgressInfo>(System.StringComparer.OrdinalIgnoreCase);
            // Each pair maps a new instance id to the id of the source it replaces; only these
            // sources are later deleted.
            List<KeyValuePair<ElementId, ElementId>> placed = new List<KeyValuePair<ElementId, ElementId>>();

            using (Transaction placeTransaction = new Transaction(doc, StringTable.GetString2937()))
            {
                placeTransaction.Start();
                FailureHandlingOptions placeOptions = placeTransaction.GetFailureHandlingOptions();
                // Warnings raised during placement are deleted by the preprocessor, while errors
                // still go through normal failure handling.
                placeOptions.SetFailuresPreprocessor(new FailureWarningSuppressor());
                placeTransaction.SetFailureHandlingOptions(placeOptions);

                foreach (PlacementRequest request in requests)
                {
                    // Requested counts every request, including those skipped or rolled back.
                    summary.Requested++;
                    ElementId newId = PlaceInstance(doc, request, filter, flaggedNames, parameterStats, summary);
                    if (newId != ElementId.InvalidElementId)
                        placed.Add(new KeyValuePair<ElementId, ElementId>(newId, request.SourceId));
                }

                placeTransaction.Commit();
            }

            // Checks each new id again after the commit. An id that no longer resolves is counted
            // in Atriums and its source is kept, because only surviving pairs go on to deletion.
            List<KeyValuePair<ElementId, ElementId>> surviving = new List<KeyValuePair<ElementId, ElementId>>();
            foreach (KeyValuePair<ElementId, ElementId> pair in placed)
            {
                Element newElement = null;
                try { newElement = doc.GetElement(pair.Key); } catch { }
                if (newElement == null)
                    summary.Atriums++;
                else
                    surviving.Add(pair);
            }

            summary.Placed = surviving.Count;
            foreach (KeyValuePair<ElementId, ElementId> pair in surviving)
                summary.LevelIds.Add(pair.Key);

            // Source ids are turned into long values here, and the tag scan runs while the sources
            // still exist in the document.
            HashSet<long> sourceIds = new HashSet<long>(
                surviving.Select(entry => ElementSelection.ToIdValue(entry.Value)));

            CollectAffectedTags(doc, sourceIds, summary);

            if (surviving.Count > 0)
            {
                using (Transaction deleteTransaction = new Transaction(doc, StringTable.GetString2938()))
                {
                    deleteTransaction.Start();
                    FailureHandlingOptions deleteOptions = deleteTransaction.GetFailureHandlingOptions();
                    deleteOptions.SetFailuresPreprocessor(new FailureWarningSuppressor());
                    deleteTransaction.SetFailureHandlingOptions(deleteOptions);

                    // Each deletion is tried on its own. A failure adds to Windows and records the
                    // source id in FloorIds, and the loop moves on to the remaining sources.
                    foreach (KeyValuePair<ElementId, ElementId> pair in surviving)
                    {
                        try
                        {
                            doc.Delete(pair.Value);
                            summary.OriginalsDeleted++;
                        }
                        catch
                        {
                            summary.Windows++;
                            summary.FloorIds.Add(pair.Value);
                        }
                    }

                    deleteTransaction.Commit();
                }
            }

            // Ordering by the boolean descending puts flagged parameters first, then sorts by
            // label within each group.
            summary.Parts.AddRange(
                parameterStats.Values
                    .OrderByDescending(stat => stat.IsActive)
                    .ThenBy(stat => stat.Label));

            return summary;
        }
        /// <summary>
        /// Returns the new instance id, or InvalidElementId when the request is rejected. Checks
        /// run in this order: source exists, request valid, not grouped, not pinned, not excluded
        /// while the filter is enabled, type found, direction computable. A rejection before
        /// creation adds the source id to WallIds (or RoofIds when the source is missing), and a
        /// rejection after creation rolls back and adds it to RoofIds, each with its own counter.
        /// </summary>
        private static ElementId PlaceInstance(Document doc, PlacementRequest request, NameFilter filter, HashSet<string> flaggedNames, Dictionary<string, ProgressInfo> parameterStats, BuildingSummary summary)
        {
            FamilyInstance source = null;
            try { source = doc.GetElement(request.SourceId) as FamilyInstance; } catch { }

            if (source == null)
            {
                summary.Sheds++;
                summary.RoofIds.Add(request.SourceId);
                return ElementId.InvalidElementId;
            }

            if (!request.IsValid)
            {
                summary.Kitchens++;
                summary.WallIds.Add(request.SourceId);
                return ElementId.InvalidElementId;
            }

            // An exception while reading GroupId or Pinned is swallowed, and the request goes on
            // to the remaining checks.
            try
            {
                if (source.GroupId != null && source.GroupId != ElementId.InvalidElementId)
                {
                    summary.Bedrooms++;
                    summary.WallIds.Add(request.SourceId);
                    return ElementId.InvalidElementId;
                }
                if (source.Pinned)
                {
                    summary.Bathrooms++;
                    summary.WallIds.Add(request.SourceId);
                    return ElementId.InvalidElementId;
                }
            }
            catch { }

            if (filter.Enabled && request.IsExcluded)
            {
                summary.Balconies++;
                summary.WallIds.Add(request.SourceId);
                return ElementId.InvalidElementId;
            }

            FamilySymbol symbol = GetSymbol(source);
            if (symbol == null)
            {
                summary.Terraces++;
                summary.WallIds.Add(request.SourceId);
                return ElementId.InvalidElementId;
            }

            XYZ direction = ComputeReferenceDirection(request);
            if (direction == null)
            {
                summary.Garages++;
                summary.WallIds.Add(request.SourceId);
                return ElementId.InvalidElementId;
            }

            // The source's circuits are read before the new instance exists, so ReconnectCircuits
            // can join the new instance to the same systems later.
            List<ElectricalSystem> systems = GetElectricalSystems(source);

            using (SubTransaction subTransaction = new SubTransaction(doc))
            {
                subTransaction.Start();
                try
                {
                    // An inactive type must be activated before it can be placed, and the
                    // regenerate lets the activation take effect within the subtransaction.
                    if (!symbol.IsActive)
                    {
                        symbol.Activate();
                        doc.Regenerate();
                    }

                    Reference hostReference = ResolveHostReference(doc, request);
                    if (hostReference == null)
                    {
                        subTransaction.RollBack();
                        summary.Sheds++;
                        summary.RoofIds.Add(request.SourceId);
                        return ElementId.InvalidElementId;
                    }
                    FamilyInstance created = doc.Create.NewFamilyInstance(hostReference, request.Location, direction, symbol);
                    if (created == null)
                    {
                        subTransaction.RollBack();
                        summary.Sheds++;
                        summary.RoofIds.Add(request.SourceId);
                        return ElementId.InvalidElementId;
                    }

                    doc.Regenerate();
                    double deviation = DistanceToPoint(created, request.Location);
                    // The tolerance is 1 cm. For example, a deviation of 0.05 ft is 15.24 mm,
                    // which is rejected, and LiftCapacity keeps the largest such deviation in
                    // millimetres. An instance with no location point gets double.MaxValue from
                    // DistanceToPoint and is always rejected here.
                    if (deviation > CentimeterInFeet)
                    {
                        double deviationMm = deviation * MillimetersPerFoot;
                        if (deviationMm > summary.LiftCapacity)
                            summary.LiftCapacity = deviationMm;
                        subTransaction.RollBack();
                        summary.Lifts++;
                        summary.RoofIds.Add(request.SourceId);
                        return ElementId.InvalidElementId;
                    }
                    if (!MatchWorkset(source, created))
                    {
                        subTransaction.RollBack();
                        summary.Lobbies++;
                        summary.RoofIds.Add(request.SourceId);
                        return ElementId.InvalidElementId;
                    }
                    // Each copied value and each mismatch name is recorded in the statistics
                    // before the rollback decision, so rejected placements still contribute to
                    // them.
                    ParameterCopier.CopyResult copyResult = ParameterCopier.CopyParameters(source, created);
                    var mismatches = ParameterCopier.FindMismatches(created, copyResult);
                    foreach (ParameterCopier.ParameterValue value in copyResult.Values)
                        RecordParameter(parameterStats, value.Name, flaggedNames.Contains(value.Name), true);
                    foreach (string mismatch in mismatches)
                        RecordParameter(parameterStats, mismatch, flaggedNames.Contains(mismatch), false);

                    if (mismatches.Count > 0)
                    {
                        subTransaction.RollBack();
                        summary.Towers++;
                        summary.RoofIds.Add(request.SourceId);
                        // Notes are capped at eight entries, and each entry lists at most the
                        // first four mismatching names.
                        if (summary.Notes.Count < 8)
                            summary.Notes.Add(request.FamilyName + StringTable.GetString2939() + string.Join(StringTable.CachedString716(), mismatches.Take(4)));
                        return ElementId.InvalidElementId;
                    }

                    if (!ReconnectCircuits(doc, created, systems))
                    {
                        subTransaction.RollBack();
                        summary.Storeys++;
                        summary.RoofIds.Add(request.SourceId);
                        return ElementId.InvalidElementId;
                    }

                    // The commit happens only after position, workset, parameters and circuits
                    // have all passed.
                    subTransaction.Commit();
                    return created.Id;
                }
                catch
                {
                    // The rollback is guarded because the subtransaction may already have ended
                    // when the exception was thrown.
                    try { subTransaction.RollBack(); } catch { }
                    summary.Sheds++;
                    summary.RoofIds.Add(request.SourceId);
                    return ElementId.InvalidElementId;
                }
            }
        }
        /// <summary>
        /// Returns true when there are no circuits to restore. Otherwise it adds the instance to
        /// each system and stops with false on the first refusal or exception. After a regenerate,
        /// it re-reads the instance's own systems and confirms that every original system id is
        /// among them.
        /// </summary>
        private static bool ReconnectCircuits(Document doc, FamilyInstance instance, List<ElectricalSystem> systems)
        {
            if (systems == null || systems.Count == 0)
                return true;

            foreach (ElectricalSystem system in systems)
            {
                try
                {
                    ElementSet members = new ElementSet();
                    members.Insert(instance);
                    if (!system.AddToCircuit(members))
                        return false;
                }
                catch { return false; }
            }

            try { doc.Regenerate(); } catch { }

            try
            {
                HashSet<long> connectedIds = new HashSet<long>(
                    GetElectricalSystems(instance).Select(connected => ElementSelection.ToIdValue(connected.Id)));
                foreach (ElectricalSystem system in systems)
                {
                    if (!connectedIds.Contains(ElementSelection.ToIdValue(system.Id)))
                        return false;
                }
            }
            catch { return false; }

            return true;
        }
        /// <summary>
        /// Merges the instance's electrical systems with its assigned systems and removes
        /// duplicates by id, keeping the order of first appearance. A null set counts as empty, and
        /// an exception returns whatever was collected up to that point.
        /// </summary>
        private static List<ElectricalSystem> GetElectricalSystems(FamilyInstance instance)
        {
            List<ElectricalSystem> systems = new List<ElectricalSystem>();
            try
            {
                MEPModel model = instance.MEPModel;
                if (model == null)
                    return systems;

                HashSet<long> seen = new HashSet<long>();
                foreach (ElectricalSystem system in model.GetElectricalSystems() ?? new HashSet<ElectricalSystem>())
                {
                    if (system != null && seen.Add(ElementSelection.ToIdValue(system.Id)))
                        systems.Add(system);
                }

                foreach (ElectricalSystem assigned in model.GetAssignedElectricalSystems() ?? new HashSet<ElectricalSystem>())
                {
                    if (assigned != null && seen.Add(ElementSelection.ToIdValue(assigned.Id)))
                        systems.Add(assigned);
                }
            }
            catch { }

            return systems;
        }
        /// <summary>
        /// Projects the reference direction onto the plane perpendicular to the normal. For
        /// example, normal (0,0,1) and reference (1,0,1) give (1,0,0). A missing normal defaults to
        /// BasisZ and a missing reference to BasisX. Returns null only when even the fallback
        /// projection is zero or an exception occurs.
        /// </summary>
        private static XYZ ComputeReferenceDirection(PlacementRequest request)
        {
            try
            {
                XYZ normal = request.Normal != null ? request.Normal.Normalize() : XYZ.BasisZ;
                XYZ reference = request.ReferenceDirection != null ? request.ReferenceDirection : XYZ.BasisX;

                XYZ projected = reference - normal.Multiply(reference.DotProduct(normal));
                // Lengths at or below 1e-6 ft are treated as a reference parallel to the normal,
                // which avoids normalizing a near-zero vector.
                if (!projected.IsZeroLength() && projected.GetLength() > 1e-06)
                    return projected.Normalize();

                // A nearly vertical normal (|Z| > 0.9) falls back to BasisX and any other normal
                // to BasisZ, so the fallback is far from parallel to the normal.
                XYZ fallback = Math.Abs(normal.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ;
                XYZ fallbackProjected = fallback - normal.Multiply(fallback.DotProduct(normal));
                if (fallbackProjected.IsZeroLength())
                    return null;
                return fallbackProjected.Normalize();
            }
            catch { return null; }
        }
        /// <summary>
        /// Only the stable representation is used. An empty or unparsable string gives null, which
        /// PlaceInstance counts under Sheds.
        /// </summary>
        private static Reference ResolveHostReference(Document doc, PlacementRequest request)
        {
            if (!string.IsNullOrEmpty(request.StableReference))
            {
                try
                {
                    Reference reference = Reference.ParseFromStableRepresentation(doc, request.StableReference);
                    if (reference != null)
                        return reference;
                }
                catch { }
            }
            return null;
        }
        /// <summary>
        /// Returns double.MaxValue when either point is unavailable, so the caller's tolerance
        /// check treats the placement as off position.
        /// </summary>
        private static double DistanceToPoint(FamilyInstance instance, XYZ point)
        {
            try
            {
                LocationPoint location = instance.Location as LocationPoint;
                if (location == null || location.Point == null || point == null)
                    return double.MaxValue;
                return location.Point.DistanceTo(point);
            }
            catch { return double.MaxValue; }
        }
        private static FamilySymbol GetSymbol(FamilyInstance instance)
        {
            try { return instance.Symbol; } catch { return null; }
        }
        /// <summary>
        /// Creates an entry the first time a name is seen, and a flagged mark stays set once any
        /// call passes it. A copy adds to both Total and Done, while a mismatch only subtracts from
        /// Done. For example, two copies and one mismatch give Total 2 and Done 1.
        /// </summary>
        private static void RecordParameter(Dictionary<string, ProgressInfo> stats, string name, bool flagged, bool copied)
        {
            if (string.IsNullOrEmpty(name))
                return;
            ProgressInfo stat;
            if (!stats.TryGetValue(name, out stat))
            {
                ProgressInfo created = new ProgressInfo();
                created.Label = name;
                created.IsActive = flagged;
                stat = created;
                stats[name] = stat;
            }
            if (flagged)
                stat.IsActive = true;
            if (copied)
            {
                stat.Total++;
                stat.Done++;
            }
            else
            {
                stat.Done--;
            }
        }
        /// <summary>
        /// Adds each tag at most once to Skylights and ViewIds, because the break stops at the
        /// first tagged id that is a source. Only local tagged ids are compared, and a tag that
        /// throws is skipped.
        /// </summary>
        private static void CollectAffectedTags(Document doc, HashSet<long> sourceIds, BuildingSummary summary)
        {
            if (sourceIds.Count == 0)
                return;
            try
            {
                FilteredElementCollector collector = new FilteredElementCollector(doc).OfClass(typeof(IndependentTag));
                foreach (IndependentTag tag in collector.Cast<IndependentTag>())
                {
                    try
                    {
                        ISet<ElementId> taggedIds = tag.GetTaggedLocalElementIds();
                        if (taggedIds == null)
                            continue;
                        foreach (ElementId taggedId in taggedIds)
                        {
                            if (sourceIds.Contains(ElementSelection.ToIdValue(taggedId)))
                            {
                                summary.Skylights++;
                                summary.ViewIds.Add(tag.Id);
                                break;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Deletes every warning-severity message and returns Continue, leaving errors to Revit's
        /// default handling.
        /// </summary>
        private class FailureWarningSuppressor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                IList<FailureMessageAccessor> messages = failuresAccessor.GetFailureMessages();
                foreach (FailureMessageAccessor message in messages)
                {
                    if (message.GetSeverity() == FailureSeverity.Warning)
                        failuresAccessor.DeleteWarning(message);
                }
                return FailureProcessingResult.Continue;
            }
        }
        /// <summary>
        /// One centimetre expressed in feet, the unit of Revit's internal lengths (1 / 30.48).
        /// </summary>
        public const double CentimeterInFeet = 0.03280839895013123;
        private const double MillimetersPerFoot = 304.8;
    }
    /// <summary>
    /// PlaceInstance reads SourceId, FamilyName, StableReference, Location, ReferenceDirection,
    /// Normal, IsValid and IsExcluded. The remaining properties are carried along with the request.
    /// </summary>
    public sealed class PlacementRequest
    {
        public ElementId SourceId { get; set; }
        public string FamilyName { get; set; }
        public string TypeName { get; set; }
        public long HostElementId { get; set; }
        public ElementId HostId { get; set; }
        public ElementId LevelId { get; set; }
        public string SystemName { get; set; }
        public string Description { get; set; }
        public long PanelId { get; set; }
        public string StableReference { get; set; }
        public XYZ Location { get; set; }
        public XYZ FacingDirection { get; set; }
        public XYZ ReferenceDirection { get; set; }
        public XYZ Normal { get; set; }
        public double Offset { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsValid { get; set; }
        public bool IsExcluded { get; set; }
        public string Tag { get; set; }
        public long Ordinal { get; set; }
        public string Comments { get; set; }
        /// <summary>
        /// Combines the host id, level id and Ordinal through RehostSolver.GroupKey.
        /// </summary>
        public string GetGroupKey()
        {
            return PELBEZA.Models.RehostSolver.GroupKey(
                ElementSelection.ToIdValue(HostId), ElementSelection.ToIdValue(LevelId), Ordinal);
        }
    }
}
