/*
 * Describes one placed element by its category, family, type, level and workset names, plus
 * offset, elevation, thickness and origin, and compares two such descriptions. Matches gives a yes
 * or no answer, while DescribeDifferences names each differing field with its before and after
 * values. Both treat an invalid spec as not comparable and share one length tolerance. Family,
 * LevelName and Origin take no part in either comparison.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Autodesk.Revit.DB;

namespace ElementPlacement;

public class PlacementSpec
{
	private bool isValid;

	private string category = StringTable.cv();

	private string family = StringTable.cv();

	private string typeName = StringTable.cv();

	private string levelName = StringTable.cv();

	private string worksetName = StringTable.cv();

	private double offset;

	private double elevation;

	private double thickness;

	private XYZ origin;

	public bool IsValid
	{
		get { return this.isValid; }
		set { this.isValid = value; }
	}

	public string Category
	{
		get { return this.category; }
		set { this.category = value; }
	}

	public string Family
	{
		get { return this.family; }
		set { this.family = value; }
	}

	public string TypeName
	{
		get { return this.typeName; }
		set { this.typeName = value; }
	}

	public string LevelName
	{
		get { return this.levelName; }
		set { this.levelName = value; }
	}

	public string WorksetName
	{
		get { return this.worksetName; }
		set { this.worksetName = value; }
	}

	public double Offset
	{
		get { return this.offset; }
		set { this.offset = value; }
	}

	public double Elevation
	{
		get { return this.elevation; }
		set { this.elevation = value; }
	}

	public double Thickness
	{
		get { return this.thickness; }
		set { this.thickness = value; }
	}

	public XYZ Origin
	{
		get { return this.origin; }
		set { this.origin = value; }
	}

	/// <summary>
	/// Returns false when other is null or either side is invalid, so two invalid specs never match
	/// each other. Names must be exactly equal, while the three lengths only need to fall within
	/// NearlyEqual's tolerance.
	/// </summary>
	public bool Matches(PlacementSpec other)
	{
		if (other == null || !this.IsValid || !other.IsValid)
		{
			return false;
		}
		return (((this.Category == other.Category && this.TypeName == other.TypeName) && this.WorksetName == other.WorksetName) && PlacementSpec.NearlyEqual(this.Offset, other.Offset)) && PlacementSpec.NearlyEqual(this.Elevation, other.Elevation) && PlacementSpec.NearlyEqual(this.Thickness, other.Thickness);
	}

	/// <summary>
	/// The tolerance equals 0.5 / 304.8, the same factor DescribeDifferences uses for display. For
	/// example, 1.0 and 1.0015 count as equal, but 1.0 and 1.002 do not.
	/// </summary>
	private static bool NearlyEqual(double first, double second)
	{
		return Math.Abs(first - second) <= 0.0016404199475065617;
	}

	/// <summary>
	/// Adds a short label per differing field to changes and a from/to line to lines, checking
	/// fields in the same order as Matches. The details parameter receives the joined lines, and
	/// the return value is the joined labels, or a fixed text when nothing differs.
	/// </summary>
	public string DescribeDifferences(PlacementSpec other, out string details)
	{
		List<string> changes = new List<string>();
		List<string> lines = new List<string>();
		if (other == null || !other.IsValid)
		{
			details = StringTable.GetCachedString2385();
			return StringTable.GetCachedString2386();
		}
		if (this.Category != other.Category)
		{
			changes.Add(StringTable.GetCachedString2387());
			lines.Add(StringTable.GetCachedString2388() + this.Category + StringTable.GetCachedString2389() + other.Category);
		}
		if (this.TypeName != other.TypeName)
		{
			changes.Add(StringTable.GetCachedString2390());
			lines.Add(StringTable.GetCachedString2391() + this.TypeName + StringTable.GetCachedString2389() + other.TypeName);
		}
		if (this.WorksetName != other.WorksetName)
		{
			changes.Add(StringTable.GetCachedString2392());
			lines.Add(StringTable.GetCachedString2393() + this.WorksetName + StringTable.GetCachedString2389() + other.WorksetName);
		}
		if (!PlacementSpec.NearlyEqual(this.Offset, other.Offset))
		{
			changes.Add(StringTable.GetCachedString2394());
			// Lengths are multiplied by 304.8 only for display, so a stored 0.5 prints as 152.4
			// before the table format string is applied.
			lines.Add($"{StringTable.GetCachedString2395()}{(this.Offset * 304.8).ToString(StringTable.CachedString976())}{StringTable.GetCachedString2389()}{(other.Offset * 304.8).ToString(StringTable.CachedString976())}{StringTable.StringAt644()}");
		}
		if (!PlacementSpec.NearlyEqual(this.Elevation, other.Elevation))
		{
			changes.Add(StringTable.GetCachedString2396());
			lines.Add($"{StringTable.GetCachedString2397()}{(this.Elevation * 304.8).ToString(StringTable.CachedString976())}{StringTable.GetCachedString2389()}{(other.Elevation * 304.8).ToString(StringTable.CachedString976())}{StringTable.StringAt644()}");
		}
		if (!PlacementSpec.NearlyEqual(this.Thickness, other.Thickness))
		{
			changes.Add(StringTable.GetCachedString2398());
			lines.Add($"{StringTable.GetCachedString2399()}{(this.Thickness * 304.8).ToString(StringTable.CachedString976())}{StringTable.GetCachedString2389()}{(other.Thickness * 304.8).ToString(StringTable.CachedString976())}{StringTable.StringAt644()}");
		}
		// Assigned on both paths, as an out parameter requires. When no field differs, it is an
		// empty string.
		details = string.Join(StringTable.CachedString982(), lines);
		if (changes.Count != 0)
		{
			return string.Join(StringTable.StringAt694(), changes);
		}
		return StringTable.GetCachedString2400();
	}

	/// <summary>
	/// An invalid spec prints the same fixed text that DescribeDifferences returns in details for a
	/// missing other. Otherwise the five names are joined by one separator string, leaving out the
	/// numbers and the origin.
	/// </summary>
	public override string ToString()
	{
		if (!this.IsValid)
		{
			return StringTable.GetCachedString2385();
		}
		return $"{this.Category}{StringTable.StringAt641()}{this.Family}{StringTable.StringAt641()}{this.TypeName}{StringTable.StringAt641()}{this.LevelName}{StringTable.StringAt641()}{this.WorksetName}";
	}
}
