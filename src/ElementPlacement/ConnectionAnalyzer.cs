/*
 * Finds MEP connections between elements of a given set and compares them with a second set of
 * connections to classify each source connection. FindConnectedPairs walks each element's physical
 * connectors and keeps links whose far owner is also in the set. It snapshots both ends into
 * ConnectorInfo and records whether their diameters and system identifiers agree. BuildReport
 * takes the pairs found in a source set and in an existing set, plus a map from source element ids
 * to existing ids, and produces one ConnectionRecord per source pair with counts and per-outcome
 * lists. Pair identity rests on MakePairKey, which orders the two owner ids so that direction does
 * not matter.
 */
using App.Resources;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ElementPlacement
{
    public static class ConnectionAnalyzer
    {
        /// <summary>
        /// Feet-to-millimetre factor. Revit internal lengths are feet, so every mm value here is a
        /// feet value times this; for example, 0.5 ft gives 152.4 mm.
        /// </summary>
        private const double MM_PER_FOOT = 304.8;
        /// <summary>
        /// Grid step that FormatPosition uses to quantize coordinates into pair keys. Points within
        /// about half a step of each other round to the same key.
        /// </summary>
        private const double POSITION_TOLERANCE_FT = 0.0001;
        /// <summary>
        /// Largest connector diameter difference, in feet, that FindConnectedPairs still treats as
        /// matching diameters.
        /// </summary>
        private const double CONNECTED_GAP_TOLERANCE_FT = 0.0016404199475065617;

        /// <summary>
        /// Snapshot of one end of a connection, filled by ReadEndpoint. The string fields start
        /// from StringTable.cv() and keep that value when a read fails.
        /// </summary>
        public sealed class ConnectorInfo
        {
            public ElementId OwnerId;
            /// <summary>
            /// Size taken from the owner element's parameters: the round diameter, or the larger of
            /// width and height for rectangular sections. It is zero when neither is available.
            /// </summary>
            public double NominalSize;
            /// <summary>
            /// Size taken from the connector itself, falling back to NominalSize. This is the value
            /// compared between the two ends of a pair.
            /// </summary>
            public double Diameter;
            /// <summary>
            /// Converts OwnerId to a number. Any exception during conversion yields 0, so all
            /// unreadable owners share key 0.
            /// </summary>
            public long GetOwnerKey() { try { return ElementSelection.ToIdValue(OwnerId); } catch { return 0; } }
            public string Category = StringTable.cv();
            public string TypeLabel = StringTable.cv();
            public string SizeLabel = StringTable.cv();
            public string Identifier = StringTable.cv();
            public string AltIdentifier = StringTable.cv();
            public string WorksetName = StringTable.cv();
        }

        /// <summary>
        /// One connection between two selected elements at a point in output coordinates. The match
        /// flags are set after deduplication.
        /// </summary>
        public sealed class ConnectionPair
        {
            public ConnectorInfo FromConnector;
            public ConnectorInfo ToConnector;
            /// <summary>
            /// True when the two end diameters differ by no more than CONNECTED_GAP_TOLERANCE_FT.
            /// </summary>
            public bool DiametersMatch;
            /// <summary>
            /// True when EndpointPositionsMatch finds the two identifiers equal, or when either
            /// identifier is blank.
            /// </summary>
            public bool LabelsMatch;
            /// <summary>
            /// Absolute diameter gap in mm. For example, 0.5 ft and 0.4921 ft give 0.0079 × 304.8 ≈
            /// 2.41 mm.
            /// </summary>
            public double DiameterDifference() { return Math.Abs(FromConnector.Diameter - ToConnector.Diameter) * MM_PER_FOOT; }
            /// <summary>
            /// Joins the order-independent owner key with the quantized location, so separate
            /// connections between the same two elements at different points stay distinct.
            /// </summary>
            public string PairKey() { return MakePairKey(FromConnector.GetOwnerKey(), ToConnector.GetOwnerKey()) + StringTable.CachedString771() + FormatPosition(Location); }
            public XYZ Location = XYZ.Zero;
        }

        /// <summary>
        /// Result of BuildReport. Records holds every source pair once, and the other lists hold
        /// the same record objects for the outcomes that apply. One record can therefore sit in
        /// both UpgradedRecords and AlignmentGainedRecords.
        /// </summary>
        public sealed class ConnectionSummary
        {
            public int SourceCount;
            public int ExistingCount;
            /// <summary>
            /// Counted only when both the existing and the source pair have mismatched diameters;
            /// those records are added to no extra list.
            /// </summary>
            public int DiameterChangedCount;
            public int UnmappedCount;
            public readonly List<ConnectionRecord> NewRecords = new List<ConnectionRecord>();
            public readonly List<ConnectionRecord> UpgradedRecords = new List<ConnectionRecord>();
            public readonly List<ConnectionRecord> AlignmentGainedRecords = new List<ConnectionRecord>();
            public readonly List<ConnectionRecord> Records = new List<ConnectionRecord>();
        }

        /// <summary>
        /// Flat report row. The Existing* fields and the Connected ids stay at their defaults
        /// unless the pair was mapped and an existing pair was found.
        /// </summary>
        public sealed class ConnectionRecord
        {
            public long FromElementId;
            public long ToElementId;
            public long FromConnectedId;
            public long ToConnectedId;
            public double LocationXMm;
            public double LocationYMm;
            public double LocationZMm;
            /// <summary>
            /// Source pair's diameter gap in mm; ExistingDiameterDifference holds the matched
            /// existing pair's gap.
            /// </summary>
            public double DiameterDifference;
            public double ExistingDiameterDifference;
            public string FromCategory = StringTable.cv();
            public string ToCategory = StringTable.cv();
            public string FromFamily = StringTable.cv();
            public string ToFamily = StringTable.cv();
            public string FromSize = StringTable.cv();
            public string ToSize = StringTable.cv();
            public string ExistingFromSize = StringTable.cv();
            public string ExistingToSize = StringTable.cv();
            public string FromLabel = StringTable.cv();
            public string ToLabel = StringTable.cv();
            public string ExistingFromLabel = StringTable.cv();
            public string ExistingToLabel = StringTable.cv();
            public string Status = StringTable.cv();
            public string StatusMessage = StringTable.cv();
        }

        /// <summary>
        /// Returns one pair per distinct connection between two elements of elementIds, with
        /// locations mapped through sourceToOutput (identity when null). Elements or connectors
        /// that throw while being read are skipped instead of aborting the scan. Null or empty
        /// input gives an empty list.
        /// </summary>
        public static List<ConnectionPair> FindConnectedPairs(Document doc, ICollection<ElementId> elementIds, Transform sourceToOutput)
        {
            List<ConnectionPair> pairs = new List<ConnectionPair>();
            if (doc == null || elementIds == null || elementIds.Count == 0) return pairs;
            if (sourceToOutput == null) sourceToOutput = Transform.Identity;

            // Holds the id values of the whole set, so a far end outside the set can be rejected
            // with a constant-time lookup.
            HashSet<long> selectedIds = new HashSet<long>();
            foreach (ElementId id in elementIds)
            {
                try { selectedIds.Add(ElementSelection.ToIdValue(id)); }
                catch { }
            }

            // Keys of pairs already emitted. Each connection is met once from each side, and the
            // second visit is dropped here when both sides yield the same key.
            HashSet<string> visitedPairs = new HashSet<string>();
            foreach (ElementId leftId in elementIds)
            {
                Element leftElement;
                try { leftElement = doc.GetElement(leftId); }
                catch { continue; }
                if (leftElement == null) continue;

                // Only MEP curves and family instances with an MEP model yield a connector
                // manager; other elements are passed over.
                ConnectorManager leftManager = GetConnectorManager(leftElement);
                if (leftManager == null) continue;

                ConnectorSet connectors;
                try { connectors = leftManager.Connectors; }
                catch { continue; }
                if (connectors == null) continue;

                foreach (Connector leftConnector in connectors)
                {
                    if (leftConnector == null) continue;

                    bool isConnected;
                    try { isConnected = leftConnector.IsConnected; }
                    catch { continue; }
                    // An unconnected connector has no partners, so no pair can start from it.
                    if (!isConnected) continue;

                    ConnectorSet refs;
                    try { refs = leftConnector.AllRefs; }
                    catch { continue; }
                    if (refs == null) continue;

                    foreach (Connector rightConnector in refs)
                    {
                        if (rightConnector == null) continue;

                        Element rightElement;
                        try
                        {
                            // Reference connectors are skipped so that only physical connections
                            // form pairs.
                            if (rightConnector.ConnectorType == ConnectorType.Reference) continue;
                            rightElement = rightConnector.Owner;
                        }
                        catch { continue; }

                        // AllRefs can include system connectors; their owners are MEPSystem
                        // elements and are skipped.
                        if (rightElement == null || rightElement is MEPSystem) continue;

                        long rightIdValue;
                        try { rightIdValue = ElementSelection.ToIdValue(rightElement.Id); }
                        catch { continue; }

                        // Self-links are skipped, and the far end must also be in the selection
                        // for a pair to be recorded.
                        if (rightIdValue == ElementSelection.ToIdValue(leftElement.Id)) continue;
                        if (!selectedIds.Contains(rightIdValue)) continue;

                        XYZ origin;
                        // The position is the left connector's origin in output coordinates. If it
                        // cannot be read, the pair is still kept at the zero point.
                        try { origin = sourceToOutput.OfPoint(leftConnector.Origin); }
                        catch { origin = XYZ.Zero; }

                        ConnectionPair pair = new ConnectionPair
                        {
                            FromConnector = ReadEndpoint(leftElement, leftConnector),
                            ToConnector = ReadEndpoint(rightElement, rightConnector),
                            Location = origin
                        };

                        // The reverse visit is deduplicated only if its left connector's origin
                        // rounds to the same grid cell as the first visit's.
                        string pairKey = pair.PairKey();
                        if (!visitedPairs.Add(pairKey)) continue;

                        // Example: diameters of 0.5 ft and 0.499 ft differ by 0.001 ft, which is
                        // within the tolerance, so they match.
                        pair.DiametersMatch = Math.Abs(pair.FromConnector.Diameter - pair.ToConnector.Diameter) <= CONNECTED_GAP_TOLERANCE_FT;
                        pair.LabelsMatch = EndpointPositionsMatch(pair.FromConnector, pair.ToConnector);
                        pairs.Add(pair);
                    }
                }
            }

            return pairs;
        }

        /// <summary>
        /// Classifies each source pair against the existing pairs by translating its two owner ids
        /// through sourceToExistingIdMap. A pair is unmapped when either end lacks a mapping and
        /// new when the mapped ids have no existing pair. Otherwise it is matched, with messages
        /// for diameter and identifier changes. A null sourcePairs gives an empty summary; null
        /// existing pairs or a null map are treated as empty.
        /// </summary>
        public static ConnectionSummary BuildReport(
            List<ConnectionPair> sourcePairs,
            List<ConnectionPair> existingPairs,
            IEnumerable<KeyValuePair<ElementId, ElementId>> sourceToExistingIdMap)
        {
            ConnectionSummary summary = new ConnectionSummary();
            if (sourcePairs == null) return summary;

            summary.SourceCount = sourcePairs.Count;
            summary.ExistingCount = existingPairs?.Count ?? 0;

            // A later entry with the same source id overwrites an earlier one. Entries that fail
            // conversion are dropped.
            Dictionary<long, long> sourceToExistingLongMap = new Dictionary<long, long>();
            if (sourceToExistingIdMap != null)
            {
                foreach (KeyValuePair<ElementId, ElementId> pair in sourceToExistingIdMap)
                {
                    try { sourceToExistingLongMap[ElementSelection.ToIdValue(pair.Key)] = ElementSelection.ToIdValue(pair.Value); }
                    catch { }
                }
            }

            // Existing pairs are keyed by owner ids only, without location, and the first pair per
            // element pair wins. Several existing connections between the same two elements
            // therefore collapse to one.
            Dictionary<string, ConnectionPair> existingByPair = new Dictionary<string, ConnectionPair>();
            if (existingPairs != null)
            {
                foreach (ConnectionPair existing in existingPairs)
                {
                    string existingPairKey = MakePairKey(existing.FromConnector.GetOwnerKey(), existing.ToConnector.GetOwnerKey());
                    if (!existingByPair.ContainsKey(existingPairKey)) existingByPair[existingPairKey] = existing;
                }
            }

            foreach (ConnectionPair sourcePair in sourcePairs)
            {
                // Size labels and identifiers are copied from the source pair, and the location is
                // converted to mm.
                ConnectionRecord record = new ConnectionRecord
                {
                    FromElementId = sourcePair.FromConnector.GetOwnerKey(),
                    ToElementId = sourcePair.ToConnector.GetOwnerKey(),
                    FromCategory = sourcePair.FromConnector.Category,
                    ToCategory = sourcePair.ToConnector.Category,
                    FromFamily = sourcePair.FromConnector.TypeLabel,
                    ToFamily = sourcePair.ToConnector.TypeLabel,
                    FromSize = sourcePair.FromConnector.SizeLabel,
                    ToSize = sourcePair.ToConnector.SizeLabel,
                    FromLabel = sourcePair.FromConnector.Identifier,
                    ToLabel = sourcePair.ToConnector.Identifier,
                    LocationXMm = sourcePair.Location.X * MM_PER_FOOT,
                    LocationYMm = sourcePair.Location.Y * MM_PER_FOOT,
                    LocationZMm = sourcePair.Location.Z * MM_PER_FOOT,
                    DiameterDifference = sourcePair.DiameterDifference()
                };

                long mappedFrom;
                long mappedTo;
                bool hasFromMapping = sourceToExistingLongMap.TryGetValue(sourcePair.FromConnector.GetOwnerKey(), out mappedFrom);
                bool hasToMapping = sourceToExistingLongMap.TryGetValue(sourcePair.ToConnector.GetOwnerKey(), out mappedTo);
                // The message suffix tells which end lacked a mapping: both ends, the from end, or
                // the to end.
                if (!hasFromMapping || !hasToMapping)
                {
                    record.Status = StringTable.GetCachedString2368();
                    record.StatusMessage = StringTable.GetCachedString2369() + ((!hasFromMapping && !hasToMapping) ? StringTable.GetCachedString2372() : !hasFromMapping ? StringTable.GetCachedString2371() : StringTable.GetCachedString2370());
                    summary.UnmappedCount++;
                    summary.Records.Add(record);
                    continue;
                }

                record.FromConnectedId = mappedFrom;
                record.ToConnectedId = mappedTo;

                ConnectionPair existingPair;
                // MakePairKey sorts the ids, so an existing pair stored in the opposite direction
                // still matches.
                if (!existingByPair.TryGetValue(MakePairKey(mappedFrom, mappedTo), out existingPair))
                {
                    record.Status = StringTable.GetCachedString2373();
                    record.StatusMessage = StringTable.GetCachedString2374();
                    summary.NewRecords.Add(record);
                    summary.Records.Add(record);
                    continue;
                }

                record.Status = StringTable.GetCachedString2375();
                record.ExistingFromSize = existingPair.FromConnector.SizeLabel;
                record.ExistingToSize = existingPair.ToConnector.SizeLabel;
                record.ExistingFromLabel = existingPair.FromConnector.Identifier;
                record.ExistingToLabel = existingPair.ToConnector.Identifier;
                record.ExistingDiameterDifference = existingPair.DiameterDifference();

                // If the existing pair's diameters mismatch and the source pair's match, the
                // record counts as upgraded. If both mismatch, only DiameterChangedCount grows. If
                // the existing pair already matched, no diameter message is added.
                if (!existingPair.DiametersMatch)
                {
                    if (sourcePair.DiametersMatch)
                    {
                        record.StatusMessage = StringTable.GetCachedString2376();
                        summary.UpgradedRecords.Add(record);
                    }
                    else
                    {
                        record.StatusMessage = StringTable.GetCachedString2377();
                        summary.DiameterChangedCount++;
                    }
                }

                // A gained identifier match appends to any diameter message, or stands alone when
                // none was set.
                if (!existingPair.LabelsMatch && sourcePair.LabelsMatch)
                {
                    record.StatusMessage = string.IsNullOrEmpty(record.StatusMessage) ? StringTable.GetCachedString2379() : record.StatusMessage + StringTable.GetCachedString2378();
                    summary.AlignmentGainedRecords.Add(record);
                }

                // A matched pair with no change gets a default message.
                if (string.IsNullOrEmpty(record.StatusMessage)) record.StatusMessage = StringTable.GetCachedString2117();
                summary.Records.Add(record);
            }

            return summary;
        }

        /// <summary>
        /// Same lookup as ConnectorHelpers.GetConnectorManager but without the FabricationPart
        /// case. Any exception, or an element of another kind, gives null.
        /// </summary>
        private static ConnectorManager GetConnectorManager(Element element)
        {
            try
            {
                MEPCurve mepCurve = element as MEPCurve;
                if (mepCurve != null) return mepCurve.ConnectorManager;

                FamilyInstance familyInstance = element as FamilyInstance;
                if (familyInstance != null)
                {
                    MEPModel mepModel = familyInstance.MEPModel;
                    if (mepModel != null) return mepModel.ConnectorManager;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Each read sits in its own try, so one failing parameter leaves the rest of the snapshot
        /// usable.
        /// </summary>
        private static ConnectorInfo ReadEndpoint(Element element, Connector connector)
        {
            ConnectorInfo snapshot = new ConnectorInfo { OwnerId = element.Id };

            try { snapshot.Category = (element.Category != null) ? element.Category.Name : StringTable.cv(); } catch { }
            try
            {
                ElementType elementType = element.Document.GetElement(element.GetTypeId()) as ElementType;
                // The type label is the family name and the type name joined by a separator from
                // StringTable.
                if (elementType != null) snapshot.TypeLabel = elementType.FamilyName + StringTable.CachedString983() + elementType.Name;
            }
            catch { }

            try { snapshot.WorksetName = element.Document.GetWorksetTable().GetWorkset(element.WorksetId).Name; }
            catch { }

            try
            {
                // Pipe diameter is tried first, then the generic curve diameter.
                // ReadDoubleParameter returns 0 for missing values, which triggers the fallback.
                double diameter = ReadDoubleParameter(element, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (diameter <= 0) diameter = ReadDoubleParameter(element, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);

                double width = ReadDoubleParameter(element, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                double height = ReadDoubleParameter(element, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);

                // A round size wins over a rectangular one, and a rectangular section needs both
                // width and height positive. Example: width 0.5 ft and height 0.3333 ft give
                // NominalSize 0.5 and a label built from the rounded values 152 and 102.
                if (diameter > 0)
                {
                    snapshot.NominalSize = diameter;
                    snapshot.SizeLabel = FormatFeetAsMm(diameter);
                }
                else if (width > 0 && height > 0)
                {
                    snapshot.NominalSize = Math.Max(width, height);
                    snapshot.SizeLabel = FormatFeetAsMm(width) + StringTable.GetStringAt1477() + FormatFeetAsMm(height);
                }
            }
            catch { }

            try
            {
                // Round connectors use twice the radius, and rectangular and oval connectors use
                // the larger side. Other shapes leave Diameter at 0.
                switch (connector.Shape)
                {
                    case ConnectorProfileType.Round:
                        snapshot.Diameter = connector.Radius * 2.0;
                        break;
                    case ConnectorProfileType.Rectangular:
                    case ConnectorProfileType.Oval:
                        snapshot.Diameter = Math.Max(connector.Width, connector.Height);
                        break;
                }
            }
            catch { }

            // Connector diameter falls back to the parameter size, and the size label falls back
            // to the connector diameter, so either source can fill both values.
            if (snapshot.Diameter <= 0) snapshot.Diameter = snapshot.NominalSize;
            if (string.IsNullOrEmpty(snapshot.SizeLabel) && snapshot.Diameter > 0) snapshot.SizeLabel = FormatFeetAsMm(snapshot.Diameter);

            try
            {
                Parameter identifier = element.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
                if (identifier != null && identifier.HasValue) snapshot.Identifier = identifier.AsString() ?? StringTable.cv();
            }
            catch { }

            try
            {
                Parameter altIdentifier = element.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                if (altIdentifier != null && altIdentifier.HasValue) snapshot.AltIdentifier = altIdentifier.AsString() ?? StringTable.cv();
            }
            catch { }

            // System name is preferred; classification fills Identifier only when the name is
            // missing or empty.
            if (string.IsNullOrEmpty(snapshot.Identifier)) snapshot.Identifier = snapshot.AltIdentifier;

            return snapshot;
        }

        /// <summary>
        /// Returns 0 for missing, empty or non-double parameters and on any exception; callers
        /// treat 0 as no size.
        /// </summary>
        private static double ReadDoubleParameter(Element element, BuiltInParameter parameterId)
        {
            try
            {
                Parameter parameter = element.get_Parameter(parameterId);
                if (parameter == null || !parameter.HasValue || parameter.StorageType != StorageType.Double) return 0;
                return parameter.AsDouble();
            }
            catch { return 0; }
        }

        /// <summary>
        /// A blank identifier on either side counts as a match, so missing data never marks a pair
        /// as mismatched. Otherwise the comparison is trimmed and case-insensitive; for example, '
        /// Supply ' equals 'supply'.
        /// </summary>
        private static bool EndpointPositionsMatch(ConnectorInfo left, ConnectorInfo right)
        {
            if (string.IsNullOrWhiteSpace(left.Identifier) || string.IsNullOrWhiteSpace(right.Identifier)) return true;
            return string.Equals(left.Identifier.Trim(), right.Identifier.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string FormatFeetAsMm(double feet)
        {
            // Rounds to whole mm before formatting; for example, 0.25 ft gives 76.2, which rounds
            // to 76.
            return Math.Round(feet * MM_PER_FOOT, 0).ToString(StringTable.StringAt659(), CultureInfo.InvariantCulture);
        }

        private static string MakePairKey(long idA, long idB)
        {
            // Puts the smaller id first, so (7, 3) and (3, 7) give the same key.
            return idA < idB ? idA + StringTable.CachedString771() + idB : idB + StringTable.CachedString771() + idA;
        }

        private static string FormatPosition(XYZ point)
        {
            try
            {
                // Each coordinate becomes a count of grid steps; for example, X = 1.23456 ft gives
                // 12345.6, which rounds to 12346.
                long x = (long)Math.Round(point.X / POSITION_TOLERANCE_FT);
                long y = (long)Math.Round(point.Y / POSITION_TOLERANCE_FT);
                long z = (long)Math.Round(point.Z / POSITION_TOLERANCE_FT);
                return x + StringTable.CachedString990() + y + StringTable.CachedString990() + z;
            }
            catch { return StringTable.GetCachedString2380(); }
        }
    }
}
