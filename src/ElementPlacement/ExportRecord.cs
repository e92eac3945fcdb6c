using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ElementPlacement;

/// <summary>
/// One grouped row of the quantity export: the group's texts, its summed quantity and count, and
/// the ids of its elements and attached fittings.
/// </summary>
public class ExportRecord
{
	public string SourceName { get; set; }

	public string SourcePath { get; set; }

	public string TargetName { get; set; }

	public string TargetPath { get; set; }

	public string Category { get; set; }

	public string Description { get; set; }

	public string Prefix { get; set; }

	public string Suffix { get; set; }

	public string Header { get; set; }

	public string Footer { get; set; }

	public string Label { get; set; }

	public string Tooltip { get; set; }

	public string Owner { get; set; }

	public string Comment { get; set; }

	public string Status { get; set; }

	public string Notes { get; set; }

	public string Code { get; set; }

	public string Reference { get; set; }

	public string Title { get; set; }

	public bool IsEnabled { get; set; }

	public int Count { get; set; }

	public double Scale { get; set; }

	public List<ElementId> ElementIds { get; } = new List<ElementId>();

	public List<ElementId> SecondaryElementIds { get; } = new List<ElementId>();

	/// <summary>Attached fitting count per fitting kind.</summary>
	public Dictionary<string, int> nameIndex { get; } = new Dictionary<string, int>();
}
