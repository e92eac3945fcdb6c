/*
 * Builds and saves an Excel workbook from a connection summary. It has two detail sheets and one
 * summary sheet. ExportLedgerToExcel validates the input, creates the target folder if needed, and
 * builds the file name from table strings around the caller's suffix. It then adds the all-records
 * sheet, the combined new/upgraded/alignment sheet and the counts sheet, in that order, before
 * saving. Detail rows are written column by column in the same order as HeaderNames. Any exception
 * while building or saving is returned through error with a null path, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using App.Resources;
using ElementPlacement;

namespace CadWallImport
{
	public static class LedgerExcelExporter
	{
		#region Public API

		/// <summary>Writes connection records to an Excel workbook in <paramref name="folderPath"/>. Returns the file path, or null on failure.</summary>
		public static string ExportLedgerToExcel(ConnectionAnalyzer.ConnectionSummary agent, string folderPath, string fileNameSuffix, out string error)
		{
			error = null;
			// A null summary or one with no records produces no file. The caller gets a table
			// message in error and a null path.
			if (agent == null || agent.Records.Count == 0)
			{
				error = StringTable.CachedString1057();
				return null;
			}

			try
			{
				if (!System.IO.Directory.Exists(folderPath))
				{
					System.IO.Directory.CreateDirectory(folderPath);
				}

				var fileName = StringTable.CachedString1058() + fileNameSuffix + StringTable.CachedString999();
				var filePath = System.IO.Path.Combine(folderPath, fileName);

				using (var workbook = new XLWorkbook())
				{
					AddDetailSheet(workbook, StringTable.CachedString1059(), agent.Records, StringTable.CachedString1060());
					AddDetailSheet(workbook, StringTable.CachedString1061(), CollectObstructions(agent), StringTable.CachedString1062());
					AddSummarySheet(workbook, agent);
					workbook.SaveAs(filePath);
				}

				return filePath;
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return null;
			}
		}

		#endregion

		#region Sheets

		/// <summary>
		/// Merges the three change lists without repeating a record that appears in an earlier
		/// list. Membership uses List.Contains, so it follows the record type's equality. For
		/// example, new {A,B}, upgraded {B,C} and alignment {C,D} give A,B,C,D. Duplicates inside a
		/// single list are kept.
		/// </summary>
		private static List<ConnectionAnalyzer.ConnectionRecord> CollectObstructions(ConnectionAnalyzer.ConnectionSummary agent)
		{
			var list = new List<ConnectionAnalyzer.ConnectionRecord>();
			list.AddRange(agent.NewRecords);
			list.AddRange(agent.UpgradedRecords.Where(o => !agent.NewRecords.Contains(o)));
			list.AddRange(agent.AlignmentGainedRecords.Where(o => !agent.NewRecords.Contains(o) && !agent.UpgradedRecords.Contains(o)));
			return list;
		}

		private static void AddDetailSheet(XLWorkbook workbook, string sheetName, IList<ConnectionAnalyzer.ConnectionRecord> items, string emptyMessage)
		{
			var ws = workbook.Worksheets.Add(sheetName);
			// An empty sheet gets only the message in A1, with no header and no formatting.
			if (items == null || items.Count == 0)
			{
				ws.Cell(1, 1).Value = emptyMessage;
				ws.Column(1).AdjustToContents();
				return;
			}

			for (int i = 0; i < HeaderNames.Length; i++)
			{
				ws.Cell(1, i + 1).Value = HeaderNames[i];
			}
			// Data starts under the header. With three items, rows 2–4 are written, currentRow
			// ends at 5, and FormatWorksheet receives lastRow 4.
			int currentRow = 2;
			foreach (var item in items)
			{
				WriteItemRow(ws, currentRow, item);
				currentRow++;
			}
			FormatWorksheet(ws, currentRow - 1, HeaderNames.Length);
		}

		private static void AddSummarySheet(XLWorkbook workbook, ConnectionAnalyzer.ConnectionSummary agent)
		{
			var ws = workbook.Worksheets.Add(StringTable.CachedString1003());
			// The layout is positional. The title goes in row 1 and row 2 is skipped. The rows
			// below then take rows 3–4, 6–9 and 11–12, with notes in rows 15 and 17.
			int r = 1;
			ws.Cell(r, 1).Value = StringTable.CachedString1063();
			ws.Cell(r, 1).Style.Font.Bold = true; r += 2;

			r = WriteSummaryRow(ws, r, StringTable.CachedString1064(), agent.SourceCount);
			r = WriteSummaryRow(ws, r, StringTable.CachedString1065(), agent.ExistingCount);
			r++;

			r = WriteSummaryRow(ws, r, StringTable.CachedString1066(), agent.Records.Count(o => o.StatusMessage == StringTable.GetCachedString2117()));
			r = WriteSummaryRow(ws, r, StringTable.CachedString1067(), agent.NewRecords.Count);
			r = WriteSummaryRow(ws, r, StringTable.CachedString1068(), agent.UpgradedRecords.Count);
			r = WriteSummaryRow(ws, r, StringTable.CachedString1069(), agent.AlignmentGainedRecords.Count);
			r++;

			r = WriteSummaryRow(ws, r, StringTable.CachedString1070(), agent.DiameterChangedCount);
			r = WriteSummaryRow(ws, r, StringTable.CachedString1071(), agent.UnmappedCount);
			r += 2;

			ws.Cell(r, 1).Value = StringTable.CachedString1072();
			r += 2;

			ws.Cell(r, 1).Value = StringTable.CachedString1073();
			// Fixed widths are used here instead of auto-fit, so long labels in column A wrap or
			// clip at 62 characters' width.
			ws.Column(1).Width = 62;
			ws.Column(2).Width = 16;
		}

		/// <summary>
		/// Returns the next free row, so callers can chain rows and add gaps with r++.
		/// </summary>
		private static int WriteSummaryRow(IXLWorksheet ws, int row, string label, object value)
		{
			ws.Cell(row, 1).Value = label;
			ws.Cell(row, 2).Value = XLCellValue.FromObject(value);
			return row + 1;
		}

		/// <summary>
		/// The column order must match HeaderNames entry for entry: 23 columns. Adding a field
		/// means inserting it at the same index in both places.
		/// </summary>
		private static void WriteItemRow(IXLWorksheet ws, int row, ConnectionAnalyzer.ConnectionRecord item)
		{
			int c = 1;
			ws.Cell(row, c++).Value = item.Status;
			ws.Cell(row, c++).Value = item.StatusMessage;
			ws.Cell(row, c++).Value = item.FromElementId;
			ws.Cell(row, c++).Value = item.ToElementId;
			ws.Cell(row, c++).Value = item.FromConnectedId;
			ws.Cell(row, c++).Value = item.ToConnectedId;
			ws.Cell(row, c++).Value = item.FromCategory;
			ws.Cell(row, c++).Value = item.ToCategory;
			ws.Cell(row, c++).Value = item.FromFamily;
			ws.Cell(row, c++).Value = item.ToFamily;
			ws.Cell(row, c++).Value = item.FromSize;
			ws.Cell(row, c++).Value = item.ToSize;
			ws.Cell(row, c++).Value = item.ExistingFromSize;
			ws.Cell(row, c++).Value = item.ExistingToSize;
			// Diameter differences and location coordinates are rounded to one decimal. The other
			// values are written as they are.
			ws.Cell(row, c++).Value = Math.Round(item.DiameterDifference, 1);
			ws.Cell(row, c++).Value = Math.Round(item.ExistingDiameterDifference, 1);
			ws.Cell(row, c++).Value = item.FromLabel;
			ws.Cell(row, c++).Value = item.ToLabel;
			ws.Cell(row, c++).Value = item.ExistingFromLabel;
			ws.Cell(row, c++).Value = item.ExistingToLabel;
			ws.Cell(row, c++).Value = Math.Round(item.LocationXMm, 1);
			ws.Cell(row, c++).Value = Math.Round(item.LocationYMm, 1);
			ws.Cell(row, c++).Value = Math.Round(item.LocationZMm, 1);
		}

		/// <summary>
		/// Bolds and freezes the header row and puts an auto-filter over the header and data block.
		/// Columns are fitted to row 1 only, the header, through AdjustToContents(1, 1). Errors
		/// from filtering or fitting are swallowed, so formatting problems never fail the export.
		/// </summary>
		private static void FormatWorksheet(IXLWorksheet sheet, int lastRow, int lastCol)
		{
			sheet.Row(1).Style.Font.Bold = true;
			sheet.SheetView.FreezeRows(1);
			if (lastRow >= 1)
			{
				try { sheet.Range(1, 1, lastRow, lastCol).SetAutoFilter(); } catch { }
			}
			try
			{
				for (int c = 1; c <= lastCol; c++)
				{
					sheet.Column(c).AdjustToContents(1, 1);
				}
			}
			catch { }
		}

		// headers for List export
		private static readonly string[] HeaderNames =
		{
			StringTable.CachedString1074(), StringTable.CachedString1075(), StringTable.CachedString1076(), StringTable.CachedString1077(), StringTable.CachedString1078(), StringTable.CachedString1079(), StringTable.CachedString1080(), StringTable.CachedString1081(), StringTable.CachedString1082(), StringTable.CachedString1083(),
			StringTable.CachedString1084(), StringTable.CachedString1085(), StringTable.CachedString1086(), StringTable.CachedString1087(), StringTable.CachedString1088(), StringTable.CachedString1089(), StringTable.CachedString1090(), StringTable.CachedString1091(), StringTable.CachedString1092(), StringTable.CachedString1093(),
			StringTable.CachedString1094(), StringTable.CachedString1095(), StringTable.CachedString1096()
		};
		#endregion
	}
}
