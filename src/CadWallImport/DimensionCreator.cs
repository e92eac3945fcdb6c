using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;

namespace CadWallImport;

/// <summary>
/// Gathers the comparison records of elements that did not arrive unchanged into areas: each area
/// is the densest cluster within a radius, worst (largest) first, measured in metres in shared
/// coordinates where they are available.
/// </summary>
public static class DimensionCreator
{
	public class FamilyRecord
	{
		internal List<ElementComparer.ElementRecord> Members = new List<ElementComparer.ElementRecord>();

		internal double radius;

		internal int rotation;

		internal double width;

		internal double depth;

		internal double height;

		internal int maxIds;

		/// <summary>Records in the area.</summary>
		public int Count => Members.Count;

		/// <summary>Mean position of the records, in metres.</summary>
		public XYZ Centre { get; internal set; } = XYZ.Zero;

		/// <summary>False when any record of the area had no shared coordinates (internal ones were used).</summary>
		public bool SharedAvailable { get; internal set; }

		public bool UsesGrouping() => radius > 0.0;

		/// <summary>Plan angle of the area's long axis in whole degrees, 0 to 179.</summary>
		public int Rotation() => rotation;

		/// <summary>Extent along the long axis, in metres.</summary>
		public double Width() => width;

		/// <summary>Extent across the long axis, in metres.</summary>
		public double Depth() => depth;

		public double Height() => height;

		public Dictionary<string, int> TypeCounts() => Members.GroupBy(r => r.FamilyTypeName ?? string.Empty).ToDictionary(g => g.Key, g => g.Count());

		/// <summary>Host ids of the matched records, at most maxIds.</summary>
		public List<long> HostIds() => Members.Where(r => r.TypeKey != 0L).Select(r => r.TypeKey).Take(maxIds).ToList();

		public bool HostIdsTruncated() => Members.Count(r => r.TypeKey != 0L) > maxIds;

		/// <summary>Link ids of records with no host counterpart, at most maxIds.</summary>
		public List<long> OrphanIds() => Members.Where(r => r.TypeKey == 0L).Select(r => r.ElementKey).Take(maxIds).ToList();
	}

	/// <summary>
	/// Up to maxAreas areas of radius metres (a radius of 0 makes one area per record). Records of
	/// unchanged elements are left out unless their slope sign flipped.
	/// </summary>
	public static List<FamilyRecord> CreateDimensions(IList<ElementComparer.ElementRecord> records, Transform siteTransform, double radius, int maxAreas, int maxIds)
	{
		List<FamilyRecord> areas = new List<FamilyRecord>();
		if (records == null)
		{
			return areas;
		}
		List<KeyValuePair<ElementComparer.ElementRecord, XYZ>> open = new List<KeyValuePair<ElementComparer.ElementRecord, XYZ>>();
		Dictionary<ElementComparer.ElementRecord, bool> shared = new Dictionary<ElementComparer.ElementRecord, bool>();
		foreach (ElementComparer.ElementRecord record in records)
		{
			if (record == null || (record.ChangeKind == StringTable.CachedString973() && !record.IsVerticalFlip))
			{
				continue;
			}
			bool isShared;
			open.Add(new KeyValuePair<ElementComparer.ElementRecord, XYZ>(record, PositionOf(record, siteTransform, out isShared)));
			shared[record] = isShared;
		}
		while (open.Count > 0 && areas.Count < maxAreas)
		{
			// The seed is the record with the most others within the radius; ties keep list order.
			int bestIndex = 0;
			int bestCount = -1;
			for (int i = 0; i < open.Count; i++)
			{
				int count = open.Count(other => other.Value.DistanceTo(open[i].Value) <= radius);
				if (count > bestCount)
				{
					bestCount = count;
					bestIndex = i;
				}
			}
			XYZ seed = open[bestIndex].Value;
			List<KeyValuePair<ElementComparer.ElementRecord, XYZ>> members = radius > 0.0
				? open.Where(item => item.Value.DistanceTo(seed) <= radius).ToList()
				: new List<KeyValuePair<ElementComparer.ElementRecord, XYZ>> { open[bestIndex] };
			areas.Add(BuildArea(members, shared, radius, maxIds));
			HashSet<ElementComparer.ElementRecord> taken = new HashSet<ElementComparer.ElementRecord>(members.Select(item => item.Key));
			open.RemoveAll(item => taken.Contains(item.Key));
		}
		return areas.OrderByDescending(area => area.Count).ToList();
	}

	public static int CountPlaced(List<FamilyRecord> families)
	{
		return families?.Sum(family => family.Count) ?? 0;
	}

	/// <summary>
	/// Metres. Shared coordinates from the record when it has them, else through siteTransform,
	/// else internal ones. The host (matched) position is preferred, as ElementComparer does.
	/// </summary>
	private static XYZ PositionOf(ElementComparer.ElementRecord record, Transform siteTransform, out bool isShared)
	{
		isShared = true;
		if (record.HasTransform)
		{
			return new XYZ(record.TransformedX, record.TransformedY, record.TransformedZ);
		}
		XYZ internalFeet = record.TypeKey != 0L
			? new XYZ(record.OtherStartX, record.OtherStartY, record.OtherStartZ) / 304.8
			: new XYZ(record.StartX, record.StartY, record.StartZ) / 304.8;
		if (siteTransform != null)
		{
			return siteTransform.OfPoint(internalFeet) * 0.3048;
		}
		isShared = false;
		return internalFeet * 0.3048;
	}

	private static FamilyRecord BuildArea(List<KeyValuePair<ElementComparer.ElementRecord, XYZ>> members, Dictionary<ElementComparer.ElementRecord, bool> shared, double radius, int maxIds)
	{
		FamilyRecord area = new FamilyRecord { radius = radius, maxIds = maxIds };
		area.Members.AddRange(members.Select(item => item.Key));
		area.SharedAvailable = members.All(item => shared[item.Key]);
		double cx = members.Average(item => item.Value.X);
		double cy = members.Average(item => item.Value.Y);
		double cz = members.Average(item => item.Value.Z);
		area.Centre = new XYZ(cx, cy, cz);
		// The long axis is the principal direction of the points in plan.
		double sxx = members.Sum(item => (item.Value.X - cx) * (item.Value.X - cx));
		double syy = members.Sum(item => (item.Value.Y - cy) * (item.Value.Y - cy));
		double sxy = members.Sum(item => (item.Value.X - cx) * (item.Value.Y - cy));
		double angle = 0.5 * Math.Atan2(2.0 * sxy, sxx - syy);
		int degrees = (int)Math.Round(angle * 180.0 / Math.PI);
		area.rotation = ((degrees % 180) + 180) % 180;
		double cos = Math.Cos(angle);
		double sin = Math.Sin(angle);
		List<double> along = members.Select(item => (item.Value.X - cx) * cos + (item.Value.Y - cy) * sin).ToList();
		List<double> across = members.Select(item => -(item.Value.X - cx) * sin + (item.Value.Y - cy) * cos).ToList();
		area.width = along.Max() - along.Min();
		area.depth = across.Max() - across.Min();
		area.height = members.Max(item => item.Value.Z) - members.Min(item => item.Value.Z);
		return area;
	}
}
