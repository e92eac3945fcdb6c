/*
 * Builds an audit workbook of a Revit model with ClosedXML, and later uses it as a snapshot to
 * compare the model against or to restore it from. ExportWorkbook gathers levels, located
 * elements, open ends from DisconnectedFinder and model warnings, then writes a summary sheet plus
 * one sheet per list, with all lengths in millimetres. CompareWorkbookToModel and
 * RepairFromWorkbook read those sheets back by the same sheet names and fixed column positions,
 * and match rows to model items by integer element id. The compare produces sorted difference
 * records, while the repair moves levels and elements back inside one transaction group. The
 * collectors swallow per-item exceptions, so a partly unreadable model gives shorter lists rather
 * than a failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using App.Resources;

using ClosedXML.Excel;

using Autodesk.Revit.DB;


namespace ElementPlacement
{
	/// <summary>
	/// Stateless: every method works only on the document and workbook passed in. The workbook
	/// written by ExportWorkbook is the only link between an export and a later compare or repair.
	/// </summary>
	public static class ModelAuditReport
	{
		/// <summary>
		/// Revit stores lengths in feet, so multiplying by this gives millimetres (10 ft becomes
		/// 3048 mm), and dividing turns workbook values back into feet.
		/// </summary>
		private const double MillimetersPerFoot = 304.8;

		/// <summary>
		/// Level elevation threshold in millimetres, used by both the level compare and the level
		/// repair; a difference must be strictly greater than this to count.
		/// </summary>
		public const double Tolerance = 1.0;

		private const string SnapshotSheet = "Snapshot";

		private const string LevelsSheet = "Levels";

		private const string ElementsSheet = "Elements";

		private const string OpenEndsSheet = "Open Ends";

		private const string WarningsSheet = "Warnings";

		/// <summary>
		/// Returns true only after SaveAs succeeds, and the summary counts are filled only then. On
		/// failure the caller gets a summary holding just the path in Message and zero counts, plus
		/// an error text.
		/// </summary>
		public static bool ExportWorkbook(Document doc, ICollection<BuiltInCategory> categories, string path, out ExportSummary summary, out string error)
		{
			ExportSummary result = new ExportSummary();
			result.Message = path;
			summary = result;
			error = null;
			try
			{
				// All four lists are gathered before the workbook is built, so the summary counts
				// and the detail sheets come from the same pass over the model.
				List<LevelRecord> levels = CollectLevels(doc);
				List<ElementRecord> elements = CollectElements(doc, categories);
				List<PELBEZA.Models.DisconnectedItem> openEnds = CollectOpenEnds(doc);
				List<string> warnings = CollectWarnings(doc);
				using (XLWorkbook workbook = new XLWorkbook())
				{
					// This first sheet holds only labels and counts; neither the compare nor the
					// repair reads it back.
					IXLWorksheet sheet = workbook.Worksheets.Add(StringTable.BR());
					sheet.Cell(1, 1).Value = StringTable.GetString2503();
					sheet.Cell(1, 1).Style.Font.Bold = true;
					sheet.Cell(2, 1).Value = StringTable.Bq();
					sheet.Cell(2, 2).Value = GetDocumentTitle(doc);
					sheet.Cell(3, 1).Value = StringTable.GetString2504();
					sheet.Cell(3, 2).Value = DateTime.Now.ToString(StringTable.CachedString899());
					sheet.Cell(4, 1).Value = StringTable.CachedString1844();
					sheet.Cell(4, 2).Value = levels.Count;
					sheet.Cell(5, 1).Value = StringTable.CachedString1000();
					sheet.Cell(5, 2).Value = elements.Count;
					sheet.Cell(6, 1).Value = StringTable.GetString2505();
					sheet.Cell(6, 2).Value = openEnds.Count;
					sheet.Cell(7, 1).Value = StringTable.GetString2506();
					sheet.Cell(7, 2).Value = warnings.Count;
					sheet.Column(1).Width = 16.0;
					sheet.Column(2).Width = 52.0;
					// Each detail sheet is named by a StringTable entry that the compare and
					// repair readers look up again, and its columns are read back by position.
					// Sheet names and column order here must therefore stay in step with those
					// readers.
					WriteLevelsSheet(workbook, levels);
					WriteElementsSheet(workbook, elements);
					WriteOpenEndsSheet(workbook, openEnds);
					WriteWarningsSheet(workbook, warnings);
					workbook.SaveAs(path);
				}
				summary.LevelCount = levels.Count;
				summary.ElementCount = elements.Count;
				summary.OpenEndCount = openEnds.Count;
				summary.WarningCount = warnings.Count;
				return true;
			}
			catch (System.IO.IOException)
			{
				// An IOException maps to one fixed StringTable message, while any other exception
				// passes its own message through.
				error = StringTable.GetString2507();
				return false;
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Reads every Level into a record with its elevation in millimetres rounded to two places
		/// (10 ft gives 3048.00) and returns the records ordered from lowest to highest elevation.
		/// A level that throws is skipped, and a failure of the collector itself returns whatever
		/// was gathered so far, possibly nothing.
		/// </summary>
		private static List<LevelRecord> CollectLevels(Document doc)
		{
			List<LevelRecord> list = new List<LevelRecord>();
			try
			{
				foreach (Level level in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
				{
					try
					{
						list.Add(new LevelRecord
						{
							Id = ToInt(level.Id),
							LevelName = level.Name ?? StringTable.cv(),
							Elevation = Math.Round(level.Elevation * MillimetersPerFoot, 2)
						});
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
			return list.OrderBy((LevelRecord x) => x.Elevation).ToList();
		}

		/// <summary>
		/// Gathers placed instances that have a point or curve location, with coordinates in
		/// millimetres and names for category, type and level. A null or empty category set means
		/// no category filter, and if building the collector throws, an empty list comes back.
		/// </summary>
		private static List<ElementRecord> CollectElements(Document doc, ICollection<BuiltInCategory> categories)
		{
			List<ElementRecord> list = new List<ElementRecord>();
			FilteredElementCollector collector;
			try
			{
				collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
				if (categories != null && categories.Count > 0)
				{
					collector = collector.WherePasses(new ElementMulticategoryFilter(categories.ToList()));
				}
			}
			catch
			{
				return list;
			}
			foreach (Element element in collector)
			{
				try
				{
					Location location = element.Location;
					// Elements with no location, or with a location that is neither a point nor a
					// non-null curve, are left out, so they never appear in exports, comparisons
					// or repairs.
					if (location == null)
					{
						continue;
					}
					ElementRecord record = new ElementRecord
					{
						Id = ToInt(element.Id)
					};
					if (location is LocationPoint locationPoint)
					{
						XYZ point = locationPoint.Point;
						// A point element gets its end equal to its start, so in later comparisons
						// its end distance equals its start distance.
						record.X = record.EndX = ToMillimeters(point.X);
						record.Y = record.EndY = ToMillimeters(point.Y);
						record.Z = record.EndZ = ToMillimeters(point.Z);
					}
					else if (location is LocationCurve locationCurve && locationCurve.Curve != null)
					{
						// Indices 0 and 1 are the curve's start and end; a wall drawn from (0,0,0)
						// to (10,0,0) ft gives start X 0 and end X 3048 mm.
						XYZ start = locationCurve.Curve.GetEndPoint(0);
						XYZ end = locationCurve.Curve.GetEndPoint(1);
						record.X = ToMillimeters(start.X);
						record.Y = ToMillimeters(start.Y);
						record.Z = ToMillimeters(start.Z);
						record.EndX = ToMillimeters(end.X);
						record.EndY = ToMillimeters(end.Y);
						record.EndZ = ToMillimeters(end.Z);
						record.IsLinear = true;
					}
					else
					{
						continue;
					}
					// Each name lookup has its own try, so one failing lookup falls back to
					// StringTable.cv() without losing the coordinates already read.
					try
					{
						record.CategoryName = element.Category?.Name ?? StringTable.cv();
					}
					catch
					{
						record.CategoryName = StringTable.cv();
					}
					try
					{
						record.TypeName = doc.GetElement(element.GetTypeId())?.Name ?? StringTable.cv();
					}
					catch
					{
						record.TypeName = StringTable.cv();
					}
					try
					{
						record.LevelName = doc.GetElement(element.LevelId)?.Name ?? StringTable.cv();
					}
					catch
					{
						record.LevelName = StringTable.cv();
					}
					list.Add(record);
				}
				catch
				{
				}
			}
			return list;
		}

		/// <summary>
		/// A null result or any exception becomes an empty list, so an export or compare still goes
		/// ahead without open-end data.
		/// </summary>
		private static List<PELBEZA.Models.DisconnectedItem> CollectOpenEnds(Document doc)
		{
			try
			{
				return new global::Alignment.DisconnectedFinder().FindDisconnected(doc) ?? new List<PELBEZA.Models.DisconnectedItem>();
			}
			catch
			{
				return new List<PELBEZA.Models.DisconnectedItem>();
			}
		}

		/// <summary>
		/// Keeps each warning's description text in the order Revit returns them; the comparer uses
		/// only the count.
		/// </summary>
		private static List<string> CollectWarnings(Document doc)
		{
			List<string> list = new List<string>();
			try
			{
				foreach (FailureMessage warning in doc.GetWarnings())
				{
					try
					{
						list.Add(warning.GetDescriptionText() ?? StringTable.cv());
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
			return list;
		}

		/// <summary>
		/// Columns are 1 id, 2 name and 3 elevation in millimetres. Data starts at row 2 because
		/// WriteHeader fills row 1, and FilledRows starts reading at row 2 to match.
		/// </summary>
		private static void WriteLevelsSheet(XLWorkbook workbook, List<LevelRecord> items)
		{
			IXLWorksheet sheet = workbook.Worksheets.Add(StringTable.CachedString1844());
			WriteHeader(sheet, StringTable.StringAt440(), StringTable.StringAt439(), StringTable.GetString2508());
			int row = 2;
			foreach (LevelRecord item in items)
			{
				sheet.Cell(row, 1).Value = item.Id;
				sheet.Cell(row, 2).Value = item.LevelName;
				sheet.Cell(row, 3).Value = item.Elevation;
				row++;
			}
			sheet.Column(2).Width = 32.0;
			sheet.SheetView.FreezeRows(1);
		}

		/// <summary>
		/// Columns 1 to 10 are id, category, type, level, start X Y Z and end X Y Z in millimetres,
		/// and both readers address them by these numbers. IsLinear is not written, so records read
		/// back from the workbook keep it false.
		/// </summary>
		private static void WriteElementsSheet(XLWorkbook workbook, List<ElementRecord> items)
		{
			IXLWorksheet sheet = workbook.Worksheets.Add(StringTable.CachedString1000());
			WriteHeader(sheet, StringTable.StringAt440(), StringTable.CachedString800(), StringTable.CachedString918(), StringTable.X(), StringTable.GetString2509(), StringTable.GetString2510(), StringTable.GetString2511(), StringTable.GetString2512(), StringTable.GetString2513(), StringTable.GetString2514());
			int row = 2;
			foreach (ElementRecord item in items)
			{
				sheet.Cell(row, 1).Value = item.Id;
				sheet.Cell(row, 2).Value = item.CategoryName;
				sheet.Cell(row, 3).Value = item.TypeName;
				sheet.Cell(row, 4).Value = item.LevelName;
				sheet.Cell(row, 5).Value = item.X;
				sheet.Cell(row, 6).Value = item.Y;
				sheet.Cell(row, 7).Value = item.Z;
				sheet.Cell(row, 8).Value = item.EndX;
				sheet.Cell(row, 9).Value = item.EndY;
				sheet.Cell(row, 10).Value = item.EndZ;
				row++;
			}
			sheet.Column(2).Width = 24.0;
			sheet.Column(3).Width = 30.0;
			sheet.Column(4).Width = 18.0;
			sheet.SheetView.FreezeRows(1);
		}

		/// <summary>
		/// Only column 1, the id, is read back later; column 5 holds the item's OpenEnds count.
		/// </summary>
		private static void WriteOpenEndsSheet(XLWorkbook workbook, List<PELBEZA.Models.DisconnectedItem> items)
		{
			IXLWorksheet sheet = workbook.Worksheets.Add(StringTable.GetString2515());
			WriteHeader(sheet, StringTable.StringAt440(), StringTable.CachedString800(), StringTable.CachedString918(), StringTable.X(), StringTable.GetString2516(), StringTable.CachedString1769());
			int row = 2;
			foreach (PELBEZA.Models.DisconnectedItem item in items)
			{
				sheet.Cell(row, 1).Value = ToInt(item.Id);
				sheet.Cell(row, 2).Value = item.Category ?? StringTable.cv();
				sheet.Cell(row, 3).Value = item.TypeName ?? StringTable.cv();
				sheet.Cell(row, 4).Value = item.Level ?? StringTable.cv();
				sheet.Cell(row, 5).Value = item.OpenEnds;
				sheet.Cell(row, 6).Value = item.Severity ?? StringTable.cv();
				row++;
			}
			sheet.Column(2).Width = 24.0;
			sheet.Column(3).Width = 30.0;
			sheet.SheetView.FreezeRows(1);
		}

		/// <summary>
		/// One description per row; the comparer reads back only how many non-blank rows there are.
		/// </summary>
		private static void WriteWarningsSheet(XLWorkbook workbook, List<string> items)
		{
			IXLWorksheet sheet = workbook.Worksheets.Add(StringTable.GetString2506());
			WriteHeader(sheet, StringTable.StringAt566());
			int row = 2;
			foreach (string item in items)
			{
				sheet.Cell(row, 1).Value = item;
				row++;
			}
			sheet.Column(1).Width = 110.0;
			sheet.SheetView.FreezeRows(1);
		}

		/// <summary>
		/// Writes the names into row 1 starting at column 1 and styles that row. Math.Max keeps the
		/// range at least one column wide when no names are passed.
		/// </summary>
		private static void WriteHeader(IXLWorksheet sheet, params string[] names)
		{
			for (int i = 0; i < names.Length; i++)
			{
				sheet.Cell(1, i + 1).Value = names[i];
			}
			IXLRange header = sheet.Range(1, 1, 1, Math.Max(names.Length, 1));
			header.Style.Font.Bold = true;
			header.Style.Fill.BackgroundColor = XLColor.FromHtml(StringTable.CachedString912());
			header.Style.Font.FontColor = XLColor.White;
		}

		/// <summary>
		/// Reads the snapshot workbook, recollects the live model, and returns one DifferenceRecord
		/// per change, sorted by GetKindRank and then by largest Difference. A sheet missing from
		/// the workbook leaves its snapshot empty, so every matching live item is reported as added
		/// or new. Any exception, including an unreadable file, yields an empty list with error
		/// set, so callers must check error to tell that apart from a model with no changes.
		/// </summary>
		public static List<DifferenceRecord> CompareWorkbookToModel(Document doc, string path, ICollection<BuiltInCategory> categories, out string error)
		{
			error = null;
			List<DifferenceRecord> list = new List<DifferenceRecord>();
			try
			{
				Dictionary<int, Tuple<string, double>> snapshotLevels = new Dictionary<int, Tuple<string, double>>();
				Dictionary<int, ElementRecord> snapshotElements = new Dictionary<int, ElementRecord>();
				HashSet<int> snapshotOpenIds = new HashSet<int>();
				int snapshotWarnings = 0;
				using (XLWorkbook workbook = new XLWorkbook(path))
				{
					if (workbook.TryGetWorksheet(StringTable.CachedString1844(), out IXLWorksheet levelSheet))
					{
						foreach (int row in FilledRows(levelSheet))
						{
							// Rows are keyed by id, so when an id appears twice the later row
							// wins. An id cell holding text that does not parse reads as 0.
							snapshotLevels[(int)ReadNumber(levelSheet, row, 1)] = Tuple.Create(ReadString(levelSheet, row, 2), ReadNumber(levelSheet, row, 3));
						}
					}
					if (workbook.TryGetWorksheet(StringTable.CachedString1000(), out IXLWorksheet elementSheet))
					{
						foreach (int row in FilledRows(elementSheet))
						{
							ElementRecord record = new ElementRecord
							{
								Id = (int)ReadNumber(elementSheet, row, 1),
								CategoryName = ReadString(elementSheet, row, 2),
								TypeName = ReadString(elementSheet, row, 3),
								LevelName = ReadString(elementSheet, row, 4),
								X = ReadNumber(elementSheet, row, 5),
								Y = ReadNumber(elementSheet, row, 6),
								Z = ReadNumber(elementSheet, row, 7),
								EndX = ReadNumber(elementSheet, row, 8),
								EndY = ReadNumber(elementSheet, row, 9),
								EndZ = ReadNumber(elementSheet, row, 10)
							};
							// The level column is read here because the comparer reports level
							// changes; the repair reader skips it.
							snapshotElements[record.Id] = record;
						}
					}
					if (workbook.TryGetWorksheet(StringTable.GetString2515(), out IXLWorksheet openEndSheet))
					{
						foreach (int row in FilledRows(openEndSheet))
						{
							snapshotOpenIds.Add((int)ReadNumber(openEndSheet, row, 1));
						}
					}
					if (workbook.TryGetWorksheet(StringTable.GetString2506(), out IXLWorksheet warningSheet))
					{
						// Only the row count is kept; warnings are not matched one by one.
						snapshotWarnings = FilledRows(warningSheet).Count();
					}
				}
				// A level in the model but not in the snapshot is reported as added with only
				// After set. A level present in both can yield both a moved and a renamed record.
				foreach (LevelRecord level in CollectLevels(doc))
				{
					if (!snapshotLevels.TryGetValue(level.Id, out Tuple<string, double> snapshot))
					{
						DifferenceRecord added = new DifferenceRecord();
						added.Kind = StringTable.GetString2517();
						added.ItemId = level.Id;
						added.Category = StringTable.CachedString1844();
						added.Name = level.LevelName;
						added.After = level.Elevation.ToString(StringTable.StringAt643());
						list.Add(added);
						continue;
					}
					// The model and snapshot are both in millimetres, as is Tolerance.
					// For example, 3000.00 against 3001.50 differs by 1.5 and is
					// reported.
					double difference = Math.Abs(level.Elevation - snapshot.Item2);
					if (difference > Tolerance)
					{
						DifferenceRecord moved = new DifferenceRecord();
						moved.Kind = StringTable.GetString2518();
						moved.ItemId = level.Id;
						moved.Category = StringTable.CachedString1844();
						moved.Name = level.LevelName;
						moved.Before = snapshot.Item2.ToString(StringTable.StringAt643());
						moved.After = level.Elevation.ToString(StringTable.StringAt643());
						moved.Difference = difference;
						list.Add(moved);
					}
					// Names are compared ordinally, so a change of letter case alone counts as a
					// rename.
					if (!string.Equals(level.LevelName, snapshot.Item1, StringComparison.Ordinal))
					{
						DifferenceRecord renamed = new DifferenceRecord();
						renamed.Kind = StringTable.GetString2519();
						renamed.ItemId = level.Id;
						renamed.Category = StringTable.CachedString1844();
						renamed.Name = StringTable.StringAt439();
						renamed.Before = snapshot.Item1;
						renamed.After = level.LevelName;
						list.Add(renamed);
					}
				}
				// CollectLevels runs again here to find snapshot ids no longer in the model. Each
				// of those becomes a removed record carrying the snapshot name and elevation.
				foreach (int removedId in snapshotLevels.Keys.Except(CollectLevels(doc).Select((LevelRecord x) => x.Id)))
				{
					DifferenceRecord removed = new DifferenceRecord();
					removed.Kind = StringTable.GetString2520();
					removed.ItemId = removedId;
					removed.Category = StringTable.CachedString1844();
					removed.Name = snapshotLevels[removedId].Item1;
					removed.Before = snapshotLevels[removedId].Item2.ToString(StringTable.StringAt643());
					list.Add(removed);
				}
				List<ElementRecord> currentElements = CollectElements(doc, categories);
				HashSet<int> currentIds = new HashSet<int>(currentElements.Select((ElementRecord x) => x.Id));
				foreach (ElementRecord current in currentElements)
				{
					// Elements absent from the snapshot are skipped here and reported as added by
					// a later loop.
					if (!snapshotElements.TryGetValue(current.Id, out ElementRecord snapshot))
					{
						continue;
					}
					// Movement is the larger of the start and end displacements. A beam whose end
					// moved 5 mm while its start stayed put is reported with Difference 5; the
					// threshold is strictly more than 1 mm.
					double startDistance = Distance(current.X, current.Y, current.Z, snapshot.X, snapshot.Y, snapshot.Z);
					double endDistance = Distance(current.EndX, current.EndY, current.EndZ, snapshot.EndX, snapshot.EndY, snapshot.EndZ);
					double maxDistance = Math.Max(startDistance, endDistance);
					if (maxDistance > 1.0)
					{
						DifferenceRecord moved = new DifferenceRecord();
						moved.Kind = StringTable.GetString2521();
						moved.ItemId = current.Id;
						moved.Category = current.CategoryName;
						moved.Name = current.TypeName;
						moved.Before = FormatPoint(snapshot.X, snapshot.Y, snapshot.Z);
						moved.After = FormatPoint(current.X, current.Y, current.Z);
						moved.Difference = maxDistance;
						list.Add(moved);
					}
					// Both sides fall back to StringTable.cv() when the level name is null, before
					// an ordinal comparison.
					if (!string.Equals(current.LevelName ?? StringTable.cv(), snapshot.LevelName ?? StringTable.cv(), StringComparison.Ordinal))
					{
						DifferenceRecord levelChanged = new DifferenceRecord();
						levelChanged.Kind = StringTable.GetString2522();
						levelChanged.ItemId = current.Id;
						levelChanged.Category = current.CategoryName;
						levelChanged.Name = current.TypeName;
						levelChanged.Before = snapshot.LevelName;
						levelChanged.After = current.LevelName;
						list.Add(levelChanged);
					}
				}
				// Snapshot elements whose id is not among the live elements are reported as
				// removed. The live list is category-filtered, so an element outside the given
				// categories also lands here.
				foreach (ElementRecord snapshot in snapshotElements.Values.Where((ElementRecord x) => !currentIds.Contains(x.Id)))
				{
					DifferenceRecord removed = new DifferenceRecord();
					removed.Kind = StringTable.GetString2523();
					removed.ItemId = snapshot.Id;
					removed.Category = snapshot.CategoryName;
					removed.Name = snapshot.TypeName;
					removed.Before = FormatPoint(snapshot.X, snapshot.Y, snapshot.Z);
					list.Add(removed);
				}
				foreach (ElementRecord current in currentElements.Where((ElementRecord x) => !snapshotElements.ContainsKey(x.Id)))
				{
					DifferenceRecord added = new DifferenceRecord();
					added.Kind = StringTable.GetString2524();
					added.ItemId = current.Id;
					added.Category = current.CategoryName;
					added.Name = current.TypeName;
					added.After = FormatPoint(current.X, current.Y, current.Z);
					list.Add(added);
				}
				// Only open ends whose id is missing from the snapshot are reported; items that
				// were open in the snapshot and are now connected produce no record.
				foreach (PELBEZA.Models.DisconnectedItem item in CollectOpenEnds(doc))
				{
					int openId = ToInt(item.Id);
					if (!snapshotOpenIds.Contains(openId))
					{
						DifferenceRecord openEnd = new DifferenceRecord();
						openEnd.Kind = StringTable.GetString2525();
						openEnd.ItemId = openId;
						openEnd.Category = item.Category;
						openEnd.Name = item.TypeName;
						openEnd.After = item.OpenEnds.ToString() + StringTable.GetString2526();
						list.Add(openEnd);
					}
				}
				// Warnings are compared by count only and reported only when the count rises. An
				// equal or smaller count gives no record, even if the individual warnings changed.
				int currentWarnings = CollectWarnings(doc).Count;
				if (currentWarnings > snapshotWarnings)
				{
					DifferenceRecord warnings = new DifferenceRecord();
					warnings.Kind = StringTable.GetString2527();
					warnings.ItemId = 0;
					warnings.Category = StringTable.Bq();
					warnings.Name = StringTable.GetStringAt1709();
					warnings.Before = snapshotWarnings.ToString();
					warnings.After = currentWarnings.ToString();
					list.Add(warnings);
				}
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return new List<DifferenceRecord>();
			}
			// LINQ ordering is stable: records are sorted by rank, then by Difference descending.
			// Records with Difference 0 keep their insertion order within their rank.
			return list.OrderBy((DifferenceRecord x) => GetKindRank(x.Kind)).ThenByDescending((DifferenceRecord x) => x.Difference).ToList();
		}

		/// <summary>
		/// Ranks by the Kind string that CompareWorkbookToModel assigns: moved levels 0, removed
		/// levels 1, new open ends 2, element level changes 3, moved elements 4, removed elements
		/// 5, warning increase 6. Added levels, renamed levels and added elements, like any other
		/// string, fall to 7.
		/// </summary>
		private static int GetKindRank(string kind)
		{
			if (kind == StringTable.GetString2518())
			{
				return 0;
			}
			if (kind == StringTable.GetString2520())
			{
				return 1;
			}
			if (kind == StringTable.GetString2525())
			{
				return 2;
			}
			if (kind == StringTable.GetString2522())
			{
				return 3;
			}
			if (kind == StringTable.GetString2521())
			{
				return 4;
			}
			if (kind == StringTable.GetString2523())
			{
				return 5;
			}
			if (kind == StringTable.GetString2527())
			{
				return 6;
			}
			return 7;
		}

		/// <summary>
		/// Reads the snapshot first and returns false with error set, before touching the model, if
		/// the file cannot be read. The level and element passes run as separate transactions
		/// inside one group, which Assimilate merges into a single undo step. True means the group
		/// completed; per-item problems are only counted in log.Failures and listed in its
		/// messages.
		/// </summary>
		public static bool RepairFromWorkbook(Document doc, string path, ICollection<BuiltInCategory> categories, bool repairLevels, bool repairElements, out RepairLog log, out string error)
		{
			log = new RepairLog();
			error = null;
			Dictionary<int, double> snapshotLevels = new Dictionary<int, double>();
			Dictionary<int, ElementRecord> snapshotElements = new Dictionary<int, ElementRecord>();
			try
			{
				using (XLWorkbook workbook = new XLWorkbook(path))
				{
					if (workbook.TryGetWorksheet(StringTable.CachedString1844(), out IXLWorksheet levelSheet))
					{
						foreach (int row in FilledRows(levelSheet))
						{
							// Only id and elevation are kept, because the level repair needs
							// nothing else.
							snapshotLevels[(int)ReadNumber(levelSheet, row, 1)] = ReadNumber(levelSheet, row, 3);
						}
					}
					if (workbook.TryGetWorksheet(StringTable.CachedString1000(), out IXLWorksheet elementSheet))
					{
						foreach (int row in FilledRows(elementSheet))
						{
							// The level name column is not read, since the element repair restores
							// only coordinates.
							ElementRecord record = new ElementRecord
							{
								Id = (int)ReadNumber(elementSheet, row, 1),
								CategoryName = ReadString(elementSheet, row, 2),
								TypeName = ReadString(elementSheet, row, 3),
								X = ReadNumber(elementSheet, row, 5),
								Y = ReadNumber(elementSheet, row, 6),
								Z = ReadNumber(elementSheet, row, 7),
								EndX = ReadNumber(elementSheet, row, 8),
								EndY = ReadNumber(elementSheet, row, 9),
								EndZ = ReadNumber(elementSheet, row, 10)
							};
							snapshotElements[record.Id] = record;
						}
					}
				}
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return false;
			}
			try
			{
				using (TransactionGroup group = new TransactionGroup(doc, StringTable.GetString2528()))
				{
					group.Start();
					// Each pass runs only when it is requested and the snapshot has rows for it,
					// and levels are restored before elements.
					if (repairLevels && snapshotLevels.Count > 0)
					{
						RestoreLevels(doc, snapshotLevels, log);
					}
					if (repairElements && snapshotElements.Count > 0)
					{
						RestoreElements(doc, snapshotElements, categories, log);
					}
					group.Assimilate();
				}
				return true;
			}
			catch (Exception ex2)
			{
				error = ex2.Message;
				return false;
			}
		}

		/// <summary>
		/// Moves each snapshot level whose live elevation differs by more than Tolerance back to
		/// the snapshot value, and skips ids that no longer resolve to a Level without a log entry.
		/// For example, a live 3001.5 mm against a snapshot 3000 mm differs by 1.5, so Elevation is
		/// set to 3000 / 304.8, about 9.8425 ft.
		/// </summary>
		private static void RestoreLevels(Document doc, Dictionary<int, double> elevations, RepairLog log)
		{
			using (Transaction transaction = new Transaction(doc, StringTable.GetString2529()))
			{
				transaction.Start();
				foreach (KeyValuePair<int, double> item in elevations)
				{
					try
					{
						if (!(doc.GetElement(ToElementId(item.Key)) is Level level))
						{
							continue;
						}
						if (Math.Abs(level.Elevation * MillimetersPerFoot - item.Value) > Tolerance)
						{
							level.Elevation = item.Value / MillimetersPerFoot;
							log.LevelsFixed++;
						}
					}
					catch (Exception ex)
					{
						log.Failures++;
						AddMessage(log, $"{StringTable.GetString2530()}{item.Key}{StringTable.D()}{FirstLine(ex.Message)}");
					}
				}
				// Committed once after the loop, so failed levels are logged while the others
				// still change.
				transaction.Commit();
			}
		}

		/// <summary>
		/// Walks live elements in the given categories that also appear in the snapshot; those
		/// within 1 mm at both ends count as unchanged. Snapshot elements no longer in the model
		/// are not recreated.
		/// </summary>
		private static void RestoreElements(Document doc, Dictionary<int, ElementRecord> snapshotElements, ICollection<BuiltInCategory> categories, RepairLog log)
		{
			using (Transaction transaction = new Transaction(doc, StringTable.GetString2531()))
			{
				transaction.Start();
				foreach (ElementRecord item in CollectElements(doc, categories))
				{
					if (!snapshotElements.TryGetValue(item.Id, out ElementRecord snapshot))
					{
						continue;
					}
					if (Math.Max(Distance(item.X, item.Y, item.Z, snapshot.X, snapshot.Y, snapshot.Z), Distance(item.EndX, item.EndY, item.EndZ, snapshot.EndX, snapshot.EndY, snapshot.EndZ)) <= 1.0)
					{
						log.ElementsUnchanged++;
						continue;
					}
					Element element = null;
					try
					{
						element = doc.GetElement(ToElementId(item.Id));
					}
					catch
					{
					}
					if (element == null)
					{
						continue;
					}
					try
					{
						// Pinned elements are left in place and counted as failures with a
						// message.
						if (element.Pinned)
						{
							log.Failures++;
							AddMessage(log, $"{item.CategoryName}{StringTable.StringAt698()}{item.Id}{StringTable.GetString2532()}");
							continue;
						}
						Location location = element.Location;
						if (location is LocationPoint locationPoint)
						{
							XYZ target = ToXyz(snapshot.X, snapshot.Y, snapshot.Z);
							// Point elements move by the vector from the current point to the
							// snapshot start, in feet. A current X of 1000 mm and a snapshot X of
							// 1200 mm moves the element by 200 mm, about 0.656 ft.
							ElementTransformUtils.MoveElement(doc, element.Id, target - locationPoint.Point);
							log.ElementsMoved++;
							continue;
						}
						// A location that is neither a point nor a curve changes nothing and is
						// not counted.
						if (location is LocationCurve locationCurve)
						{
							// Only straight lines are rebuilt; arcs and other curves are logged as
							// failures instead.
							if (!(locationCurve.Curve is Line))
							{
								log.Failures++;
								AddMessage(log, $"{item.CategoryName}{StringTable.StringAt698()}{item.Id}{StringTable.GetString2533()}");
								continue;
							}
							// Replaces the whole curve with a line between the snapshot endpoints.
							// Line.CreateBound throws when the two points are too close together,
							// and that lands in the catch below as a failure.
							locationCurve.Curve = Line.CreateBound(ToXyz(snapshot.X, snapshot.Y, snapshot.Z), ToXyz(snapshot.EndX, snapshot.EndY, snapshot.EndZ));
							log.ElementsMoved++;
						}
					}
					catch (Exception ex)
					{
						log.Failures++;
						AddMessage(log, $"{item.CategoryName}{StringTable.StringAt698()}{item.Id}{StringTable.D()}{FirstLine(ex.Message)}");
					}
				}
				transaction.Commit();
			}
		}

		/// <summary>
		/// Keeps at most 20 messages, while Failures keeps counting, so the count can exceed the
		/// number of messages listed.
		/// </summary>
		private static void AddMessage(RepairLog log, string message)
		{
			if (log.GetMessages().Count < 20)
			{
				log.GetMessages().Add(message);
			}
		}

		/// <summary>
		/// Inverse of ToMillimeters without rounding: 3048 mm becomes 10 ft.
		/// </summary>
		private static XYZ ToXyz(double x, double y, double z)
		{
			return new XYZ(x / MillimetersPerFoot, y / MillimetersPerFoot, z / MillimetersPerFoot);
		}

		/// <summary>
		/// Widens the stored int id to the long that ElementId takes.
		/// </summary>
		private static ElementId ToElementId(int id)
		{
			return new ElementId((long)id);
		}

		/// <summary>
		/// Returns the text up to the first CR or LF, so Bad followed by a newline and more gives
		/// Bad. Null or empty input gives StringTable.CachedString970(), and text with no line
		/// break, or one at its very start, is returned whole.
		/// </summary>
		private static string FirstLine(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return StringTable.CachedString970();
			}
			int index = text.IndexOfAny(new char[2] { '\r', '\n' });
			if (index <= 0)
			{
				return text;
			}
			return text.Substring(0, index);
		}

		/// <summary>
		/// Lazily yields row numbers from 2 through the last used row whose column 1 is not blank,
		/// so the header and gap rows are skipped. An entirely empty sheet yields nothing.
		/// </summary>
		private static IEnumerable<int> FilledRows(IXLWorksheet sheet)
		{
			IXLRange range = sheet.RangeUsed();
			if (range == null)
			{
				yield break;
			}
			int lastRowNumber = range.RangeAddress.LastAddress.RowNumber;
			for (int i = 2; i <= lastRowNumber; i++)
			{
				if (!string.IsNullOrWhiteSpace(sheet.Cell(i, 1).GetString()))
				{
					yield return i;
				}
			}
		}

		private static string ReadString(IXLWorksheet sheet, int row, int column)
		{
			try
			{
				// Trims whitespace; an exception while reading falls back to StringTable.cv().
				return (sheet.Cell(row, column).GetString() ?? StringTable.cv()).Trim();
			}
			catch
			{
				return StringTable.cv();
			}
		}

		/// <summary>
		/// Tries the cell's typed numeric value first, then parses its text with the invariant
		/// culture so that 3000.5 reads the same under any machine locale. Text that fails to
		/// parse, a blank cell or an exception all give 0.
		/// </summary>
		private static double ReadNumber(IXLWorksheet sheet, int row, int column)
		{
			try
			{
				IXLCell cell = sheet.Cell(row, column);
				if (cell.TryGetValue<double>(out double value))
				{
					return value;
				}
				double.TryParse(cell.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
				return value;
			}
			catch
			{
				return 0.0;
			}
		}

		/// <summary>
		/// Straight-line distance; (0,0,0) to (3,4,0) gives 5.
		/// </summary>
		private static double Distance(double x1, double y1, double z1, double x2, double y2, double z2)
		{
			double dx = x1 - x2;
			double dy = y1 - y2;
			double dz = z1 - z2;
			return Math.Sqrt(dx * dx + dy * dy + dz * dz);
		}

		/// <summary>
		/// Used for the Before and After text of element records, which therefore show only the
		/// start point.
		/// </summary>
		private static string FormatPoint(double x, double y, double z)
		{
			return x.ToString(StringTable.StringAt643()) + StringTable.CachedString716() + y.ToString(StringTable.StringAt643()) + StringTable.CachedString716() + z.ToString(StringTable.StringAt643());
		}

		/// <summary>
		/// Rounds to two decimals, so 1 ft gives 304.8 and differences under 0.005 mm are lost. The
		/// workbook holds these rounded values, and later comparisons use them.
		/// </summary>
		private static double ToMillimeters(double feet)
		{
			return Math.Round(feet * MillimetersPerFoot, 2);
		}

		/// <summary>
		/// Falls back to StringTable.cv() if reading the title fails, so the export does not stop
		/// at the summary cell.
		/// </summary>
		private static string GetDocumentTitle(Document doc)
		{
			try
			{
				return doc.Title ?? StringTable.cv();
			}
			catch
			{
				return StringTable.cv();
			}
		}

		/// <summary>
		/// A null id becomes -1; otherwise the id's Value is cast to int.
		/// </summary>
		private static int ToInt(ElementId id)
		{
			if (id == null)
			{
				return -1;
			}
			return (int)id.Value;
		}

		/// <summary>
		/// Message receives the target path at once, while the counts are set only after a
		/// successful save.
		/// </summary>
		public class ExportSummary
		{
			public int LevelCount { get; set; }

			public int ElementCount { get; set; }

			public int OpenEndCount { get; set; }

			public int WarningCount { get; set; }

			public string Message { get; set; }
		}

		/// <summary>
		/// Elevation is in millimetres rounded to two places.
		/// </summary>
		private class LevelRecord
		{
			public int Id;

			public string LevelName;

			public double Elevation;
		}

		/// <summary>
		/// Coordinates are in millimetres. Records read from the workbook hold what the cells held,
		/// and unread columns stay null or zero.
		/// </summary>
		private class ElementRecord
		{
			public int Id;

			public string CategoryName;

			public string TypeName;

			public string LevelName;

			public double X;

			public double Y;

			public double Z;

			public double EndX;

			public double EndY;

			public double EndZ;

			public bool IsLinear;
		}

		/// <summary>
		/// Before and After hold display text, not numbers. Difference, in millimetres, is set only
		/// for moved levels and moved elements and stays 0 otherwise.
		/// </summary>
		public class DifferenceRecord
		{
			public string Kind { get; set; }

			public int ItemId { get; set; }

			public string Category { get; set; }

			public string Name { get; set; }

			public string Before { get; set; }

			public string After { get; set; }

			public double Difference { get; set; }

			/// <summary>
			/// Returns StringTable.cv() unless Difference is positive; the negated comparison also
			/// sends NaN to that branch. Otherwise the number is formatted and followed by
			/// StringAt644.
			/// </summary>
			public string Description
			{
				get
				{
					if (!(Difference > 0.0))
					{
						return StringTable.cv();
					}
					return Difference.ToString(StringTable.StringAt643()) + StringTable.StringAt644();
				}
			}
		}

		/// <summary>
		/// RestoreLevels and RestoreElements increment the counters. GetMessages hands out the live
		/// list, which AddMessage appends to directly.
		/// </summary>
		public class RepairLog
		{
			private readonly List<string> messages = new List<string>();

			public int LevelsFixed { get; set; }

			public int ElementsMoved { get; set; }

			public int ElementsUnchanged { get; set; }

			public int Failures { get; set; }

			public List<string> GetMessages() => messages;
		}
	}
}
