/*
 * Holds a pair of PlacementSpec values, Start and End, together with a code, note, position and
 * two element ids. Every property is a plain get/set over its field, with no checks.
 */
using App.Resources;
using Autodesk.Revit.DB;

namespace ElementPlacement;

public class PlacementLink
{
	private string code;

	private string note;

	private XYZ position;

	private ElementId firstId;

	private ElementId secondId;

	private PlacementSpec start;

	private PlacementSpec end;

	public string Code
	{
		get { return this.code; }
		set { this.code = value; }
	}

	public string Note
	{
		get { return this.note; }
		set { this.note = value; }
	}

	public XYZ Position
	{
		get { return this.position; }
		set { this.position = value; }
	}

	public ElementId FirstId
	{
		get { return this.firstId; }
		set { this.firstId = value; }
	}

	public ElementId SecondId
	{
		get { return this.secondId; }
		set { this.secondId = value; }
	}

	public PlacementSpec Start
	{
		get { return this.start; }
		set { this.start = value; }
	}

	public PlacementSpec End
	{
		get { return this.end; }
		set { this.end = value; }
	}

	/// <summary>
	/// Formats Start and End through their own ToString, joined by a fixed table string. A null
	/// Start or End adds empty text, because interpolation renders null as empty.
	/// </summary>
	public override string ToString()
	{
		return $"{this.Start}{StringTable.GetCachedString2401()}{this.End}";
	}
}
