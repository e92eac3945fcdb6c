/*
 * Builds a quantity take-off of a Revit document and writes it to an Excel workbook.
 * CollectEntries groups instances of the target categories into ExportRecord rows and sums their
 * count, length, area or volume. It then attaches each connected fitting to the largest linear run
 * it can reach, or groups it on its own when no run is found. ExportWorkbook takes those records
 * and writes a summary sheet, a per-element sheet and an info sheet. The records carry shared
 * state between the two calls, so CollectEntries must finish first because it rounds Scale, fills
 * Title and sorts the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using CadWallImport;
using ClosedXML.Excel;

namespace ElementPlacement;

public static partial class QuantityExporter
{
	/// <summary>
	/// Decides how GetQuantity adds to ExportRecord.Scale for each element and which label
	/// GetKindLabel writes into Reference.
	/// </summary>
	private enum ItemKind
	{
		Count,
		Length,
		Area,
		Volume
	}

	/// <summary>
	/// Linear categories whose entries are split by size; GetMarkForCategory also returns a size
	/// only for these.
	/// </summary>
	private static readonly HashSet<int> SizedLengthCategories;

	/// <summary>
	/// Categories skipped in the first pass of CollectEntries and handled in its second pass,
	/// either as run attachments or as their own groups.
	/// </summary>
	private static readonly HashSet<int> FittingCategories;

	private static readonly HashSet<int> AreaCategories;

	private static readonly HashSet<int> VolumeCategories;

	private static readonly HashSet<int> OtherLengthCategories;

	/// <summary>
	/// Character limit for the joined element id list in one summary cell; JoinIds stops before
	/// going past it.
	/// </summary>
	private const int MaxIdListLength = 30000;

	/// <summary>
	/// Number of connection layers FindConnectedEntry searches outward from a fitting before giving
	/// up.
	/// </summary>
	private const int MaxSearchDepth = 6;

	/// <summary>
	/// Only elements of these categories are walked through while searching for a run; any other
	/// element stops the search along that path.
	/// </summary>
	private static readonly BuiltInCategory[] TraversableCategories;

	/// <summary>
	/// PartType names, compared by ToString, that are not turned into a label and instead fall
	/// through to the family-name checks in GetFittingKind.
	/// </summary>
	private static readonly HashSet<string> IgnoredPartTypes;

	private const int MaxNameWords = 4;

	private const int QuantityDecimals = 3;

	/// <summary>
	/// Characters used to split names into words in MergeFamilyName and ShortenName.
	/// </summary>
	private static readonly char[] WordSeparators;

	/// <summary>
	/// Length is tested first, so a category found in a length set and also in the area or volume
	/// set counts as Length; any category in no set is counted per instance.
	/// </summary>
	private static ItemKind GetItemKind(BuiltInCategory category)
	{
		int item = (int)category;
		if (SizedLengthCategories.Contains(item) || OtherLengthCategories.Contains(item))
		{
			return ItemKind.Length;
		}
		if (AreaCategories.Contains(item))
		{
			return ItemKind.Area;
		}
		if (VolumeCategories.Contains(item))
		{
			return ItemKind.Volume;
		}
		return ItemKind.Count;
	}

	private static string GetKindLabel(ItemKind kind)
	{
		if (kind == ItemKind.Length)
		{
			return StringTable.GetString2534();
		}
		if (kind == ItemKind.Area)
		{
			return StringTable.GetString2535();
		}
		if (kind == ItemKind.Volume)
		{
			return StringTable.GetString2536();
		}
		return StringTable.GetString2537();
	}

	/// <summary>
	/// Reads the computed host area and converts it from Revit internal units to square metres; a
	/// missing parameter or any exception gives 0.
	/// </summary>
	private static double GetArea(Element element)
	{
		try
		{
			Parameter parameter = element.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
			if (parameter != null && parameter.HasValue)
			{
				return UnitUtils.ConvertFromInternalUnits(parameter.AsDouble(), UnitTypeId.SquareMeters);
			}
		}
		catch
		{
		}
		return 0.0;
	}

	/// <summary>
	/// Same as GetArea but for the computed volume, converted to cubic metres.
	/// </summary>
	private static double GetVolume(Element element)
	{
		try
		{
			Parameter parameter = element.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
			if (parameter != null && parameter.HasValue)
			{
				return UnitUtils.ConvertFromInternalUnits(parameter.AsDouble(), UnitTypeId.CubicMeters);
			}
		}
		catch
		{
		}
		return 0.0;
	}

	/// <summary>
	/// Area and volume fall back to 1 when the value is missing or not positive, so such an element
	/// still adds one unit. Length has no fallback, so a curve without a length adds 0 while still
	/// raising Count.
	/// </summary>
	private static double GetQuantity(Element element, ItemKind kind)
	{
		if (kind == ItemKind.Length)
		{
			return GetLength(element);
		}
		if (kind == ItemKind.Area)
		{
			double area = GetArea(element);
			if (!(area > 0.0))
			{
				return 1.0;
			}
			return area;
		}
		if (kind == ItemKind.Volume)
		{
			double volume = GetVolume(element);
			if (!(volume > 0.0))
			{
				return 1.0;
			}
			return volume;
		}
		return 1.0;
	}

	/// <summary>
	/// Pass one groups the non-fitting instances and records each length element's entry in
	/// runEntries by element id. Pass two relies on runEntries being complete, so the order of the
	/// passes matters. The familyParameter value stands in for a blank type name, and elements with
	/// neither are skipped.
	/// </summary>
	public static List<ExportRecord> CollectEntries(Document document, string familyParameter, string codeParameter)
	{
		Dictionary<string, ExportRecord> entries = new Dictionary<string, ExportRecord>(StringComparer.Ordinal);
		Dictionary<ElementId, ExportRecord> runEntries = new Dictionary<ElementId, ExportRecord>();
		BuiltInCategory[] categories = ElementCatalog.TargetCategories;
		foreach (BuiltInCategory category in categories)
		{
			if (!FittingCategories.Contains((int)category))
			{
				ItemKind kind = GetItemKind(category);
				bool isLength = kind == ItemKind.Length;
				ICollection<Element> elements = CollectInstances(document, category);
				foreach (Element element in elements)
				{
					string typeName = GetTypeName(document, element);
					// Only length kinds carry a size, so count, area and volume items of different
					// sizes share one group.
					string size = (isLength ? GetSize(element) : StringTable.EmptyText());
					string familyValue = ElementCatalog.GetFamilyValue(document, element, familyParameter);
					if (string.IsNullOrWhiteSpace(typeName))
					{
						typeName = familyValue;
					}
					if (string.IsNullOrWhiteSpace(typeName))
					{
						continue;
					}
					string familyName = GetFamilyName(document, element);
					string shortType = StripTypePrefixAndSuffix(typeName);
					string familyLabel = MergeFamilyName(shortType, familyName);
					string categoryName = GetCategoryName(element);
					// Example: a label "Pipe Steel" with size "50" gives the label, the string
					// table separator, and "50" as the group name; with no size the label alone is
					// used.
					string groupName = (string.IsNullOrWhiteSpace(size) ? familyLabel : (familyLabel + StringTable.StringAt698() + size));
					string comment = GetComments(element);
					// Comments split groups only for non-length items; every length element of a
					// group shares one record, whatever its comment.
					bool hasComment = !isLength && !string.IsNullOrWhiteSpace(comment);
					// The key joins the category name, the normalized group name and, when used,
					// the normalized comment with no separator. Equal keys merge elements into one
					// record across this loop.
					string key = categoryName + ElementCatalog.NormalizeKey(groupName) + (hasComment ? (ElementCatalog.NormalizeKey(comment) ?? StringTable.EmptyText()) : StringTable.EmptyText());
					if (!entries.TryGetValue(key, out var entry))
					{
						// The fields are filled from the first element that creates the key; later
						// elements only add to Count, Scale and ElementIds, and fill Code while it
						// is still blank.
						entry = new ExportRecord
						{
							SourceName = ElementCatalog.NormalizeKey(groupName),
							SourcePath = ElementCatalog.NormalizeKey(familyLabel),
							TargetName = ElementCatalog.NormalizeKey(size),
							TargetPath = groupName,
							Category = categoryName,
							Description = familyName,
							Prefix = typeName,
							Suffix = shortType,
							Header = familyLabel,
							Footer = size,
							Label = GetLabelValue(element),
							Tooltip = GetSystemName(element),
							Owner = GetWorksetName(document, element),
							Comment = hasComment ? comment : StringTable.EmptyText(),
							Status = GetTypeNote(document, element),
							Notes = GetLevelName(document, element),
							Code = GetParameterByName(element, codeParameter),
							Reference = GetKindLabel(kind)
						};
						entries[key] = entry;
					}
					entry.Count++;
					entry.Scale += GetQuantity(element, kind);
					entry.ElementIds.Add(element.Id);
					// The first non-blank value of the named code parameter wins; later elements
					// only fill it while it is still blank.
					if (string.IsNullOrWhiteSpace(entry.Code))
					{
						entry.Code = GetParameterByName(element, codeParameter);
					}
					if (isLength)
					{
						// Each length element maps to its group so that fittings found next to it
						// in pass two can join that record.
						runEntries[element.Id] = entry;
					}
				}
			}
		}
		Dictionary<string, ExportRecord> fittingEntries = new Dictionary<string, ExportRecord>(StringComparer.Ordinal);
		foreach (BuiltInCategory fittingCategory in FittingCategories.Select((int id) => (BuiltInCategory)id))
		{
			foreach (Element fitting in CollectInstances(document, fittingCategory))
			{
				string fittingKind = GetFittingKind(document, fitting);
				// A fitting connected within reach of a run is tallied on that run by kind and
				// listed as a secondary id. It does not change the run's Count or Scale and never
				// gets its own record.
				ExportRecord run = FindConnectedEntry(fitting, runEntries);
				if (run != null)
				{
					run.nameIndex.TryGetValue(fittingKind, out var kindCount);
					run.nameIndex[fittingKind] = kindCount + 1;
					run.SecondaryElementIds.Add(fitting.Id);
					continue;
				}
				string categoryName = GetCategoryName(fitting);
				string typeName = GetTypeName(document, fitting);
				string familyName = GetFamilyName(document, fitting);
				string shortType = StripTypePrefixAndSuffix(typeName);
				string familyLabel = MergeFamilyName(shortType, familyName);
				// Unattached fittings are grouped by category, family label and fitting kind, with
				// no size part.
				string key = categoryName + ElementCatalog.NormalizeKey(familyLabel + StringTable.StringAt698() + fittingKind);
				if (!fittingEntries.TryGetValue(key, out var entry))
				{
					entry = new ExportRecord
					{
						SourceName = ElementCatalog.NormalizeKey(familyLabel + StringTable.StringAt698() + fittingKind),
						SourcePath = ElementCatalog.NormalizeKey(familyLabel),
						TargetName = StringTable.EmptyText(),
						TargetPath = familyLabel + StringTable.StringAt698() + fittingKind,
						Category = categoryName,
						Description = familyName,
						Prefix = typeName,
						Suffix = shortType,
						Header = familyLabel,
						IsEnabled = true,
						Footer = StringTable.EmptyText(),
						Label = GetLabelValue(fitting),
						Tooltip = GetSystemName(fitting),
						Owner = GetWorksetName(document, fitting),
						Comment = StringTable.EmptyText(),
						Status = GetTypeNote(document, fitting),
						Notes = GetLevelName(document, fitting),
						Code = GetParameterByName(fitting, codeParameter),
						Reference = StringTable.GetString2537()
					};
					fittingEntries[key] = entry;
				}
				entry.Count++;
				// Fittings always count per piece, so Scale and Count grow together.
				entry.Scale += 1.0;
				entry.ElementIds.Add(fitting.Id);
			}
		}
		List<ExportRecord> list = entries.Values.Concat(fittingEntries.Values).ToList();
		foreach (ExportRecord item in list)
		{
			// Rounds to three decimals only after all elements have been summed, so rounding
			// errors do not build up.
			item.Scale = Math.Round(item.Scale, 3);
			// Builds Title from the fitting tallies in order of most frequent first, each as the
			// count, the separator and the kind. For example, tallies of 4 and 2 give "4 sep
			// kindA" before "2 sep kindB", joined by the cached separator; with no tallies Title
			// is empty.
			item.Title = (item.nameIndex.Count == 0) ? StringTable.EmptyText() : string.Join(StringTable.CachedString716(), (from kv in item.nameIndex.OrderByDescending((KeyValuePair<string, int> kv) => kv.Value)
				select kv.Value.ToString() + StringTable.StringAt698() + kv.Key).ToList());
		}
		// Sorts by category, then by type name (Prefix) ignoring case, then by the largest number
		// in the size text. For example, sizes "100x50" and "63" compare as 100 and 63.
		list.Sort(delegate(ExportRecord first, ExportRecord second)
		{
			int result = string.Compare(first.Category, second.Category, StringComparison.OrdinalIgnoreCase);
			if (result != 0)
			{
				return result;
			}
			result = string.Compare(first.Prefix, second.Prefix, StringComparison.OrdinalIgnoreCase);
			return (result == 0) ? GetLargestNumber(first.Footer).CompareTo(GetLargestNumber(second.Footer)) : result;
		});
		return list;
	}

	/// <summary>
	/// Writes the three sheets in a fixed order and saves to the given path; the workbook is
	/// disposed when the method returns.
	/// </summary>
	public static void ExportWorkbook(string path, Document document, List<ExportRecord> entries, string description, string remarks)
	{
		using XLWorkbook workbook = new XLWorkbook();
		WriteSummarySheet(workbook, entries);
		WriteElementsSheet(workbook, document, entries);
		WriteInfoSheet(workbook, document, entries, description, remarks);
		workbook.SaveAs(path);
	}

	private static void WriteSummarySheet(XLWorkbook workbook, List<ExportRecord> entries)
	{
		IXLWorksheet sheet = workbook.Worksheets.Add(StringTable.SummarySheetName());
		// The header order must match the column numbers used in the row loop below; the array
		// holds 24 headers for columns 1 to 24.
		string[] headers = new string[24]
		{
			StringTable.GetStringAt1447(),
			StringTable.GetStringAt1454(),
			StringTable.GetStringAt1456(),
			StringTable.GetString2538(),
			StringTable.CachedString800(),
			StringTable.CachedString917(),
			StringTable.GetStringAt1541(),
			StringTable.GetString2539(),
			StringTable.GetString2540(),
			StringTable.CachedString930(),
			StringTable.GetString2541(),
			StringTable.LevelHeader(),
			StringTable.GetStringAt1450(),
			StringTable.GetStringAt1581(),
			StringTable.GetString2542(),
			StringTable.CachedString1000(),
			StringTable.GetString2543(),
			StringTable.GetString2544(),
			StringTable.GetStringAt1463(),
			StringTable.GetString2545(),
			StringTable.GetString2546(),
			StringTable.GetStringAt1542(),
			StringTable.CachedString919(),
			StringTable.GetString2547()
		};
		for (int i = 0; i < headers.Length; i++)
		{
			IXLCell cell = sheet.Cell(1, i + 1);
			cell.Value = headers[i];
			cell.Style.Font.Bold = true;
		}
		int row = 2;
		foreach (ExportRecord item in entries)
		{
			sheet.Cell(row, 1).Value = item.SourceName;
			sheet.Cell(row, 2).Value = item.SourcePath;
			sheet.Cell(row, 3).Value = item.TargetName;
			sheet.Cell(row, 4).Value = item.TargetPath;
			sheet.Cell(row, 5).Value = item.Category;
			sheet.Cell(row, 6).Value = item.Description;
			sheet.Cell(row, 7).Value = item.Prefix;
			sheet.Cell(row, 8).Value = item.Suffix;
			sheet.Cell(row, 9).Value = item.Header;
			sheet.Cell(row, 10).Value = item.Footer;
			sheet.Cell(row, 11).Value = item.Label;
			sheet.Cell(row, 12).Value = item.Notes;
			sheet.Cell(row, 13).Value = item.Code;
			sheet.Cell(row, 14).Value = item.Reference;
			sheet.Cell(row, 15).Value = item.Scale;
			sheet.Cell(row, 16).Value = item.Count;
			sheet.Cell(row, 17).Value = item.Title;
			// Column 18 flags rows built from unattached fittings.
			sheet.Cell(row, 18).Value = (item.IsEnabled ? StringTable.GetStringAt1544() : StringTable.EmptyText());
			bool truncated;
			// Primary ids come before attached fitting ids; column 20 flags when the list was cut
			// at MaxIdListLength.
			string ids = JoinIds(item.ElementIds.Concat(item.SecondaryElementIds), out truncated);
			sheet.Cell(row, 19).Value = ids;
			sheet.Cell(row, 20).Value = (truncated ? StringTable.GetStringAt1544() : StringTable.EmptyText());
			sheet.Cell(row, 21).Value = item.Tooltip;
			sheet.Cell(row, 22).Value = item.Owner;
			sheet.Cell(row, 23).Value = item.Comment;
			sheet.Cell(row, 24).Value = item.Status;
			row++;
		}
		// Freezes the header row and widens each column to fit its content once all rows are
		// written.
		sheet.SheetView.FreezeRows(1);
		sheet.Columns().AdjustToContents();
	}

	/// <summary>
	/// Writes one row per element id, with the group's ids first and then its attached fittings.
	/// The row counter is threaded through WriteElementRow, which returns the next free row.
	/// </summary>
	private static void WriteElementsSheet(XLWorkbook workbook, Document document, List<ExportRecord> entries)
	{
		IXLWorksheet sheet = workbook.Worksheets.Add(StringTable.CachedString1000());
		string[] headers = new string[17]
		{
			StringTable.GetStringAt1458(),
			StringTable.GetStringAt1460(),
			StringTable.GetString2548(),
			StringTable.CachedString800(),
			StringTable.CachedString917(),
			StringTable.GetStringAt1541(),
			StringTable.CachedString930(),
			StringTable.GetString2541(),
			StringTable.LevelHeader(),
			StringTable.GetStringAt1447(),
			StringTable.GetStringAt1454(),
			StringTable.GetStringAt1456(),
			StringTable.GetStringAt1450(),
			StringTable.GetString2546(),
			StringTable.GetStringAt1542(),
			StringTable.CachedString919(),
			StringTable.GetString2547()
		};
		for (int i = 0; i < headers.Length; i++)
		{
			IXLCell cell = sheet.Cell(1, i + 1);
			cell.Value = headers[i];
			cell.Style.Font.Bold = true;
		}
		int row = 2;
		foreach (ExportRecord item in entries)
		{
			// Unattached fitting groups and attached fittings share the fitting role; other
			// records are labelled as length or as another kind by comparing Reference with the
			// length label.
			string role = (item.IsEnabled ? StringTable.GetCachedString2384() : ((item.Reference == StringTable.GetString2534()) ? StringTable.CachedString1762() : StringTable.GetString2549()));
			foreach (ElementId id in item.ElementIds)
			{
				row = WriteElementRow(sheet, row, document, id, item, role, isMember: false);
			}
			foreach (ElementId id in item.SecondaryElementIds)
			{
				row = WriteElementRow(sheet, row, document, id, item, StringTable.GetCachedString2384(), isMember: true);
			}
		}
		sheet.SheetView.FreezeRows(1);
		sheet.Columns().AdjustToContents();
	}

	/// <summary>
	/// Secondary members read their category, family, type, system and workset from the element
	/// itself, because the record describes the run they joined. When the id no longer resolves,
	/// element stays null and the getters fall back to empty text or the record's values.
	/// </summary>
	private static int WriteElementRow(IXLWorksheet sheet, int row, Document document, ElementId id, ExportRecord entry, string role, bool isMember)
	{
		Element element = null;
		try
		{
			element = document.GetElement(id);
		}
		catch
		{
		}
		sheet.Cell(row, 1).Value = ElementSelection.ToIdText(id);
		sheet.Cell(row, 2).Value = GetUniqueId(element);
		sheet.Cell(row, 3).Value = role;
		sheet.Cell(row, 4).Value = (isMember ? GetCategoryName(element) : entry.Category);
		sheet.Cell(row, 5).Value = (isMember ? GetFamilyName(document, element) : entry.Description);
		sheet.Cell(row, 6).Value = (isMember ? GetTypeName(document, element) : entry.Prefix);
		sheet.Cell(row, 7).Value = (isMember ? StringTable.EmptyText() : entry.Footer);
		sheet.Cell(row, 8).Value = entry.Label;
		sheet.Cell(row, 9).Value = entry.Notes;
		sheet.Cell(row, 10).Value = entry.SourceName;
		sheet.Cell(row, 11).Value = entry.SourcePath;
		sheet.Cell(row, 12).Value = entry.TargetName;
		sheet.Cell(row, 13).Value = entry.Code;
		sheet.Cell(row, 14).Value = (isMember && element != null) ? GetSystemName(element) : entry.Tooltip;
		sheet.Cell(row, 15).Value = (isMember && element != null) ? GetWorksetName(document, element) : entry.Owner;
		// The live element's comment is shown even for length groups, which were not split by
		// comment, so rows in one group can show different comments.
		sheet.Cell(row, 16).Value = ((element != null) ? GetComments(element) : entry.Comment);
		sheet.Cell(row, 17).Value = ((element != null) ? GetTypeNote(document, element) : entry.Status);
		return row + 1;
	}

	private static void WriteInfoSheet(XLWorkbook workbook, Document document, List<ExportRecord> entries, string description, string remarks)
	{
		IXLWorksheet sheet = workbook.Worksheets.Add(StringTable.GetStringAt1444());
		sheet.Cell(1, 1).Value = StringTable.StringAt465();
		sheet.Cell(1, 2).Value = StringTable.StringAt571();
		sheet.Cell(1, 1).Style.Font.Bold = true;
		sheet.Cell(1, 2).Style.Font.Bold = true;
		// Counts both primary and attached fitting ids, so this can exceed the sum of the Count
		// fields.
		int elementCount = entries.Sum((ExportRecord entry) => entry.ElementIds.Count + entry.SecondaryElementIds.Count);
		AddRow(2, StringTable.GetStringAt1445(), document.Title ?? StringTable.EmptyText());
		AddRow(3, StringTable.GetString2550(), description);
		AddRow(4, StringTable.StringAt470(), remarks ?? StringTable.EmptyText());
		// Uses the local time at export, formatted with a pattern from the string table.
		AddRow(5, StringTable.GetString2551(), DateTime.Now.ToString(StringTable.GetStringAt1553()));
		AddRow(6, StringTable.GetStringAt1555(), entries.Count.ToString());
		AddRow(7, StringTable.GetString2552(), elementCount.ToString());
		AddRow(8, StringTable.GetString2553(), StringTable.GetString2534());
		AddRow(9, StringTable.GetString2554(), StringTable.GetString2555());
		AddRow(10, StringTable.GetString2556(), StringTable.GetString2557());
		AddRow(11, StringTable.GetString2558(), GetProjectUniqueId(document));
		AddRow(12, StringTable.GetString2559(), StringTable.GetString2560());
		AddRow(13, StringTable.StringAt457(), StringTable.GetString2561());
		AddRow(14, StringTable.GetString2562(), StringTable.GetString2563());
		AddRow(15, StringTable.GetString2564(), StringTable.GetString2565());
		sheet.Columns().AdjustToContents();

		// Local helper that writes a label in column 1 and its value in column 2 of the captured
		// info sheet.
		void AddRow(int row, string label, string value)
		{
			sheet.Cell(row, 1).Value = label;
			sheet.Cell(row, 2).Value = value;
		}
	}

	/// <summary>
	/// Adds ids in order, separated by commas, and stops at the first id that would push the text
	/// past MaxIdListLength, leaving the list cut at that point. The +1 reserves room for a comma
	/// even before the first id. For example, with 29995 characters built, a 5-character id needs
	/// 30001 and is dropped.
	/// </summary>
	private static string JoinIds(IEnumerable<ElementId> ids, out bool truncated)
	{
		truncated = false;
		StringBuilder stringBuilder = new StringBuilder();
		foreach (ElementId id in ids)
		{
			string text = ElementSelection.ToIdText(id);
			if (stringBuilder.Length + text.Length + 1 > MaxIdListLength)
			{
				truncated = true;
				break;
			}
			if (stringBuilder.Length > 0)
			{
				stringBuilder.Append(',');
			}
			stringBuilder.Append(text);
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Returns empty text for a null document, missing project information or any exception.
	/// </summary>
	public static string GetProjectUniqueId(Document document)
	{
		try
		{
			return document?.ProjectInformation?.UniqueId ?? StringTable.EmptyText();
		}
		catch
		{
			return StringTable.EmptyText();
		}
	}

	private static string GetUniqueId(Element element)
	{
		try
		{
			return element?.UniqueId ?? StringTable.EmptyText();
		}
		catch
		{
			return StringTable.EmptyText();
		}
	}

	/// <summary>
	/// Breadth-first search over connected elements, layer by layer, up to MaxSearchDepth layers.
	/// Within one layer every neighbour that is a run is compared, and the one whose size holds the
	/// largest number wins; on a tie the first found is kept. A layer with any run ends the search
	/// at once, so a nearer small run beats a farther large one.
	/// </summary>
	private static ExportRecord FindConnectedEntry(Element start, Dictionary<ElementId, ExportRecord> runEntries)
	{
		HashSet<ElementId> visited = new HashSet<ElementId> { start.Id };
		List<Element> frontier = new List<Element> { start };
		for (int depth = 0; depth < MaxSearchDepth && frontier.Count > 0; depth++)
		{
			List<Element> next = new List<Element>();
			ExportRecord best = null;
			// Starts below zero, so a run whose size has no digits (value 0) can still be picked.
			double bestSize = -1.0;
			foreach (Element current in frontier)
			{
				foreach (Element neighbour in GetConnectedElements(current))
				{
					if (runEntries.TryGetValue(neighbour.Id, out var entry))
					{
						double size = GetLargestNumber(entry.Footer);
						if (size > bestSize)
						{
							bestSize = size;
							best = entry;
						}
					}
					else if (visited.Add(neighbour.Id) && IsTraversable(neighbour))
					{
						next.Add(neighbour);
					}
				}
			}
			if (best != null)
			{
				return best;
			}
			frontier = next;
		}
		return null;
	}

	/// <summary>
	/// Compares the category id with each traversable category; a null category or any exception
	/// gives false.
	/// </summary>
	private static bool IsTraversable(Element element)
	{
		try
		{
			ElementId categoryId = element.Category?.Id;
			if (categoryId == null)
			{
				return false;
			}
			BuiltInCategory[] categories = TraversableCategories;
			foreach (BuiltInCategory builtInCategory in categories)
			{
				if (categoryId == new ElementId(builtInCategory))
				{
					return true;
				}
			}
			return false;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Tries the fitting's MEP part type first and falls back to substring checks on the
	/// lower-cased family name. The first matching check wins, so their order decides the result
	/// when a name contains more than one key. Contains here is case-sensitive, so a key can only
	/// match when its string table value is in lower case.
	/// </summary>
	private static string GetFittingKind(Document document, Element element)
	{
		try
		{
			if (element is FamilyInstance familyInstance && familyInstance.MEPModel is MechanicalFitting mechanicalFitting)
			{
				switch (mechanicalFitting.PartType)
				{
				case PartType.Elbow:
					return StringTable.GetString2566();
				case PartType.Tee:
					return StringTable.GetString2567();
				case PartType.Cross:
					return StringTable.GetString2568();
				case PartType.Transition:
					return StringTable.GetString2569();
				case PartType.Union:
					return StringTable.GetString2570();
				case PartType.Cap:
					return StringTable.GetString2571();
				// Part types without a fixed label become readable text, except ignored ones,
				// which break out to the family-name checks.
				default:
				{
					string partType = mechanicalFitting.PartType.ToString();
					if (!IgnoredPartTypes.Contains(partType))
					{
						return SplitCamelCase(partType);
					}
					break;
				}
				// All tap and spud part types share one label.
				case PartType.TapPerpendicular:
				case PartType.TapAdjustable:
				case PartType.SpudPerpendicular:
				case PartType.SpudAdjustable:
					return StringTable.GetString2572();
				}
			}
		}
		catch
		{
		}
		string familyText = GetFamilyName(document, element).ToLowerInvariant();
		if (familyText.Contains(StringTable.GetString2573()) || familyText.Contains(StringTable.GetString2574()))
		{
			return StringTable.GetString2566();
		}
		if (familyText.Contains(StringTable.GetString2575()))
		{
			return StringTable.GetString2567();
		}
		if (familyText.Contains(StringTable.GetString2576()) || familyText.Contains(StringTable.GetString2577()))
		{
			return StringTable.GetString2569();
		}
		if (familyText.Contains(StringTable.GetString2578()))
		{
			return StringTable.GetString2568();
		}
		if (familyText.Contains(StringTable.GetString2579()))
		{
			return StringTable.GetString2571();
		}
		if (familyText.Contains(StringTable.GetString2580()))
		{
			return StringTable.GetString2570();
		}
		if (familyText.Contains(StringTable.GetString2581()) || familyText.Contains(StringTable.GetString2582()))
		{
			return StringTable.GetString2583();
		}
		if (familyText.Contains(StringTable.GetString2584()))
		{
			return StringTable.GetString2585();
		}
		if (familyText.Contains(StringTable.GetString2586()) || familyText.Contains(StringTable.GetString2587()))
		{
			return StringTable.GetString2588();
		}
		if (familyText.Contains(StringTable.GetString2589()))
		{
			return StringTable.GetString2590();
		}
		if (familyText.Contains(StringTable.GetString2591()))
		{
			return StringTable.GetString2592();
		}
		if (familyText.Contains(StringTable.GetString2593()))
		{
			return StringTable.GetString2594();
		}
		if (familyText.Contains(StringTable.GetString2595()))
		{
			return StringTable.GetString2596();
		}
		if (familyText.Contains(StringTable.GetString2597()))
		{
			return StringTable.GetString2598();
		}
		if (familyText.Contains(StringTable.GetString2599()) || familyText.Contains(StringTable.GetString2600()))
		{
			return StringTable.GetString2601();
		}
		if (familyText.Contains(StringTable.GetString2602()))
		{
			return StringTable.GetString2603();
		}
		if (familyText.Contains(StringTable.GetString2604()))
		{
			return StringTable.GetString2605();
		}
		if (familyText.Contains(StringTable.GetString2606()) || familyText.Contains(StringTable.GetString2607()))
		{
			return StringTable.GetString2608();
		}
		// Last resort: the family name with its first two dash parts removed, or the stripped type
		// name, cut to at most four words. If both are blank, a fixed fallback label is used.
		string shortName = StripTypePrefix(GetFamilyName(document, element));
		if (string.IsNullOrWhiteSpace(shortName))
		{
			shortName = StripTypePrefixAndSuffix(GetTypeName(document, element));
		}
		shortName = ShortenName(shortName);
		if (!string.IsNullOrWhiteSpace(shortName))
		{
			return shortName;
		}
		return StringTable.GetCachedString2384();
	}

	/// <summary>
	/// Adds a space before each capital letter that follows a non-capital, so "MultiPort" becomes
	/// "Multi Port". A run of capitals stays joined.
	/// </summary>
	private static string SplitCamelCase(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return text;
		}
		StringBuilder stringBuilder = new StringBuilder(text.Length + 6);
		for (int i = 0; i < text.Length; i++)
		{
			if (i > 0 && char.IsUpper(text[i]) && !char.IsUpper(text[i - 1]))
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append(text[i]);
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// When the name starts with the string table prefix, the first two characters are removed. The
	/// rest is split into words, and at most four words are kept and joined with the separator.
	/// </summary>
	private static string ShortenName(string name)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			return StringTable.EmptyText();
		}
		if (name.StartsWith(StringTable.GetString2609(), StringComparison.OrdinalIgnoreCase))
		{
			name = name.Substring(2);
		}
		string[] words = name.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries);
		return string.Join(StringTable.StringAt698(), words.Take(4));
	}

	/// <summary>
	/// Gathers the distinct owners of every connector reference, excluding the element itself. A
	/// connector or reference that throws is skipped, and an element without connectors gives an
	/// empty list.
	/// </summary>
	private static List<Element> GetConnectedElements(Element element)
	{
		List<Element> list = new List<Element>();
		HashSet<ElementId> seen = new HashSet<ElementId>();
		ConnectorManager connectorManager = GetConnectorManager(element);
		if (connectorManager == null)
		{
			return list;
		}
		foreach (Connector connector in connectorManager.Connectors)
		{
			ConnectorSet allRefs;
			try
			{
				allRefs = connector.AllRefs;
			}
			catch
			{
				continue;
			}
			foreach (Connector reference in allRefs)
			{
				Element owner;
				try
				{
					owner = reference.Owner;
				}
				catch
				{
					continue;
				}
				if (owner != null && !(owner.Id == element.Id) && seen.Add(owner.Id))
				{
					list.Add(owner);
				}
			}
		}
		return list;
	}

	/// <summary>
	/// Only MEP curves and family instances with an MEP model have connectors; anything else
	/// returns null.
	/// </summary>
	private static ConnectorManager GetConnectorManager(Element element)
	{
		if (element is MEPCurve mEPCurve)
		{
			return mEPCurve.ConnectorManager;
		}
		if (element is FamilyInstance familyInstance)
		{
			return familyInstance.MEPModel?.ConnectorManager;
		}
		return null;
	}

	/// <summary>
	/// Gives the same label that CollectEntries builds as familyLabel. Unlike CollectEntries, a
	/// blank type name returns empty text instead of falling back to a family parameter.
	/// </summary>
	public static string GetDisplayName(Document document, Element element)
	{
		string typeName = GetTypeName(document, element);
		if (string.IsNullOrWhiteSpace(typeName))
		{
			return StringTable.EmptyText();
		}
		return MergeFamilyName(StripTypePrefixAndSuffix(typeName), GetFamilyName(document, element));
	}

	/// <summary>
	/// Returns the size only for categories in SizedLengthCategories; the other length categories,
	/// and any exception, give empty text.
	/// </summary>
	public static string GetMarkForCategory(Element element)
	{
		try
		{
			Category category = element.Category;
			if (category == null)
			{
				return StringTable.EmptyText();
			}
			foreach (int item in SizedLengthCategories)
			{
				if (category.Id == new ElementId((BuiltInCategory)item))
				{
					return GetSize(element);
				}
			}
		}
		catch
		{
		}
		return StringTable.EmptyText();
	}

	/// <summary>
	/// With at least four dash-separated parts, drops the first two and the last one and joins the
	/// rest with the string table separator. For example, "A-B-C-D" gives "C" and "A-B-C-D-E" gives
	/// "C", the separator, and "D". With fewer parts, or a blank middle, the trimmed name is
	/// returned.
	/// </summary>
	private static string StripTypePrefixAndSuffix(string name)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			return StringTable.EmptyText();
		}
		string trimmed = name.Trim();
		string[] parts = trimmed.Split('-');
		if (parts.Length < 4)
		{
			return trimmed;
		}
		string middle = string.Join(StringTable.StringAt544(), (from part in parts.Skip(2).Take(parts.Length - 3)
			select part).ToList()).Trim();
		if (middle.Length != 0)
		{
			return middle;
		}
		return trimmed;
	}

	/// <summary>
	/// With at least three dash-separated parts, drops the first two and keeps the rest. For
	/// example, "A-B-C-D" gives "C", the separator, and "D".
	/// </summary>
	private static string StripTypePrefix(string name)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			return StringTable.EmptyText();
		}
		string trimmed = name.Trim();
		string[] parts = trimmed.Split('-');
		if (parts.Length < 3)
		{
			return trimmed;
		}
		string rest = string.Join(StringTable.StringAt544(), (from part in parts.Skip(2)
			select part).ToList()).Trim();
		if (rest.Length != 0)
		{
			return rest;
		}
		return trimmed;
	}

	/// <summary>
	/// Appends to the type label each word of the prefix-stripped family name that is not already
	/// present, ignoring case, so repeated words appear once. For example, type words Pipe and
	/// Steel with family words Steel and Welded add only Welded. When either side is empty, the
	/// other is returned alone.
	/// </summary>
	private static string MergeFamilyName(string typeLabel, string familyName)
	{
		string familyPart = StripTypePrefix(familyName);
		typeLabel = (typeLabel ?? StringTable.EmptyText()).Trim();
		if (string.IsNullOrWhiteSpace(familyPart))
		{
			return typeLabel;
		}
		if (typeLabel.Length == 0)
		{
			return familyPart.Trim();
		}
		HashSet<string> known = new HashSet<string>(typeLabel.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
		List<string> added = new List<string>();
		string[] words = familyPart.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries);
		foreach (string word in words)
		{
			if (known.Add(word))
			{
				added.Add(word);
			}
		}
		if (added.Count != 0)
		{
			return typeLabel + StringTable.StringAt698() + string.Join(StringTable.StringAt698(), added);
		}
		return typeLabel;
	}

	/// <summary>
	/// Collects instances only, never types; a category the collector rejects gives an empty list
	/// instead of an exception.
	/// </summary>
	private static ICollection<Element> CollectInstances(Document document, BuiltInCategory category)
	{
		try
		{
			return new FilteredElementCollector(document).OfCategory(category).WhereElementIsNotElementType().ToElements();
		}
		catch
		{
			return new List<Element>();
		}
	}

	/// <summary>
	/// Tries a built-in parameter first, then three named parameters in order. Each is read as a
	/// string, or as its display value when it is not stored as text. The first non-blank value is
	/// trimmed and returned; otherwise the result is empty text.
	/// </summary>
	private static string GetSize(Element element)
	{
		try
		{
			Parameter parameter = element.get_Parameter((BuiltInParameter)(-1114240));
			if (parameter != null && parameter.HasValue)
			{
				string text = parameter.AsString();
				if (!string.IsNullOrWhiteSpace(text))
				{
					return text.Trim();
				}
			}
		}
		catch
		{
		}
		string[] names = new string[3]
		{
			StringTable.CachedString930(),
			StringTable.GetString2610(),
			StringTable.GetString2611()
		};
		foreach (string name in names)
		{
			try
			{
				Parameter parameter2 = element.LookupParameter(name);
				if (parameter2 == null || !parameter2.HasValue)
				{
					continue;
				}
				string text2 = ((parameter2.StorageType == StorageType.String) ? parameter2.AsString() : parameter2.AsValueString());
				if (!string.IsNullOrWhiteSpace(text2))
				{
					return text2.Trim();
				}
			}
			catch
			{
			}
		}
		return StringTable.EmptyText();
	}

	/// <summary>
	/// Returns the largest run of consecutive digits as a number, used to compare sizes. For
	/// example, "150x100" gives 150, and "12.5" gives 12 because the dot splits it into 12 and 5.
	/// Text with no digits gives 0.
	/// </summary>
	private static double GetLargestNumber(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return 0.0;
		}
		double largest = 0.0;
		double current = 0.0;
		bool inNumber = false;
		string source = text;
		for (int i = 0; i < source.Length; i++)
		{
			char ch = source[i];
			if (char.IsDigit(ch))
			{
				// Subtracting the code of '0' turns the digit character into its value.
				current = current * 10.0 + (double)(ch - 48);
				inNumber = true;
				continue;
			}
			if (inNumber && current > largest)
			{
				largest = current;
			}
			current = 0.0;
			inNumber = false;
		}
		// Catches a number that runs to the end of the text.
		if (inNumber && current > largest)
		{
			largest = current;
		}
		return largest;
	}

	/// <summary>
	/// Returns the curve length in metres, or 0 when there is none or the read fails.
	/// </summary>
	private static double GetLength(Element element)
	{
		try
		{
			Parameter parameter = element.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
			if (parameter == null || !parameter.HasValue)
			{
				return 0.0;
			}
			return UnitUtils.ConvertFromInternalUnits(parameter.AsDouble(), UnitTypeId.Meters);
		}
		catch
		{
			return 0.0;
		}
	}

	private static string GetCategoryName(Element element)
	{
		try
		{
			return element.Category?.Name ?? StringTable.EmptyText();
		}
		catch
		{
			return StringTable.EmptyText();
		}
	}

	/// <summary>
	/// Family instances take their symbol's name; other elements take the name of their type
	/// element.
	/// </summary>
	private static string GetTypeName(Document document, Element element)
	{
		try
		{
			if (element is FamilyInstance familyInstance)
			{
				return ((Element)familyInstance.Symbol)?.Name ?? StringTable.EmptyText();
			}
			// An element with no type resolves to null here and returns empty text.
			return document.GetElement(element.GetTypeId())?.Name ?? StringTable.EmptyText();
		}
		catch
		{
			return StringTable.EmptyText();
		}
	}

	private static string GetFamilyName(Document document, Element element)
	{
		try
		{
			if (element is FamilyInstance familyInstance)
			{
				return familyInstance.Symbol?.Family?.Name ?? StringTable.EmptyText();
			}
			// Non-instances report the FamilyName of their ElementType, or empty text when the
			// type is not an ElementType.
			return (document.GetElement(element.GetTypeId()) as ElementType)?.FamilyName ?? StringTable.EmptyText();
		}
		catch
		{
			return StringTable.EmptyText();
		}
	}

	private static string GetSystemName(Element element)
	{
		return GetParameterText(element, (BuiltInParameter)(-1140325));
	}

	/// <summary>
	/// Gives empty text for non-workshared documents, where worksets do not apply.
	/// </summary>
	private static string GetWorksetName(Document document, Element element)
	{
		try
		{
			if (document == null || !document.IsWorkshared)
			{
				return StringTable.EmptyText();
			}
			WorksetTable worksetTable = document.GetWorksetTable();
			if (worksetTable == null)
			{
				return StringTable.EmptyText();
			}
			return worksetTable.GetWorkset(element.WorksetId)?.Name ?? StringTable.EmptyText();
		}
		catch
		{
			return StringTable.EmptyText();
		}
	}

	private static string GetComments(Element element)
	{
		return GetParameterText(element, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
	}

	/// <summary>
	/// Reads the note from the element's type, not from the instance.
	/// </summary>
	private static string GetTypeNote(Document document, Element element)
	{
		try
		{
			if (document == null || element == null)
			{
				return StringTable.EmptyText();
			}
			Element type = document.GetElement(element.GetTypeId());
			if (type == null)
			{
				return StringTable.EmptyText();
			}
			return GetParameterText(type, (BuiltInParameter)(-1001405));
		}
		catch
		{
			return StringTable.EmptyText();
		}
	}

	/// <summary>
	/// Shared reader for built-in parameters: trims text values, and gives empty text for missing,
	/// blank or failing reads.
	/// </summary>
	private static string GetParameterText(Element element, BuiltInParameter builtInParameter)
	{
		try
		{
			Parameter parameter = element.get_Parameter(builtInParameter);
			if (parameter != null && parameter.HasValue)
			{
				string text = ((parameter.StorageType == StorageType.String) ? parameter.AsString() : parameter.AsValueString());
				if (!string.IsNullOrWhiteSpace(text))
				{
					return text.Trim();
				}
			}
		}
		catch
		{
		}
		return StringTable.EmptyText();
	}

	/// <summary>
	/// Uses the element's own level when it resolves to a Level, otherwise the start level
	/// parameter's display value.
	/// </summary>
	private static string GetLevelName(Document document, Element element)
	{
		try
		{
			if (document.GetElement(element.LevelId) is Level level)
			{
				return ((Element)level).Name;
			}
			Parameter parameter = element.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM);
			if (parameter != null && parameter.HasValue)
			{
				return parameter.AsValueString() ?? StringTable.EmptyText();
			}
		}
		catch
		{
		}
		return StringTable.EmptyText();
	}

	/// <summary>
	/// Looks up a parameter by name. A blank name, a missing value or a failure gives empty text,
	/// and the value is returned untrimmed.
	/// </summary>
	private static string GetParameterByName(Element element, string parameterName)
	{
		if (string.IsNullOrWhiteSpace(parameterName))
		{
			return StringTable.EmptyText();
		}
		try
		{
			Parameter parameter = element.LookupParameter(parameterName);
			if (parameter == null || !parameter.HasValue)
			{
				return StringTable.EmptyText();
			}
			return ((parameter.StorageType != StorageType.String) ? parameter.AsValueString() : parameter.AsString()) ?? StringTable.EmptyText();
		}
		catch
		{
			return StringTable.EmptyText();
		}
	}
}
