/*
 * Records where a set of elements sit (a single point or the two ends of a curve), later rereads
 * them and moves any element whose location shifted back to the recorded place, inside one
 * transaction that drops warnings. CacheGeometry fills the shared cachedGeometry map and must run
 * before MoveOverlappingElements, which only works on what is cached. Separately, ComputeBounds
 * builds a box around the location points of a set of elements. AnalyzeClearance reports elements
 * with points lying beyond a margin outside such a box, and DeleteElements removes a set of
 * elements in its own transaction.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Autodesk.Revit.DB;

namespace CadWallImport;

public class ClearanceResolver
{
	/// <summary>
	/// Location snapshot: Point is used when IsCurve is false, StartPoint and EndPoint when it is
	/// true.
	/// </summary>
	private class ElementGeometry
	{
		public XYZ Point;

		public XYZ StartPoint;

		public XYZ EndPoint;

		public bool IsCurve;
	}

	public class ResolveResult
	{
		/// <summary>
		/// Number of cached entries at the start of a resolve pass.
		/// </summary>
		public int Total { get; set; }

		/// <summary>
		/// Counts every element whose location differs from its cached one, whether it was queued
		/// for a move or found unmovable.
		/// </summary>
		public int Skipped { get; set; }

		public int Moved { get; set; }

		/// <summary>
		/// Elements whose change cannot be undone by a single translation; they are also counted in
		/// Skipped.
		/// </summary>
		public int Unmovable { get; set; }

		/// <summary>
		/// Queued moves whose subtransaction threw and was rolled back.
		/// </summary>
		public int Failed { get; set; }

		public string Message { get; set; }

		public Dictionary<string, int> CategoryCounts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
	}

	public class BoundingBox
	{
		public XYZ Min { get; set; }

		public XYZ Max { get; set; }

		public int PointCount { get; set; }

		/// <summary>
		/// False until ComputeBounds has seen at least one point, so an empty input yields an
		/// invalid box.
		/// </summary>
		public bool IsValid
		{
			get
			{
				if (Min != null && Max != null)
				{
					return PointCount > 0;
				}
				return false;
			}
		}

		/// <summary>
		/// Largest side of the box, converted from feet with 0.3048; for example, extents of 10, 20
		/// and 5 give 20 * 0.3048 = 6.096.
		/// </summary>
		public double MaxExtentMeters
		{
			get
			{
				if (IsValid)
				{
					return Math.Max(Max.X - Min.X, Math.Max(Max.Y - Min.Y, Max.Z - Min.Z)) * 0.3048;
				}
				return 0.0;
			}
		}

		/// <summary>
		/// An invalid box or a null point counts as contained, so such points never register as
		/// outside.
		/// </summary>
		public bool Contains(XYZ point, double tolerance)
		{
			if (!IsValid || point == null)
			{
				return true;
			}
			if (point.X >= Min.X - tolerance && point.X <= Max.X + tolerance && point.Y >= Min.Y - tolerance && point.Y <= Max.Y + tolerance && point.Z >= Min.Z - tolerance)
			{
				return point.Z <= Max.Z + tolerance;
			}
			return false;
		}
	}

	public class ClashReport
	{
		public int Examined { get; set; }

		public int Clashing { get; set; }

		public double MaxClearance { get; set; }

		public double Threshold { get; set; }

		public List<ElementId> ElementIds { get; } = new List<ElementId>();

		public Dictionary<string, int> CategoryCounts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Deletes every warning-severity failure so the transaction can commit without prompting;
	/// errors are left in place, and a warning that cannot be deleted is ignored.
	/// </summary>
	private sealed class WarningSuppressor : IFailuresPreprocessor
	{
		public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
		{
			foreach (FailureMessageAccessor failureMessage in failuresAccessor.GetFailureMessages())
			{
				try
				{
					if (failureMessage.GetSeverity() == FailureSeverity.Warning)
					{
						failuresAccessor.DeleteWarning(failureMessage);
					}
				}
				catch
				{
				}
			}
			return FailureProcessingResult.Continue;
		}
	}

	/// <summary>
	/// Element id to the location recorded by the last CacheGeometry call.
	/// </summary>
	private readonly Dictionary<ElementId, ElementGeometry> cachedGeometry = new Dictionary<ElementId, ElementGeometry>();

	/// <summary>
	/// Largest offset length, in model units, still treated as no movement.
	/// </summary>
	private const double Tolerance = 0.0016404199475065617;

	public int CacheGeometry(Document document, ICollection<ElementId> elementIds)
	{
		// Clears the cache first, so a null argument leaves it empty and returns 0.
		cachedGeometry.Clear();
		if (document == null || elementIds == null)
		{
			return 0;
		}
		foreach (ElementId elementId in elementIds)
		{
			try
			{
				ElementGeometry geometry = GetGeometry(document.GetElement(elementId));
				// Elements without a point or curve location, or whose lookup throws, are left out
				// of the cache.
				if (geometry != null)
				{
					cachedGeometry[elementId] = geometry;
				}
			}
			catch
			{
			}
		}
		return cachedGeometry.Count;
	}

	public ResolveResult MoveOverlappingElements(Document document)
	{
		ResolveResult result = new ResolveResult();
		result.Total = cachedGeometry.Count;
		// Total is set before this check, so an empty cache still reports Total as 0 with no other
		// counts.
		if (document == null || cachedGeometry.Count == 0)
		{
			return result;
		}
		List<KeyValuePair<ElementId, XYZ>> moves = new List<KeyValuePair<ElementId, XYZ>>();
		foreach (KeyValuePair<ElementId, ElementGeometry> entry in cachedGeometry)
		{
			try
			{
				Element element = document.GetElement(entry.Key);
				if (element == null)
				{
					// Elements deleted since caching are passed over without touching any counter.
					continue;
				}
				ElementGeometry current = GetGeometry(element);
				if (current == null)
				{
					continue;
				}
				bool unmovable;
				// Moves are collected first and applied only after every element is checked. A
				// null offset with unmovable false means the element has not moved.
				XYZ offset = ComputeOffset(entry.Value, current, out unmovable);
				if (unmovable)
				{
					result.Skipped++;
					result.Unmovable++;
					CountCategory(element, result);
				}
				else if (offset != null)
				{
					result.Skipped++;
					CountCategory(element, result);
					moves.Add(new KeyValuePair<ElementId, XYZ>(entry.Key, offset));
				}
			}
			catch
			{
			}
		}
		if (moves.Count == 0)
		{
			return result;
		}
		// One outer transaction holds all moves, and WarningSuppressor keeps warnings from
		// blocking its commit.
		using (Transaction transaction = new Transaction(document, StringTable.CachedString1106()))
		{
			transaction.Start();
			FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
			failureHandlingOptions.SetFailuresPreprocessor(new WarningSuppressor());
			transaction.SetFailureHandlingOptions(failureHandlingOptions);
			try
			{
				foreach (KeyValuePair<ElementId, XYZ> move in moves)
				{
					// Each move gets its own subtransaction, so one failing move is rolled back
					// alone and the others still apply.
					SubTransaction subTransaction = new SubTransaction(document);
					try
					{
						subTransaction.Start();
						ElementTransformUtils.MoveElement(document, move.Key, move.Value);
						subTransaction.Commit();
						result.Moved++;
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
						result.Failed++;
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
				// If the outer commit fails, every move is lost, so Moved is reset to 0 even
				// though subtransactions committed.
				if (transaction.Commit() != TransactionStatus.Committed)
				{
					result.Message = StringTable.CachedString1107();
					result.Moved = 0;
				}
			}
			catch (Exception ex)
			{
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
				result.Message = ex.Message;
				result.Moved = 0;
			}
		}
		return result;
	}

	/// <summary>
	/// Returns the translation from the current location back to the cached one. Example: cached
	/// curve (0,0,0)-(10,0,0) and current (1,0,0)-(11,0,0) give equal end offsets (-1,0,0), which
	/// is returned. If the current end were (12,0,0), the offsets would differ by 1, so the curve
	/// changed shape and is marked unmovable.
	/// </summary>
	private static XYZ ComputeOffset(ElementGeometry cached, ElementGeometry current, out bool unmovable)
	{
		unmovable = false;
		// A switch between point and curve location cannot be undone by a move.
		if (cached.IsCurve != current.IsCurve)
		{
			unmovable = true;
			return null;
		}
		if (!cached.IsCurve)
		{
			if (cached.Point == null || current.Point == null)
			{
				return null;
			}
			XYZ offset = cached.Point - current.Point;
			if (!(offset.GetLength() <= Tolerance))
			{
				return offset;
			}
			return null;
		}
		if (cached.StartPoint == null || current.StartPoint == null || cached.EndPoint == null || current.EndPoint == null)
		{
			return null;
		}
		XYZ startOffset = cached.StartPoint - current.StartPoint;
		XYZ endOffset = cached.EndPoint - current.EndPoint;
		if (startOffset.GetLength() <= Tolerance && endOffset.GetLength() <= Tolerance)
		{
			return null;
		}
		if ((startOffset - endOffset).GetLength() > Tolerance)
		{
			unmovable = true;
			return null;
		}
		return startOffset;
	}

	/// <summary>
	/// Any exception while reading the location, and any location other than a point or a non-null
	/// curve, gives null.
	/// </summary>
	private static ElementGeometry GetGeometry(Element element)
	{
		try
		{
			Location location = element?.Location;
			if (location is LocationPoint locationPoint)
			{
				ElementGeometry geometry = new ElementGeometry();
				geometry.Point = locationPoint.Point;
				geometry.IsCurve = false;
				return geometry;
			}
			if (location is LocationCurve locationCurve && locationCurve.Curve != null)
			{
				return new ElementGeometry
				{
					StartPoint = locationCurve.Curve.GetEndPoint(0),
					EndPoint = locationCurve.Curve.GetEndPoint(1),
					IsCurve = true
				};
			}
		}
		catch
		{
		}
		return null;
	}

	public static BoundingBox ComputeBounds(Document document, ICollection<ElementId> elementIds, Transform transform)
	{
		BoundingBox bounds = new BoundingBox();
		if (document == null || elementIds == null)
		{
			return bounds;
		}
		// A null transform means points are used as they are.
		Transform effectiveTransform = transform ?? Transform.Identity;
		double minX = double.MaxValue;
		double minY = double.MaxValue;
		double minZ = double.MaxValue;
		double maxX = double.MinValue;
		double maxY = double.MinValue;
		double maxZ = double.MinValue;
		foreach (ElementId elementId in elementIds)
		{
			try
			{
				ElementGeometry geometry = GetGeometry(document.GetElement(elementId));
				if (geometry == null)
				{
					continue;
				}
				foreach (XYZ point in GetPoints(geometry))
				{
					XYZ transformed = effectiveTransform.OfPoint(point);
					if (transformed.X < minX)
					{
						minX = transformed.X;
					}
					if (transformed.Y < minY)
					{
						minY = transformed.Y;
					}
					if (transformed.Z < minZ)
					{
						minZ = transformed.Z;
					}
					if (transformed.X > maxX)
					{
						maxX = transformed.X;
					}
					if (transformed.Y > maxY)
					{
						maxY = transformed.Y;
					}
					if (transformed.Z > maxZ)
					{
						maxZ = transformed.Z;
					}
					bounds.PointCount++;
				}
			}
			catch
			{
			}
		}
		// Min and Max stay null when no point was found, leaving the box invalid.
		if (bounds.PointCount == 0)
		{
			return bounds;
		}
		bounds.Min = new XYZ(minX, minY, minZ);
		bounds.Max = new XYZ(maxX, maxY, maxZ);
		return bounds;
	}

	/// <summary>
	/// Threshold records the box's largest extent in meters; only distances outside the box decide
	/// whether an element clashes.
	/// </summary>
	public static ClashReport AnalyzeClearance(Document document, ICollection<ElementId> elementIds, BoundingBox bounds)
	{
		ClashReport report = new ClashReport();
		if (document == null || elementIds == null || bounds == null || !bounds.IsValid)
		{
			return report;
		}
		report.Threshold = bounds.MaxExtentMeters;
		foreach (ElementId elementId in elementIds)
		{
			try
			{
				Element element = document.GetElement(elementId);
				ElementGeometry geometry = GetGeometry(element);
				if (geometry == null)
				{
					continue;
				}
				// Examined counts only elements that have a readable location.
				report.Examined++;
				double distance = 0.0;
				foreach (XYZ point in GetPoints(geometry))
				{
					// The margin is the reciprocal of the 0.3048 factor. Points inside the margin
					// are ignored, but points past it are measured from the box itself, not from
					// the margin.
					if (!bounds.Contains(point, 3.280839895013123))
					{
						distance = Math.Max(distance, DistanceOutside(bounds, point));
					}
				}
				if (!(distance <= 0.0))
				{
					report.Clashing++;
					// The element's farthest outside point is converted to meters, and the report
					// keeps the largest value across elements.
					report.MaxClearance = Math.Max(report.MaxClearance, distance * 0.3048);
					// The id list is capped at 5000, while Clashing keeps counting past the cap.
					if (report.ElementIds.Count < 5000)
					{
						report.ElementIds.Add(elementId);
					}
					string key;
					try
					{
						// Category name keys are case-insensitive, with a fallback string when
						// there is no category or reading it throws.
						key = element.Category?.Name ?? StringTable.CachedString992();
					}
					catch
					{
						key = StringTable.CachedString992();
					}
					report.CategoryCounts[key] = (report.CategoryCounts.TryGetValue(key, out var count) ? (count + 1) : 1);
				}
			}
			catch
			{
			}
		}
		return report;
	}

	public static int DeleteElements(Document document, ICollection<ElementId> elementIds, out string error)
	{
		error = null;
		if (document == null || elementIds == null || elementIds.Count == 0)
		{
			return 0;
		}
		// Only ids that still resolve to an element are passed to Delete.
		List<ElementId> existing = new List<ElementId>();
		foreach (ElementId elementId in elementIds)
		{
			try
			{
				if (document.GetElement(elementId) != null)
				{
					existing.Add(elementId);
				}
			}
			catch
			{
			}
		}
		if (existing.Count == 0)
		{
			return 0;
		}
		using Transaction transaction = new Transaction(document, StringTable.CachedString1108());
		transaction.Start();
		FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
		failureHandlingOptions.SetFailuresPreprocessor(new WarningSuppressor());
		transaction.SetFailureHandlingOptions(failureHandlingOptions);
		try
		{
			ICollection<ElementId> deleted = document.Delete(existing);
			if (transaction.Commit() != TransactionStatus.Committed)
			{
				error = StringTable.CachedString1109();
				return 0;
			}
			// Delete returns every id it removed, dependent elements included, so this count can
			// exceed existing.Count. The existing count is used only if nothing is returned.
			if (deleted != null)
			{
				return deleted.Count;
			}
			return existing.Count;
		}
		catch (Exception ex)
		{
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
			error = ex.Message;
			return 0;
		}
	}

	/// <summary>
	/// Straight-line distance from the point to the nearest face of the box, 0 when inside.
	/// Example: box 0..10 on each axis and point (13,14,5) give dx 3, dy 4, dz 0, so the result is
	/// 5.
	/// </summary>
	private static double DistanceOutside(BoundingBox bounds, XYZ point)
	{
		double dx = Math.Max(0.0, Math.Max(bounds.Min.X - point.X, point.X - bounds.Max.X));
		double dy = Math.Max(0.0, Math.Max(bounds.Min.Y - point.Y, point.Y - bounds.Max.Y));
		double dz = Math.Max(0.0, Math.Max(bounds.Min.Z - point.Z, point.Z - bounds.Max.Z));
		return Math.Sqrt(dx * dx + dy * dy + dz * dz);
	}

	/// <summary>
	/// Yields up to two curve endpoints or the single point, skipping nulls.
	/// </summary>
	private static IEnumerable<XYZ> GetPoints(ElementGeometry geometry)
	{
		if (geometry.IsCurve)
		{
			if (geometry.StartPoint != null)
			{
				yield return geometry.StartPoint;
			}
			if (geometry.EndPoint != null)
			{
				yield return geometry.EndPoint;
			}
		}
		else if (geometry.Point != null)
		{
			yield return geometry.Point;
		}
	}

	/// <summary>
	/// Same category keying as AnalyzeClearance, tallied into the resolve result.
	/// </summary>
	private static void CountCategory(Element element, ResolveResult result)
	{
		string key;
		try
		{
			key = element.Category?.Name ?? StringTable.CachedString992();
		}
		catch
		{
			key = StringTable.CachedString992();
		}
		result.CategoryCounts[key] = (result.CategoryCounts.TryGetValue(key, out var count) ? (count + 1) : 1);
	}
}
