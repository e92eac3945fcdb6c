/*
 * Compares a set of elements in a current Revit document against a set in a base document, and
 * summarises what was added, moved, resized, removed or changed in parameters. CompareDocuments
 * first snapshots each base element's location and buckets it in a 100 mm grid. MatchElements then
 * carries each current element into base coordinates with the given transform and pairs it with at
 * most one base element through passes that get looser in turn. Each matched pair is measured and
 * tallied into a ComparisonReport; unmatched current elements count as added, and leftover base
 * elements are listed as removed. The shared usedIds set and matches dictionary run through every
 * matching pass, so the order of the passes decides which pairing wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;

namespace CadWallImport;

public static class ElementComparer
{
	/// <summary>
	/// Accumulates the counts, maxima and capped text lists built up during one CompareDocuments
	/// call. Distances kept in it are in millimetres, except MaxDistance, which is in metres.
	/// </summary>
	public class ComparisonReport
	{
		public int ProcessedCount { get; set; }

		public int UnchangedCount { get; set; }

		public int MovedCount { get; set; }

		public int AddedCount { get; set; }

		/// <summary>
		/// Counts matched elements whose curve length changed by more than LengthChangeLimitMm.
		/// These elements are not also counted as moved or unchanged.
		/// </summary>
		public int LargeMoveCount { get; set; }

		public double MaxLargeMove { get; set; }

		public int NoLocationCount { get; set; }

		public int UnmatchedCount { get; set; }

		public List<ElementId> RemovedIds { get; } = new List<ElementId>();

		/// <summary>
		/// Removed base elements with no current element within one metre of their location, filled
		/// by CollectRemovedElements.
		/// </summary>
		public List<ElementId> PendingIds { get; } = new List<ElementId>();

		/// <summary>
		/// Largest gap in metres among PendingIds. It is set to just under 1 when none of the
		/// neighbouring metre cells held a point.
		/// </summary>
		public double MaxDistance { get; set; }

		public List<ElementRecord> Records { get; } = new List<ElementRecord>();

		public double MaxAlongRun { get; set; }

		public double MaxMoveDistance { get; set; }

		public double MaxVerticalShift { get; set; }

		/// <summary>
		/// Counts matched pairs whose curve directions point opposite ways, as reported by
		/// MeasureDistances.
		/// </summary>
		public int SlopeChangedCount { get; set; }

		public double MaxSlopeDifference { get; set; }

		public int SlopeSignCount { get; set; }

		public int ParamChangedCount { get; set; }

		public int LabelChangedCount { get; set; }

		public double MaxParamDifference { get; set; }

		public List<string> ParameterLog { get; } = new List<string>();

		public List<string> TopMessages { get; } = new List<string>();

		/// <summary>
		/// Pairs of score and text collected per element. Only the 20 highest end up in
		/// TopMessages, and the list is cleared before the report is returned.
		/// </summary>
		internal List<KeyValuePair<double, string>> ScoredMessages { get; } = new List<KeyValuePair<double, string>>();

		public Dictionary<string, int> ParameterNameCounts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		public Dictionary<string, int> MovedCategoryCounts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		public Dictionary<string, int> LargeMoveCategoryCounts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		public List<string> LargeMoveLines { get; } = new List<string>();

		public List<ElementId> AddedElementIds { get; } = new List<ElementId>();

		public List<string> MovedLines { get; } = new List<string>();

		public List<string> SlopeLines { get; } = new List<string>();

		/// <summary>
		/// Set from the compareParameters argument, so IsSlopeConsistent only checks logged
		/// parameter changes when parameters were compared.
		/// </summary>
		public bool SignFlipped { get; set; }

		public int ComparedCount { get; set; }

		public int ParameterLogCount { get; set; }

		public int ElementsWithParamChanges { get; set; }

		public Dictionary<string, int> ParameterChangeTallies { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		public List<string> ParameterLines { get; } = new List<string>();

		/// <summary>
		/// True when nothing was added, moved or length-changed. A report returned early because of
		/// null inputs is empty as well.
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				if (AddedCount == 0 && MovedCount == 0)
				{
					return LargeMoveCount == 0;
				}
				return false;
			}
		}

		public bool IsSlopeConsistent
		{
			get
			{
				if (SignFlipped)
				{
					return ParameterLogCount == 0;
				}
				return true;
			}
		}

		public bool IsUnchanged
		{
			get
			{
				if (IsEmpty)
				{
					return IsSlopeConsistent;
				}
				return false;
			}
		}
	}

	/// <summary>
	/// One row per processed current element, in millimetres unless stated. MinDistance, AngleDelta
	/// and MaxDistance hold the distance, same-direction distance and length change from
	/// MeasureDistances, and StartZDelta and OtherZDelta hold curve lengths.
	/// </summary>
	public class ElementRecord
	{
		public long ElementKey { get; set; }

		public long TypeKey { get; set; }

		public string CategoryName { get; set; } = StringTable.cv();

		public string FamilyTypeName { get; set; } = StringTable.cv();

		public string ChangeKind { get; set; } = StringTable.cv();

		public bool IsCurveBased { get; set; }

		public double StartX { get; set; }

		public double StartY { get; set; }

		public double StartZ { get; set; }

		public double EndX { get; set; }

		public double EndY { get; set; }

		public double EndZ { get; set; }

		public double OtherStartX { get; set; }

		public double OtherStartY { get; set; }

		public double OtherStartZ { get; set; }

		public double OtherEndX { get; set; }

		public double OtherEndY { get; set; }

		public double OtherEndZ { get; set; }

		public double StartZDelta { get; set; }

		public double OtherZDelta { get; set; }

		public double MaxDistance { get; set; }

		public double MinDistance { get; set; }

		public double AngleDelta { get; set; }

		public bool IsReversed { get; set; }

		public double VerticalOffset { get; set; }

		public double DistanceAlongAxis { get; set; }

		public double HeightDelta { get; set; }

		public bool HasSlopeChange { get; set; }

		public bool IsVerticalFlip { get; set; }

		public double TransformedX { get; set; }

		public double TransformedY { get; set; }

		public double TransformedZ { get; set; }

		/// <summary>
		/// Set only when an output transform was supplied and could be applied. The Transformed
		/// coordinates are then in metres.
		/// </summary>
		public bool HasTransform { get; set; }
	}

	/// <summary>
	/// Location of one element, with CategoryKey used to restrict candidates to the same category.
	/// Bounds is filled only for base snapshots, which makes only base elements usable in the
	/// bounding-box pass.
	/// </summary>
	private class ElementSnapshot
	{
		public ElementId Id;

		public XYZ Center;

		public long CategoryKey;

		public XYZ Bounds;
	}

	private class MatchResult
	{
		public ElementSnapshot Candidate;

		/// <summary>
		/// Distance in internal feet between the paired points used by the pass that made the
		/// match.
		/// </summary>
		public double Distance;
	}

	private class PlacementInfo
	{
		public XYZ Origin;

		public XYZ EndPoint;

		public bool IsCurve;

		/// <summary>
		/// Straight distance between the curve endpoints, not arc length. It is zero for point
		/// placements.
		/// </summary>
		public double Length
		{
			get
			{
				if (!IsCurve || Origin == null || EndPoint == null)
				{
					return 0.0;
				}
				return Origin.DistanceTo(EndPoint);
			}
		}
	}

	public const double UnitScale = 1.0;

	/// <summary>
	/// Lengths are in Revit internal feet: this is 1/304.8 ft. Matched elements within it count as
	/// unchanged, and it is also the first matching pass's tolerance.
	/// </summary>
	private const double OneMillimeter = 0.0032808398950131233;

	private const double FiftyMillimeters = 0.16404199475065617;

	/// <summary>
	/// Grid cell edge of 100 mm. All grid-based passes search only the 27 cells around a point,
	/// which covers their tolerances of at most 50 mm.
	/// </summary>
	private const double CellSize = 0.32808398950131235;

	private const double LengthChangeLimitMm = 2.0;

	/// <summary>
	/// Compared in CompareParameters even though they are built-in, because the later loop skips
	/// built-in parameters.
	/// </summary>
	private static readonly BuiltInParameter[] TypeParameters = new BuiltInParameter[2]
	{
		BuiltInParameter.ELEM_FAMILY_PARAM,
		BuiltInParameter.ELEM_TYPE_PARAM
	};

	/// <summary>
	/// Size parameters checked by CompareSizeAndType. Only those stored as doubles on both elements
	/// take part.
	/// </summary>
	private static readonly BuiltInParameter[] SizeParameters = new BuiltInParameter[16]
	{
		BuiltInParameter.DOOR_WIDTH,
		BuiltInParameter.DOOR_HEIGHT,
		BuiltInParameter.WINDOW_WIDTH,
		BuiltInParameter.WINDOW_HEIGHT,
		BuiltInParameter.STRUCTURAL_SECTION_SHAPE,
		BuiltInParameter.STRUCTURAL_SECTION_SHAPE_NAME,
		BuiltInParameter.RECT_WIDTH,
		BuiltInParameter.RECT_HEIGHT,
		BuiltInParameter.STRUCTURAL_SECTION_AREA,
		BuiltInParameter.STRUCTURAL_SECTION_PERIMETER,
		BuiltInParameter.STRUCTURAL_SECTION_OUTER_WIDTH,
		BuiltInParameter.STRUCTURAL_SECTION_OUTER_HEIGHT,
		BuiltInParameter.STRUCTURAL_SECTION_INNER_WIDTH,
		BuiltInParameter.STRUCTURAL_SECTION_INNER_HEIGHT,
		BuiltInParameter.PIPE_OUTER_DIAMETER,
		BuiltInParameter.RBS_CURVEDRIVEN_DEFAULTVALUE_BUILTIN_PARAM
	};

	private const double HalfMillimeter = 0.0016404199475065617;

	private const double OneMeter = 3.280839895013123;

	/// <summary>
	/// Bounding-box centres within 300 mm may pair in MatchByBounds.
	/// </summary>
	private const double BoundsTolerance = 0.9842519685039369;

	/// <summary>
	/// Builds the report in a fixed order: snapshots, grid, all matching passes, per-element
	/// measurement, and last the removed-element scan, which needs the final usedIds. With
	/// collectRecords set, one ElementRecord is added per located current element; outputTransform
	/// only affects those records.
	/// </summary>
	public static ComparisonReport CompareDocuments(Document baseDocument, ICollection<ElementId> baseIds, Document currentDocument, ICollection<ElementId> currentIds, Transform transform, bool compareParameters, bool collectRecords = false, Transform outputTransform = null)
	{
		ComparisonReport report = new ComparisonReport();
		report.SignFlipped = compareParameters;
		if (baseDocument == null || currentDocument == null || currentIds == null || baseIds == null)
		{
			return report;
		}
		// A null transform means current coordinates are already in the base document's frame.
		Transform toBase = transform ?? Transform.Identity;
		Dictionary<ElementId, ElementSnapshot> snapshots = CaptureSnapshots(baseDocument, baseIds);
		Dictionary<string, List<ElementSnapshot>> grid = BuildGrid(snapshots);
		HashSet<ElementId> usedIds = new HashSet<ElementId>();
		// Matching finishes before any measuring, so each element's result below depends on the
		// matches of all other elements.
		Dictionary<ElementId, MatchResult> matches = MatchElements(currentDocument, currentIds, grid, toBase, usedIds);
		foreach (ElementId id in currentIds)
		{
			Element element;
			try
			{
				element = currentDocument.GetElement(id);
			}
			catch
			{
				// Ids that fail to resolve are skipped without being counted as processed.
				continue;
			}
			if (element == null)
			{
				continue;
			}
			report.ProcessedCount++;
			XYZ location = GetLocationPoint(element);
			if (location == null)
			{
				report.NoLocationCount++;
				// Elements without any placement, not even a bounding box, are neither matched nor
				// counted as added.
				continue;
			}
			matches.TryGetValue(id, out MatchResult match);
			ElementSnapshot matched = match?.Candidate;
			double matchDistance = match?.Distance ?? double.MaxValue;
			// No base partner from any pass: the element counts as added. Its record has no
			// previous placement and a TypeKey of 0.
			if (matched == null)
			{
				report.AddedCount++;
				report.AddedElementIds.Add(id);
				TallyElement(element, id, report.ParameterNameCounts, report.LargeMoveLines, null);
				if (collectRecords)
				{
					report.Records.Add(CreateRecord(element, id, TransformPlacement(GetPlacement(element), toBase), null, null, StringTable.CachedString971(), outputTransform));
				}
				continue;
			}
			Element baseElement = null;
			try
			{
				baseElement = baseDocument.GetElement(matched.Id);
			}
			catch
			{
			}
			// The current placement is moved into base coordinates; the base placement is used as
			// stored, so both sides share one frame.
			PlacementInfo current = TransformPlacement(GetPlacement(element), toBase);
			PlacementInfo previous = GetPlacement(baseElement);
			MeasureDistances(current, previous, out double distance, out double lengthChange, out double maxDistance, out bool reversed);
			// MeasureDistances returns MaxValue when either placement is missing, for example when
			// the base element could not be read. The distance from the matching pass is used
			// instead.
			if (distance == double.MaxValue)
			{
				distance = matchDistance;
			}
			double distanceMm = distance * 304.8;
			double lengthChangeMm = lengthChange * 304.8;
			// Length change wins over position. A curve 3 mm shorter that sits in place is classed
			// by the length branch, not as unchanged. The same order is used for the counters
			// below.
			string changeKind = ((lengthChangeMm > LengthChangeLimitMm) ? StringTable.CachedString974() : ((distance <= OneMillimeter) ? StringTable.CachedString973() : StringTable.CachedString972()));
			report.MaxMoveDistance = Math.Max(report.MaxMoveDistance, distanceMm);
			report.MaxVerticalShift = Math.Max(report.MaxVerticalShift, maxDistance * 304.8);
			if (reversed)
			{
				report.SlopeChangedCount++;
			}
			CompareSlopes(current, previous, reversed, out double slopeDifference, out bool signFlipped);
			report.MaxSlopeDifference = Math.Max(report.MaxSlopeDifference, slopeDifference);
			if (signFlipped)
			{
				report.SlopeSignCount++;
			}
			// Scores and maybe queues a line for TopMessages. This happens for every matched
			// element, whatever its class.
			AddScoredMessage(report, element, id, distanceMm, maxDistance * 304.8, lengthChangeMm, reversed);
			CompareSizeAndType(report, element, baseElement, id);
			if (collectRecords)
			{
				report.Records.Add(CreateRecord(element, id, current, previous, matched.Id, changeKind, outputTransform));
			}
			if (lengthChangeMm > LengthChangeLimitMm)
			{
				report.LargeMoveCount++;
				report.MaxLargeMove = Math.Max(report.MaxLargeMove, lengthChangeMm);
				// Length-changed elements are tallied into LargeMoveCategoryCounts, and their
				// lines go to SlopeLines.
				TallyElement(element, id, report.LargeMoveCategoryCounts, report.SlopeLines, StringTable.CachedString975() + lengthChangeMm.ToString(StringTable.CachedString955()) + StringTable.StringAt644());
			}
			else if (distance <= OneMillimeter)
			{
				report.UnchangedCount++;
			}
			else
			{
				report.MovedCount++;
				report.MaxAlongRun = Math.Max(report.MaxAlongRun, distanceMm);
				TallyElement(element, id, report.MovedCategoryCounts, report.MovedLines, distanceMm.ToString(StringTable.CachedString976()) + StringTable.CachedString977());
			}
			if (compareParameters && baseElement != null)
			{
				CompareParameters(element, baseElement, report);
			}
		}
		// Base elements left unclaimed by every pass. Clamped so the count cannot go below zero.
		report.UnmatchedCount = Math.Max(0, snapshots.Count - usedIds.Count);
		CollectRemovedElements(currentDocument, currentIds, snapshots, usedIds, toBase, report);
		foreach (KeyValuePair<double, string> entry in report.ScoredMessages.OrderByDescending((KeyValuePair<double, string> pair) => pair.Key).Take(20))
		{
			report.TopMessages.Add(entry.Value);
		}
		report.ScoredMessages.Clear();
		return report;
	}

	/// <summary>
	/// Lists every unclaimed base element in RemovedIds. Those with no current element within one
	/// metre of their location are also added to PendingIds. Any exception stops the scan silently
	/// and keeps what was added so far.
	/// </summary>
	private static void CollectRemovedElements(Document document, ICollection<ElementId> currentIds, Dictionary<ElementId, ElementSnapshot> snapshots, HashSet<ElementId> usedIds, Transform transform, ComparisonReport report)
	{
		try
		{
			List<KeyValuePair<ElementId, ElementSnapshot>> unmatched = snapshots.Where((KeyValuePair<ElementId, ElementSnapshot> kv) => !usedIds.Contains(kv.Key)).ToList();
			if (unmatched.Count == 0)
			{
				return;
			}
			foreach (KeyValuePair<ElementId, ElementSnapshot> entry in unmatched)
			{
				report.RemovedIds.Add(entry.Key);
			}
			// Current locations bucketed in one-metre cells in base coordinates. Any point within
			// one metre of a centre lies in that centre's cell or one of the 26 around it, so the
			// 3×3×3 search below finds it.
			Dictionary<string, List<XYZ>> cells = new Dictionary<string, List<XYZ>>(StringComparer.Ordinal);
			foreach (ElementId id in currentIds)
			{
				Element element;
				try
				{
					element = document.GetElement(id);
				}
				catch
				{
					continue;
				}
				if (element == null)
				{
					continue;
				}
				XYZ location = GetLocationPoint(element);
				if (location != null)
				{
					XYZ point = transform.OfPoint(location);
					string key = GetMeterCellKey(point);
					if (!cells.TryGetValue(key, out List<XYZ> points))
					{
						cells[key] = points = new List<XYZ>();
					}
					points.Add(point);
				}
			}
			if (cells.Count == 0)
			{
				return;
			}
			foreach (KeyValuePair<ElementId, ElementSnapshot> entry in unmatched)
			{
				XYZ center = entry.Value?.Center;
				if (center == null)
				{
					continue;
				}
				double nearest = double.MaxValue;
				for (int i = -1; i <= 1; i++)
				{
					for (int j = -1; j <= 1; j++)
					{
						for (int k = -1; k <= 1; k++)
						{
							if (!cells.TryGetValue(GetMeterCellKey(center, i, j, k), out List<XYZ> points))
							{
								continue;
							}
							foreach (XYZ point in points)
							{
								nearest = Math.Min(nearest, center.DistanceTo(point));
							}
						}
					}
				}
				// Written as a negation so that nearest still at MaxValue, with no neighbour
				// found, also lands in PendingIds.
				if (!(nearest <= OneMeter))
				{
					report.PendingIds.Add(entry.Key);
					// Converts feet to metres for MaxDistance.
					double distance = ((nearest == double.MaxValue) ? 0.9999999999999999 : (nearest * 0.3048));
					report.MaxDistance = Math.Max(report.MaxDistance, distance);
				}
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Compares the vertical drop from start to end of two curves, in millimetres. When the curves
	/// run opposite ways, the base drop is negated so both are measured in the same direction. For
	/// example, current drop 50 and base drop −50, not reversed, give a difference of 100 and a
	/// sign flip; the same pair marked reversed gives 0 and no flip.
	/// </summary>
	private static void CompareSlopes(PlacementInfo current, PlacementInfo previous, bool reversed, out double slopeDifference, out bool signFlipped)
	{
		slopeDifference = 0.0;
		signFlipped = false;
		if (current == null || previous == null || !current.IsCurve || !previous.IsCurve)
		{
			return;
		}
		if (current.Origin == null || current.EndPoint == null || previous.Origin == null || previous.EndPoint == null)
		{
			return;
		}
		double currentRise = (current.Origin.Z - current.EndPoint.Z) * 304.8;
		double previousRise = (previous.Origin.Z - previous.EndPoint.Z) * 304.8;
		if (reversed)
		{
			previousRise = 0.0 - previousRise;
		}
		slopeDifference = Math.Abs(currentRise - previousRise);
		// Both drops must exceed 1 mm, so near-level curves whose tiny drop changes sign are not
		// flagged.
		signFlipped = Math.Abs(currentRise) > 1.0 && Math.Abs(previousRise) > 1.0 && Math.Sign(currentRise) != Math.Sign(previousRise);
	}

	/// <summary>
	/// Score is the largest of the distance, same-direction distance and length change in
	/// millimetres. Elements scoring 5 mm or less get no message. For example, distance 2,
	/// maxDistance 40 and length change 0 score 40.
	/// </summary>
	private static void AddScoredMessage(ComparisonReport report, Element element, ElementId id, double distanceMm, double maxDistanceMm, double lengthChangeMm, bool reversed)
	{
		double score = Math.Max(distanceMm, Math.Max(maxDistanceMm, lengthChangeMm));
		if (score <= 5.0)
		{
			return;
		}
		string text = distanceMm.ToString(StringTable.CachedString976()) + StringTable.CachedString977();
		// The same-direction distance is added only when it exceeds the best-pairing distance by
		// more than 1 mm, as happens with a reversed or skewed curve.
		if (maxDistanceMm > distanceMm + 1.0)
		{
			text += StringTable.CachedString978() + maxDistanceMm.ToString(StringTable.CachedString976()) + StringTable.StringAt644();
		}
		if (lengthChangeMm > LengthChangeLimitMm)
		{
			text += StringTable.CachedString979() + lengthChangeMm.ToString(StringTable.CachedString976()) + StringTable.StringAt644();
		}
		if (reversed)
		{
			text += StringTable.CachedString980();
		}
		string category = StringTable.cv();
		try
		{
			category = element?.Category?.Name ?? StringTable.cv();
		}
		catch
		{
		}
		report.ScoredMessages.Add(new KeyValuePair<double, string>(score, category + StringTable.CachedString981() + ElementSelection.ToIdText(id) + StringTable.CachedString982() + text));
	}

	/// <summary>
	/// Copies both placements into millimetre fields and re-runs MeasureDistances and CompareSlopes
	/// for the pair. If the current or previous placement is missing, those derived fields stay
	/// zero.
	/// </summary>
	private static ElementRecord CreateRecord(Element element, ElementId id, PlacementInfo current, PlacementInfo previous, ElementId matchedId, string changeKind, Transform outputTransform = null)
	{
		ElementRecord record = new ElementRecord();
		record.ElementKey = ElementSelection.ToIdValue(id);
		// TypeKey stores the matched base element's id value, or 0 when nothing matched.
		record.TypeKey = ((matchedId == null) ? 0L : ElementSelection.ToIdValue(matchedId));
		record.ChangeKind = changeKind;
		record.IsCurveBased = current != null && current.IsCurve;
		try
		{
			record.CategoryName = element?.Category?.Name ?? StringTable.cv();
		}
		catch
		{
		}
		try
		{
			FamilyInstance familyInstance = element as FamilyInstance;
			if (familyInstance?.Symbol != null)
			{
				record.FamilyTypeName = familyInstance.Symbol.FamilyName + StringTable.CachedString983() + familyInstance.Symbol.Name;
			}
			else
			{
				record.FamilyTypeName = element?.Name ?? StringTable.cv();
			}
		}
		catch
		{
		}
		if (current?.Origin != null)
		{
			record.StartX = current.Origin.X * 304.8;
			record.StartY = current.Origin.Y * 304.8;
			record.StartZ = current.Origin.Z * 304.8;
			// For point placements the end equals the origin, so the end fields repeat the start
			// and the vertical drop is 0.
			XYZ end = current.EndPoint ?? current.Origin;
			record.EndX = end.X * 304.8;
			record.EndY = end.Y * 304.8;
			record.EndZ = end.Z * 304.8;
			record.StartZDelta = current.Length * 304.8;
			record.DistanceAlongAxis = (current.Origin.Z - end.Z) * 304.8;
			double planLength = Math.Sqrt((current.Origin.X - end.X) * (current.Origin.X - end.X) + (current.Origin.Y - end.Y) * (current.Origin.Y - end.Y));
			// True for curves whose vertical drop exceeds their plan length, i.e. steeper than
			// 45°. For example, a rise of 3 ft over 2 ft in plan gives true.
			record.HasSlopeChange = current.IsCurve && Math.Abs(current.Origin.Z - end.Z) > planLength;
		}
		if (previous?.Origin != null)
		{
			record.OtherStartX = previous.Origin.X * 304.8;
			record.OtherStartY = previous.Origin.Y * 304.8;
			record.OtherStartZ = previous.Origin.Z * 304.8;
			XYZ previousEnd = previous.EndPoint ?? previous.Origin;
			record.OtherEndX = previousEnd.X * 304.8;
			record.OtherEndY = previousEnd.Y * 304.8;
			record.OtherEndZ = previousEnd.Z * 304.8;
			record.OtherZDelta = previous.Length * 304.8;
			record.HeightDelta = (previous.Origin.Z - previousEnd.Z) * 304.8;
		}
		if (current != null && previous != null)
		{
			MeasureDistances(current, previous, out double distance, out double lengthChange, out double maxDistance, out bool reversed);
			// A MaxValue distance means a missing placement and is stored as 0 rather than scaled.
			record.MinDistance = ((distance == double.MaxValue) ? 0.0 : (distance * 304.8));
			record.AngleDelta = maxDistance * 304.8;
			record.MaxDistance = lengthChange * 304.8;
			record.IsReversed = reversed;
			CompareSlopes(current, previous, reversed, out double slopeDifference, out bool signFlipped);
			record.VerticalOffset = slopeDifference;
			record.IsVerticalFlip = signFlipped;
		}
		if (outputTransform != null)
		{
			// Prefers the base location, so the exported point stays put for moved elements. Added
			// elements fall back to their current location.
			XYZ origin = previous?.Origin ?? current?.Origin;
			if (origin != null)
			{
				try
				{
					XYZ transformed = outputTransform.OfPoint(origin);
					record.TransformedX = transformed.X * 0.3048;
					record.TransformedY = transformed.Y * 0.3048;
					record.TransformedZ = transformed.Z * 0.3048;
					record.HasTransform = true;
				}
				catch
				{
				}
			}
		}
		return record;
	}

	/// <summary>
	/// Records a size change when any listed double parameter differs by more than 0.5 mm, plus a
	/// type change when both type labels are non-empty and differ. Only the largest size difference
	/// is described.
	/// </summary>
	private static void CompareSizeAndType(ComparisonReport report, Element element, Element baseElement, ElementId id)
	{
		if (element == null || baseElement == null)
		{
			return;
		}
		try
		{
			string currentLabel = GetTypeLabel(element);
			string baseLabel = GetTypeLabel(baseElement);
			bool typeChanged = !string.IsNullOrEmpty(currentLabel) && !string.IsNullOrEmpty(baseLabel) && !string.Equals(currentLabel, baseLabel, StringComparison.Ordinal);
			double largest = 0.0;
			string sizeText = null;
			foreach (BuiltInParameter parameterId in SizeParameters)
			{
				Parameter current = element.get_Parameter(parameterId);
				Parameter previous = baseElement.get_Parameter(parameterId);
				if (current == null || previous == null || current.StorageType != StorageType.Double || previous.StorageType != StorageType.Double || !current.HasValue || !previous.HasValue)
				{
					continue;
				}
				double difference = Math.Abs(current.AsDouble() - previous.AsDouble());
				if (!(difference <= HalfMillimeter) && difference * 304.8 > largest)
				{
					largest = difference * 304.8;
					sizeText = (current.AsDouble() * 304.8).ToString(StringTable.CachedString955()) + StringTable.CachedString984() + (previous.AsDouble() * 304.8).ToString(StringTable.CachedString955()) + StringTable.CachedString985();
				}
			}
			// Neither change found, so nothing is counted or logged.
			if (largest <= 0.0 && !typeChanged)
			{
				return;
			}
			if (largest > 0.0)
			{
				report.ParamChangedCount++;
				report.MaxParamDifference = Math.Max(report.MaxParamDifference, largest);
			}
			if (typeChanged)
			{
				report.LabelChangedCount++;
			}
			// Counters above are always updated; only the text log is capped at 20 lines.
			if (report.ParameterLog.Count >= 20)
			{
				return;
			}
			string category = StringTable.cv();
			try
			{
				category = element.Category?.Name ?? StringTable.cv();
			}
			catch
			{
			}
			report.ParameterLog.Add(category + StringTable.CachedString981() + ElementSelection.ToIdText(id) + StringTable.CachedString982() + (sizeText ?? StringTable.CachedString986()) + (typeChanged ? (StringTable.CachedString987() + currentLabel + StringTable.CachedString988() + baseLabel + StringTable.CachedString989()) : StringTable.cv()));
		}
		catch
		{
		}
	}

	/// <summary>
	/// Family instances give family and type names joined by a separator. Other elements give their
	/// element type's name. A failed lookup returns the same fallback string as an element without
	/// a type.
	/// </summary>
	private static string GetTypeLabel(Element element)
	{
		try
		{
			if (element is FamilyInstance { Symbol: not null } familyInstance)
			{
				return familyInstance.Symbol.FamilyName + StringTable.CachedString983() + familyInstance.Symbol.Name;
			}
			return (element.Document.GetElement(element.GetTypeId()) is ElementType elementType) ? elementType.Name : StringTable.cv();
		}
		catch
		{
			return StringTable.cv();
		}
	}

	/// <summary>
	/// Cell key on a one-metre grid, used only by CollectRemovedElements; offsets select a
	/// neighbouring cell. Its separator differs from GetCellKey's, and the two key sets are never
	/// mixed.
	/// </summary>
	private static string GetMeterCellKey(XYZ point, int offsetX = 0, int offsetY = 0, int offsetZ = 0)
	{
		return ((int)Math.Floor(point.X / OneMeter) + offsetX).ToString() + StringTable.CachedString771() + ((int)Math.Floor(point.Y / OneMeter) + offsetY).ToString() + StringTable.CachedString771() + ((int)Math.Floor(point.Z / OneMeter) + offsetZ).ToString();
	}

	/// <summary>
	/// Base elements are read in their own frame, so bounds use the identity transform. Elements
	/// that fail to read or have no placement are left out and can never be matched.
	/// </summary>
	private static Dictionary<ElementId, ElementSnapshot> CaptureSnapshots(Document document, ICollection<ElementId> ids)
	{
		Dictionary<ElementId, ElementSnapshot> snapshots = new Dictionary<ElementId, ElementSnapshot>();
		foreach (ElementId id in ids)
		{
			try
			{
				Element element = document.GetElement(id);
				if (element == null)
				{
					continue;
				}
				XYZ location = GetLocationPoint(element);
				if (location != null)
				{
					snapshots[id] = new ElementSnapshot
					{
						Id = id,
						Center = location,
						CategoryKey = GetCategoryKey(element),
						Bounds = GetBoundsCenter(element, Transform.Identity)
					};
				}
			}
			catch
			{
			}
		}
		return snapshots;
	}

	/// <summary>
	/// Builds transformed snapshots of the current elements, then runs the passes in order. The
	/// swap pass needs the matches made by the distance passes, and the bounds pass takes only what
	/// is still unmatched.
	/// </summary>
	private static Dictionary<ElementId, MatchResult> MatchElements(Document document, ICollection<ElementId> ids, Dictionary<string, List<ElementSnapshot>> grid, Transform transform, HashSet<ElementId> usedIds)
	{
		Dictionary<ElementId, MatchResult> matches = new Dictionary<ElementId, MatchResult>();
		List<KeyValuePair<ElementId, ElementSnapshot>> current = new List<KeyValuePair<ElementId, ElementSnapshot>>();
		foreach (ElementId id in ids)
		{
			Element element;
			try
			{
				element = document.GetElement(id);
			}
			catch
			{
				continue;
			}
			if (element != null)
			{
				XYZ location = GetLocationPoint(element);
				if (location != null)
				{
					current.Add(new KeyValuePair<ElementId, ElementSnapshot>(id, new ElementSnapshot
					{
						Id = id,
						Center = transform.OfPoint(location),
						CategoryKey = GetCategoryKey(element)
					}));
				}
			}
		}
		MatchByDistance(current, grid, usedIds, matches, OneMillimeter);
		MatchByDistance(current, grid, usedIds, matches, FiftyMillimeters);
		MatchBySwapping(current, grid, usedIds, matches, FiftyMillimeters);
		MatchByBounds(document, current, grid, usedIds, matches, transform);
		return matches;
	}

	/// <summary>
	/// Pairs leftover current elements with unused base elements of the same category whose
	/// bounding-box centres lie within 300 mm. It compares every pending element with every
	/// candidate rather than using the grid, since base snapshots are bucketed by location, not
	/// bounds.
	/// </summary>
	private static void MatchByBounds(Document document, List<KeyValuePair<ElementId, ElementSnapshot>> current, Dictionary<string, List<ElementSnapshot>> grid, HashSet<ElementId> usedIds, Dictionary<ElementId, MatchResult> matches, Transform transform)
	{
		List<KeyValuePair<ElementId, ElementSnapshot>> pending = current.Where((KeyValuePair<ElementId, ElementSnapshot> kv) => !matches.ContainsKey(kv.Key)).ToList();
		if (pending.Count == 0)
		{
			return;
		}
		// Candidates are taken once; usedIds is checked again below because earlier pairs in this
		// pass claim them.
		List<ElementSnapshot> candidates = grid.Values.SelectMany((List<ElementSnapshot> cell) => cell).Where((ElementSnapshot snapshot) => snapshot.Bounds != null && !usedIds.Contains(snapshot.Id)).ToList();
		if (candidates.Count == 0)
		{
			return;
		}
		List<Tuple<double, ElementId, ElementSnapshot>> pairs = new List<Tuple<double, ElementId, ElementSnapshot>>();
		foreach (KeyValuePair<ElementId, ElementSnapshot> entry in pending)
		{
			Element element;
			try
			{
				element = document.GetElement(entry.Key);
			}
			catch
			{
				continue;
			}
			XYZ center = GetBoundsCenter(element, transform);
			if (center == null)
			{
				continue;
			}
			foreach (ElementSnapshot candidate in candidates)
			{
				if (candidate.CategoryKey == entry.Value.CategoryKey)
				{
					double distance = center.DistanceTo(candidate.Bounds);
					if (!(distance > BoundsTolerance))
					{
						pairs.Add(Tuple.Create(distance, entry.Key, candidate));
					}
				}
			}
		}
		// Greedy assignment in order of increasing distance: each current element and each base
		// element is taken at most once, by its closest remaining pair.
		foreach (Tuple<double, ElementId, ElementSnapshot> pair in pairs.OrderBy((Tuple<double, ElementId, ElementSnapshot> t) => t.Item1))
		{
			if (!matches.ContainsKey(pair.Item2) && !usedIds.Contains(pair.Item3.Id))
			{
				usedIds.Add(pair.Item3.Id);
				matches[pair.Item2] = new MatchResult
				{
					Candidate = pair.Item3,
					Distance = pair.Item1
				};
			}
		}
	}

	/// <summary>
	/// Centre of the element's model bounding box, found as the mean of its eight corners after
	/// each is mapped through the box's own transform and then the given one. It returns null when
	/// there is no box or any call fails.
	/// </summary>
	private static XYZ GetBoundsCenter(Element element, Transform transform)
	{
		try
		{
			BoundingBoxXYZ boundingBox = element?.get_BoundingBox(null);
			if (boundingBox?.Min == null || boundingBox.Max == null)
			{
				return null;
			}
			Transform boxTransform = boundingBox.Transform ?? Transform.Identity;
			XYZ min = boundingBox.Min;
			XYZ max = boundingBox.Max;
			XYZ sum = XYZ.Zero;
			int count = 0;
			for (int i = 0; i < 8; i++)
			{
				XYZ corner = new XYZ(((i & 1) == 0) ? min.X : max.X, ((i & 2) == 0) ? min.Y : max.Y, ((i & 4) == 0) ? min.Z : max.Z);
				XYZ point = transform.OfPoint(boxTransform.OfPoint(corner));
				sum += point;
				count++;
			}
			if (count == 0)
			{
				return null;
			}
			return sum / count;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// For a still-unmatched current element A, looks for a same-category base element B within
	/// tolerance that is already held by another current element C. If C has an unused
	/// same-category base element D within 50 mm, A takes B and C moves to D. Among several B, the
	/// nearest to A wins.
	/// </summary>
	private static void MatchBySwapping(List<KeyValuePair<ElementId, ElementSnapshot>> current, Dictionary<string, List<ElementSnapshot>> grid, HashSet<ElementId> usedIds, Dictionary<ElementId, MatchResult> matches, double tolerance)
	{
		Dictionary<ElementId, ElementSnapshot> currentById = new Dictionary<ElementId, ElementSnapshot>();
		foreach (KeyValuePair<ElementId, ElementSnapshot> entry in current)
		{
			currentById[entry.Key] = entry.Value;
		}
		// Reverse map from base id to the current element holding it, kept up to date as swaps are
		// made within this pass.
		Dictionary<ElementId, ElementId> ownerByBaseId = new Dictionary<ElementId, ElementId>();
		foreach (KeyValuePair<ElementId, MatchResult> match in matches)
		{
			ownerByBaseId[match.Value.Candidate.Id] = match.Key;
		}
		foreach (KeyValuePair<ElementId, ElementSnapshot> entry in current)
		{
			if (matches.ContainsKey(entry.Key))
			{
				continue;
			}
			ElementSnapshot best = null;
			double bestDistance = double.MaxValue;
			ElementId bestOwner = null;
			ElementSnapshot replacement = null;
			double replacementDistance = 0.0;
			foreach (string key in GetNeighbourCellKeys(entry.Value.Center))
			{
				if (!grid.TryGetValue(key, out List<ElementSnapshot> cell))
				{
					continue;
				}
				foreach (ElementSnapshot candidate in cell)
				{
					if (candidate.CategoryKey != entry.Value.CategoryKey || !ownerByBaseId.TryGetValue(candidate.Id, out ElementId owner) || !currentById.TryGetValue(owner, out ElementSnapshot ownerSnapshot))
					{
						continue;
					}
					double distance = candidate.Center.DistanceTo(entry.Value.Center);
					if (!(distance > tolerance) && !(distance >= bestDistance))
					{
						// Looked up per candidate, so only owners that can be re-homed qualify; D
						// must be free in usedIds.
						ElementSnapshot alternative = FindNearestFree(grid, ownerSnapshot.Center, ownerSnapshot.CategoryKey, usedIds, out double alternativeDistance);
						if (alternative != null && !(alternativeDistance > tolerance))
						{
							best = candidate;
							bestDistance = distance;
							bestOwner = owner;
							replacement = alternative;
							replacementDistance = alternativeDistance;
						}
					}
				}
			}
			if (best != null)
			{
				matches[entry.Key] = new MatchResult
				{
					Candidate = best,
					Distance = bestDistance
				};
				// B is already in usedIds from its first match, so only D needs to be added; C's
				// old match is overwritten.
				usedIds.Add(replacement.Id);
				matches[bestOwner] = new MatchResult
				{
					Candidate = replacement,
					Distance = replacementDistance
				};
				ownerByBaseId.Remove(best.Id);
				ownerByBaseId[replacement.Id] = bestOwner;
				ownerByBaseId[best.Id] = entry.Key;
			}
		}
	}

	/// <summary>
	/// Greedy nearest-pair matching within the tolerance, restricted to the same category and to
	/// the 27 grid cells around each current point. All candidate pairs are gathered first and
	/// sorted by distance, so a closer pair always claims its base element before a farther one.
	/// </summary>
	private static void MatchByDistance(List<KeyValuePair<ElementId, ElementSnapshot>> current, Dictionary<string, List<ElementSnapshot>> grid, HashSet<ElementId> usedIds, Dictionary<ElementId, MatchResult> matches, double tolerance)
	{
		List<Tuple<double, ElementId, ElementSnapshot>> pairs = new List<Tuple<double, ElementId, ElementSnapshot>>();
		foreach (KeyValuePair<ElementId, ElementSnapshot> entry in current)
		{
			if (matches.ContainsKey(entry.Key))
			{
				continue;
			}
			foreach (string key in GetNeighbourCellKeys(entry.Value.Center))
			{
				if (!grid.TryGetValue(key, out List<ElementSnapshot> cell))
				{
					continue;
				}
				foreach (ElementSnapshot candidate in cell)
				{
					if (candidate.CategoryKey == entry.Value.CategoryKey)
					{
						double distance = candidate.Center.DistanceTo(entry.Value.Center);
						if (!(distance > tolerance))
						{
							pairs.Add(Tuple.Create(distance, entry.Key, candidate));
						}
					}
				}
			}
		}
		pairs.Sort((Tuple<double, ElementId, ElementSnapshot> x, Tuple<double, ElementId, ElementSnapshot> y) => x.Item1.CompareTo(y.Item1));
		foreach (Tuple<double, ElementId, ElementSnapshot> pair in pairs)
		{
			if (!matches.ContainsKey(pair.Item2) && !usedIds.Contains(pair.Item3.Id))
			{
				usedIds.Add(pair.Item3.Id);
				matches[pair.Item2] = new MatchResult
				{
					Candidate = pair.Item3,
					Distance = pair.Item1
				};
			}
		}
	}

	/// <summary>
	/// Nearest unused same-category base element within 50 mm of the point, or null. The limit is
	/// fixed here, not taken from the caller's tolerance.
	/// </summary>
	private static ElementSnapshot FindNearestFree(Dictionary<string, List<ElementSnapshot>> grid, XYZ point, long categoryKey, HashSet<ElementId> usedIds, out double nearestDistance)
	{
		nearestDistance = double.MaxValue;
		ElementSnapshot result = null;
		foreach (string key in GetNeighbourCellKeys(point))
		{
			if (!grid.TryGetValue(key, out List<ElementSnapshot> cell))
			{
				continue;
			}
			foreach (ElementSnapshot candidate in cell)
			{
				if (!usedIds.Contains(candidate.Id) && candidate.CategoryKey == categoryKey)
				{
					double distance = candidate.Center.DistanceTo(point);
					if (!(distance > FiftyMillimeters) && !(distance >= nearestDistance))
					{
						nearestDistance = distance;
						result = candidate;
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Buckets base snapshots by 100 mm cell key so neighbour searches only scan nearby elements.
	/// </summary>
	private static Dictionary<string, List<ElementSnapshot>> BuildGrid(Dictionary<ElementId, ElementSnapshot> snapshots)
	{
		Dictionary<string, List<ElementSnapshot>> grid = new Dictionary<string, List<ElementSnapshot>>(StringComparer.Ordinal);
		foreach (ElementSnapshot snapshot in snapshots.Values)
		{
			string key = GetCellKey(snapshot.Center);
			if (!grid.TryGetValue(key, out List<ElementSnapshot> cell))
			{
				cell = new List<ElementSnapshot>();
				grid[key] = cell;
			}
			cell.Add(snapshot);
		}
		return grid;
	}

	private static string GetCellKey(XYZ point)
	{
		return ((long)Math.Floor(point.X / CellSize)).ToString() + StringTable.CachedString990() + ((long)Math.Floor(point.Y / CellSize)).ToString() + StringTable.CachedString990() + ((long)Math.Floor(point.Z / CellSize)).ToString();
	}

	/// <summary>
	/// Yields the keys of the point's cell and its 26 neighbours. They are built the same way as
	/// GetCellKey so they can hit grid entries. For example, x = 0.5 ft falls in cell 1, so cells 0
	/// to 2 are searched along x.
	/// </summary>
	private static IEnumerable<string> GetNeighbourCellKeys(XYZ point)
	{
		long cellX = (long)Math.Floor(point.X / CellSize);
		long cellY = (long)Math.Floor(point.Y / CellSize);
		long cellZ = (long)Math.Floor(point.Z / CellSize);
		for (long x = cellX - 1; x <= cellX + 1; x++)
		{
			for (long y = cellY - 1; y <= cellY + 1; y++)
			{
				for (long z = cellZ - 1; z <= cellZ + 1; z++)
				{
					yield return x.ToString() + StringTable.CachedString990() + y.ToString() + StringTable.CachedString990() + z.ToString();
				}
			}
		}
	}

	/// <summary>
	/// Picks the element's placement in order: a location point, then the two endpoints of a
	/// location curve, then the centre of its model bounding box. A null element or any failure
	/// ends in the catch and yields null.
	/// </summary>
	private static PlacementInfo GetPlacement(Element element)
	{
		try
		{
			if (element.Location is LocationPoint locationPoint)
			{
				PlacementInfo placement = new PlacementInfo();
				placement.Origin = locationPoint.Point;
				placement.IsCurve = false;
				return placement;
			}
			if (element.Location is LocationCurve locationCurve && locationCurve.Curve != null)
			{
				PlacementInfo placement2 = new PlacementInfo();
				placement2.Origin = locationCurve.Curve.GetEndPoint(0);
				placement2.EndPoint = locationCurve.Curve.GetEndPoint(1);
				placement2.IsCurve = true;
				return placement2;
			}
			BoundingBoxXYZ boundingBox = element.get_BoundingBox(null);
			if (boundingBox != null)
			{
				PlacementInfo placement3 = new PlacementInfo();
				placement3.Origin = (boundingBox.Min + boundingBox.Max) * 0.5;
				placement3.IsCurve = false;
				return placement3;
			}
		}
		catch
		{
		}
		return null;
	}

	private static PlacementInfo TransformPlacement(PlacementInfo placement, Transform transform)
	{
		if (placement == null)
		{
			return null;
		}
		PlacementInfo result = new PlacementInfo();
		result.Origin = ((placement.Origin == null) ? null : transform.OfPoint(placement.Origin));
		result.EndPoint = ((placement.EndPoint == null) ? null : transform.OfPoint(placement.EndPoint));
		result.IsCurve = placement.IsCurve;
		return result;
	}

	/// <summary>
	/// For two curves, distance is the smaller of two worst-endpoint offsets, one per endpoint
	/// pairing, so a curve redrawn in the opposite direction is not seen as moved. For example,
	/// (0,0)–(10,0) against (10,0)–(0,0) gives a same-direction value of 10, an opposite value of
	/// 0, distance 0, and reversed true. If either side is not a curve, origins are compared
	/// directly.
	/// </summary>
	private static void MeasureDistances(PlacementInfo current, PlacementInfo previous, out double distance, out double lengthChange, out double maxDistance, out bool reversed)
	{
		distance = double.MaxValue;
		lengthChange = 0.0;
		maxDistance = 0.0;
		reversed = false;
		if (current == null || previous == null || current.Origin == null || previous.Origin == null)
		{
			return;
		}
		if (!current.IsCurve || !previous.IsCurve || current.EndPoint == null || previous.EndPoint == null)
		{
			distance = current.Origin.DistanceTo(previous.Origin);
			maxDistance = distance;
			return;
		}
		double sameDirection = Math.Max(current.Origin.DistanceTo(previous.Origin), current.EndPoint.DistanceTo(previous.EndPoint));
		double oppositeDirection = Math.Max(current.Origin.DistanceTo(previous.EndPoint), current.EndPoint.DistanceTo(previous.Origin));
		distance = Math.Min(sameDirection, oppositeDirection);
		// maxDistance keeps the same-direction offset, so the report can still show how far the
		// endpoints moved as drawn.
		maxDistance = sameDirection;
		lengthChange = Math.Abs(current.Length - previous.Length);
		XYZ currentDirection = current.EndPoint - current.Origin;
		XYZ previousDirection = previous.EndPoint - previous.Origin;
		// Near-zero-length curves have no usable direction, so reversed stays false for them.
		if (currentDirection.GetLength() > 1E-09 && previousDirection.GetLength() > 1E-09)
		{
			reversed = currentDirection.Normalize().DotProduct(previousDirection.Normalize()) < 0.0;
		}
	}

	/// <summary>
	/// For curves this is the start point, so matching compares start points.
	/// </summary>
	private static XYZ GetLocationPoint(Element element)
	{
		return GetPlacement(element)?.Origin;
	}

	/// <summary>
	/// Elements without a category share the invalid-id key and can match each other; a failed read
	/// gives 0.
	/// </summary>
	private static long GetCategoryKey(Element element)
	{
		try
		{
			return ElementSelection.ToIdValue((element.Category != null) ? element.Category.Id : ElementId.InvalidElementId);
		}
		catch
		{
			return 0L;
		}
	}

	/// <summary>
	/// Compares the family and type built-ins first, then every non-built-in parameter of the
	/// current element against its counterpart on the base element. Each difference is logged, and
	/// the element is counted once in ElementsWithParamChanges if any differed.
	/// </summary>
	private static void CompareParameters(Element element, Element baseElement, ComparisonReport report)
	{
		report.ComparedCount++;
		bool changed = false;
		foreach (BuiltInParameter parameterId in TypeParameters)
		{
			try
			{
				Parameter current = element.get_Parameter(parameterId);
				Parameter previous = baseElement.get_Parameter(parameterId);
				// Skipped when either side lacks the parameter or neither has a value; a value on
				// only one side counts as a change.
				if (current == null || previous == null || (!current.HasValue && !previous.HasValue) || ValuesEqual(current, previous))
				{
					continue;
				}
				changed = true;
				LogParameterChange(element, current.Definition?.Name ?? parameterId.ToString(), current, previous, report);
			}
			catch
			{
			}
		}
		ParameterSet parameters;
		try
		{
			parameters = element.Parameters;
		}
		catch
		{
			return;
		}
		if (parameters == null)
		{
			return;
		}
		foreach (Parameter parameter in parameters)
		{
			try
			{
				if (!parameter.HasValue || parameter.StorageType == StorageType.None || parameter.StorageType == StorageType.ElementId)
				{
					continue;
				}
				Definition definition = parameter.Definition;
				// Built-in parameters are skipped here, leaving project, shared and family
				// parameters.
				if (definition == null || (definition is InternalDefinition internalDefinition && internalDefinition.BuiltInParameter != BuiltInParameter.INVALID))
				{
					continue;
				}
				Parameter other = FindMatchingParameter(parameter, definition, baseElement);
				if (other != null && other.StorageType == parameter.StorageType && !ValuesEqual(parameter, other))
				{
					changed = true;
					LogParameterChange(element, definition.Name, parameter, other, report);
				}
			}
			catch
			{
			}
		}
		if (changed)
		{
			report.ElementsWithParamChanges++;
		}
	}

	/// <summary>
	/// Shared parameters are matched by GUID only. Others match by name only when the base element
	/// has exactly one parameter of that name with the same data type; otherwise null is returned
	/// and no change is logged.
	/// </summary>
	private static Parameter FindMatchingParameter(Parameter parameter, Definition definition, Element other)
	{
		try
		{
			if (parameter.IsShared)
			{
				return other.get_Parameter(parameter.GUID);
			}
		}
		catch
		{
			return null;
		}
		if (string.IsNullOrEmpty(definition.Name))
		{
			return null;
		}
		try
		{
			IList<Parameter> parameters = other.GetParameters(definition.Name);
			if (parameters == null || parameters.Count != 1)
			{
				return null;
			}
			string dataType = GetDataTypeId(definition);
			string otherDataType = GetDataTypeId(parameters[0].Definition);
			if (dataType == null || otherDataType == null || !string.Equals(dataType, otherDataType, StringComparison.Ordinal))
			{
				return null;
			}
			return parameters[0];
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Data type id of the definition as text, or null when there is none or it cannot be read,
	/// which makes FindMatchingParameter refuse the match.
	/// </summary>
	private static string GetDataTypeId(Definition definition)
	{
		try
		{
			ForgeTypeId forgeTypeId = definition?.GetDataType();
			if (forgeTypeId == null)
			{
				return null;
			}
			return forgeTypeId.TypeId;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Element ids belong to one document, so they compare by the name they show. Other storage
	/// types and read failures count as equal, so they never log a change. Doubles are equal
	/// within 1e-9 internal units.
	/// </summary>
	private static bool ValuesEqual(Parameter first, Parameter second)
	{
		try
		{
			if (first.HasValue != second.HasValue)
			{
				return false;
			}
			switch (first.StorageType)
			{
			case StorageType.Double:
				return Math.Abs(first.AsDouble() - second.AsDouble()) <= 1E-09;
			case StorageType.Integer:
				return first.AsInteger() == second.AsInteger();
			case StorageType.String:
				return string.Equals(first.AsString() ?? StringTable.cv(), second.AsString() ?? StringTable.cv(), StringComparison.Ordinal);
			case StorageType.ElementId:
				return string.Equals(first.AsValueString(), second.AsValueString(), StringComparison.Ordinal);
			default:
				return true;
			}
		}
		catch
		{
			return true;
		}
	}

	/// <summary>
	/// Always counts the change and tallies it under its parameter name; only the readable line is
	/// capped at 40.
	/// </summary>
	private static void LogParameterChange(Element element, string parameterName, Parameter current, Parameter previous, ComparisonReport report)
	{
		report.ParameterLogCount++;
		string name = parameterName ?? StringTable.CachedString991();
		report.ParameterChangeTallies[name] = (report.ParameterChangeTallies.TryGetValue(name, out int count) ? (count + 1) : 1);
		if (report.ParameterLines.Count >= 40)
		{
			return;
		}
		string category = StringTable.CachedString992();
		try
		{
			category = element.Category?.Name ?? StringTable.CachedString992();
		}
		catch
		{
		}
		report.ParameterLines.Add(category + StringTable.CachedString981() + ElementSelection.ToIdText(element.Id) + StringTable.CachedString982() + name + StringTable.D() + StringTable.CachedString989() + FormatValue(current) + StringTable.CachedString993() + FormatValue(previous) + StringTable.CachedString994());
	}

	/// <summary>
	/// Doubles prefer the display string in project units and fall back to the raw internal value;
	/// a missing value has its own placeholder.
	/// </summary>
	private static string FormatValue(Parameter parameter)
	{
		try
		{
			if (!parameter.HasValue)
			{
				return StringTable.CachedString995();
			}
			switch (parameter.StorageType)
			{
			case StorageType.String:
				return parameter.AsString() ?? StringTable.cv();
			case StorageType.Integer:
				return parameter.AsInteger().ToString();
			case StorageType.Double:
				return parameter.AsValueString() ?? parameter.AsDouble().ToString(StringTable.CachedString996());
			case StorageType.ElementId:
				return parameter.AsValueString() ?? StringTable.cv();
			}
		}
		catch
		{
		}
		return StringTable.cv();
	}

	/// <summary>
	/// Counts the element under its category name, using a fallback when it has none, and adds a
	/// readable line with family and type for family instances while the list holds fewer than 40
	/// entries.
	/// </summary>
	private static void TallyElement(Element element, ElementId id, Dictionary<string, int> counts, List<string> lines, string detail)
	{
		string key = StringTable.CachedString992();
		string text = StringTable.cv();
		try
		{
			key = element.Category?.Name ?? StringTable.CachedString992();
			if (element is FamilyInstance { Symbol: not null } familyInstance)
			{
				text = familyInstance.Symbol.FamilyName + StringTable.CachedString983() + familyInstance.Symbol.Name;
			}
		}
		catch
		{
		}
		counts[key] = (counts.TryGetValue(key, out int value) ? (value + 1) : 1);
		if (lines.Count < 40)
		{
			lines.Add(key + StringTable.CachedString982() + text + StringTable.CachedString981() + ElementSelection.ToIdText(id) + (string.IsNullOrEmpty(detail) ? StringTable.cv() : (StringTable.CachedString982() + detail)));
		}
	}
}
