/*
 * Builds and saves an Excel workbook for a list of compared element records. ExportToExcel rejects
 * a null or empty list, creates the folder, and names the file from table strings around the
 * suffix. It then writes three sheets in order: every record, a filtered and sorted issue list,
 * and a summary of counts and maxima. Both record sheets share HeaderNames and WritePipeRow, so
 * the header order and the cell order must stay aligned. Any exception is reported through error
 * with a null return instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using App.Resources;

namespace CadWallImport
{
	public static class TradeExcelExporter
	{
		#region Data & Public API
		/// <summary>
		/// There are 38 header cells, one per column written by WritePipeRow, in the same order.
		/// </summary>
		private static readonly string[] HeaderNames = {
			StringTable.CachedString1020(), StringTable.CachedString1021(), StringTable.CachedString800(), StringTable.CachedString1022(), StringTable.CachedString1023(), StringTable.CachedString1024(), StringTable.CachedString1025(), StringTable.CachedString1026(), StringTable.CachedString1027(), StringTable.CachedString1028(), StringTable.CachedString1029(),
			StringTable.CachedString1030(), StringTable.CachedString1031(), StringTable.CachedString1032(), StringTable.CachedString1033(), StringTable.CachedString1034(), StringTable.CachedString1035(), StringTable.CachedString1036(), StringTable.CachedString1037(), StringTable.CachedString1038(), StringTable.CachedString1039(), StringTable.CachedString1040(),
			StringTable.CachedString1041(), StringTable.CachedString1042(), StringTable.CachedString1043(), StringTable.CachedString1044(), StringTable.CachedString1045(), StringTable.CachedString1046(), StringTable.CachedString1047(), StringTable.CachedString1048(), StringTable.CachedString1049(), StringTable.CachedString1050(), StringTable.CachedString1051(),
			StringTable.CachedString1052(), StringTable.CachedString1053(), StringTable.CachedString1054(), StringTable.CachedString1055(), StringTable.CachedString1056()
		};

		/// <summary>
		/// Exports the element records to an Excel file in the specified folder.
		/// </summary>
		/// <param name="allPipes">Records to export.</param>
		/// <param name="folderPath">Destination folder. Created if it does not exist.</param>
		/// <param name="exportContextSuffix">Short label appended to the file name.</param>
		/// <param name="error">Error string if export fails.</param>
		/// <returns>Full path to the exported Excel file, or null if failed.</returns>
		public static string ExportToExcel(IList<ElementComparer.ElementRecord> allPipes, string folderPath, string exportContextSuffix, out string error)
		{
			error = null;
			// Only a non-empty list reaches the sheet builders. AddPipesSheet depends on this,
			// because it writes headers and rows with no empty check of its own.
			if (allPipes == null || allPipes.Count == 0)
			{
				error = StringTable.CachedString997();
				return null;
			}
			try
			{
				if (!System.IO.Directory.Exists(folderPath))
				{
					System.IO.Directory.CreateDirectory(folderPath);
				}
				// The file name is prefix, suffix and ending from the table. A file already at
				// that path is overwritten by SaveAs.
				var fileName = StringTable.CachedString998() + exportContextSuffix + StringTable.CachedString999();
				var filePath = System.IO.Path.Combine(folderPath, fileName);
				using (var workbook = new XLWorkbook())
				{
					AddPipesSheet(workbook, allPipes);
					AddIssueReportSheet(workbook, allPipes);
					AddSummarySheet(workbook, allPipes);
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
		/// Writes every record in input order. lastRow passed to formatting is allPipes.Count + 1.
		/// </summary>
		private static void AddPipesSheet(XLWorkbook workbook, IList<ElementComparer.ElementRecord> allPipes)
		{
			var ws = workbook.Worksheets.Add(StringTable.CachedString1000());
			// Header
			for (int i = 0; i < HeaderNames.Length; i++)
			{
				ws.Cell(1, i + 1).Value = HeaderNames[i];
			}
			int currentRow = 2;
			foreach (var pipe in allPipes)
			{
				WritePipeRow(ws, currentRow, pipe);
				currentRow++;
			}
			FormatWorksheet(ws, currentRow - 1, HeaderNames.Length);
		}

		private static void AddIssueReportSheet(XLWorkbook workbook, IList<ElementComparer.ElementRecord> allPipes)
		{
			// Keeps records whose ChangeKind differs from the table's CachedString973, or that are
			// vertically flipped. Flipped records sort first, because true orders above false when
			// descending. Inside each group, the larger of MinDistance and |MaxDistance| comes
			// first. For example, MinDistance 0.4 and MaxDistance -1.2 give a key of 1.2.
			var issuePipes = allPipes.Where(p => p.ChangeKind != StringTable.CachedString973() || p.IsVerticalFlip).OrderByDescending(p => p.IsVerticalFlip).ThenByDescending(p => Math.Max(p.MinDistance, Math.Abs(p.MaxDistance))).ToList();
			var ws = workbook.Worksheets.Add(StringTable.CachedString1001());

			// With nothing to report, the sheet holds only a table message in A1.
			if (issuePipes.Count == 0)
			{
				ws.Cell(1, 1).Value = StringTable.CachedString1002();
				ws.Column(1).AdjustToContents();
				return;
			}
			for (int i = 0; i < HeaderNames.Length; i++)
			{
				ws.Cell(1, i + 1).Value = HeaderNames[i];
			}
			int currentRow = 2;
			foreach (var pipe in issuePipes)
			{
				WritePipeRow(ws, currentRow, pipe);
				currentRow++;
			}
			FormatWorksheet(ws, currentRow - 1, HeaderNames.Length);
		}

		private static void AddSummarySheet(XLWorkbook workbook, IList<ElementComparer.ElementRecord> allPipes)
		{
			var ws = workbook.Worksheets.Add(StringTable.CachedString1003());
			// problemPipes holds the curve-based records, and oversizedPipes holds the curve-based
			// ones that also have a slope change. Both feed the counts below, and problemPipes
			// also supplies the VerticalOffset maximum.
			var problemPipes = allPipes.Where(p => p.IsCurveBased).ToList();
			var oversizedPipes = problemPipes.Where(p => p.HasSlopeChange).ToList();
			var rows = new List<KeyValuePair<string, object>>();
			rows.Add(new KeyValuePair<string, object>(StringTable.CachedString1004(), allPipes.Count));
			// Counts by ChangeKind use exact string equality against four table strings. A record
			// whose ChangeKind matches none of them appears only in the total.
			rows.Add(new KeyValuePair<string, object>(StringTable.CachedString1005(), allPipes.Count(p => p.ChangeKind == StringTable.CachedString973())));
			rows.Add(new KeyValuePair<string, object>(StringTable.CachedString1006(), allPipes.Count(p => p.ChangeKind == StringTable.CachedString972())));
			rows.Add(new KeyValuePair<string, object>(StringTable.CachedString1007(), allPipes.Count(p => p.ChangeKind == StringTable.CachedString974())));
			rows.Add(new KeyValuePair<string, object>(StringTable.CachedString1008(), allPipes.Count(p => p.ChangeKind == StringTable.CachedString971())));
			rows.Add(new KeyValuePair<string, object>(StringTable.Blank(), StringTable.Blank()));	// spacer row
			rows.Add(new KeyValuePair<string, object>(StringTable.CachedString1009(), problemPipes.Count));
			rows.Add(new KeyValuePair<string, object>(StringTable.CachedString1010(), oversizedPipes.Count));
			rows.Add(new KeyValuePair<string, object>(StringTable.CachedString1011(), allPipes.Count(p => p.IsReversed)));
			rows.Add(new KeyValuePair<string, object>(StringTable.CachedString1012(), allPipes.Count(p => p.IsVerticalFlip)));
			rows.Add(new KeyValuePair<string, object>(StringTable.Blank(), StringTable.Blank()));	// spacer row
			// Enumerable.Max throws on an empty sequence, so each maximum falls back to 0.0 when
			// there is no data. MaxDistance is compared by absolute value, so -3.2 outranks 2.5.
			rows.Add(new KeyValuePair<string, object>(StringTable.CachedString1013(), allPipes.Count == 0 ? 0.0 : Math.Round(allPipes.Max(p => p.MinDistance), 1)));
			rows.Add(new KeyValuePair<string, object>(StringTable.CachedString1014(), allPipes.Count == 0 ? 0.0 : Math.Round(allPipes.Max(p => p.AngleDelta), 1)));
			rows.Add(new KeyValuePair<string, object>(StringTable.CachedString1015(), allPipes.Count == 0 ? 0.0 : Math.Round(allPipes.Max(p => Math.Abs(p.MaxDistance)), 1)));
			rows.Add(new KeyValuePair<string, object>(StringTable.CachedString1016(), problemPipes.Count == 0 ? 0.0 : Math.Round(problemPipes.Max(p => p.VerticalOffset), 1)));

			int r = 1;
			foreach (var pair in rows)
			{
				ws.Cell(r, 1).Value = pair.Key;
				// Zero-length string values are skipped, so column B stays truly empty on spacer
				// rows instead of holding an empty text cell.
				if (!(pair.Value is string) || ((string)pair.Value).Length != 0)
				{
					ws.Cell(r, 2).Value = XLCellValue.FromObject(pair.Value);
				}
				r++;
			}
			// Math.Max keeps the range at least one row tall even if no rows were written.
			ws.Range(1, 1, Math.Max(1, r - 1), 1).Style.Font.Bold = true;
			ws.Column(1).AdjustToContents();
			ws.Column(2).AdjustToContents();
		}

		/// <summary>
		/// Writes 38 cells left to right. The column counter c advances after each cell, so
		/// inserting or removing a line shifts every later column against HeaderNames.
		/// </summary>
		private static void WritePipeRow(IXLWorksheet ws, int currentRow, ElementComparer.ElementRecord pipe)
		{
			int c = 1;

			ws.Cell(currentRow, c++).Value = pipe.ElementKey;
			// A TypeKey of 0 is left blank. Any other value is written as text, not as a number.
			ws.Cell(currentRow, c++).Value = pipe.TypeKey == 0L ? StringTable.Blank() : pipe.TypeKey.ToString();
			ws.Cell(currentRow, c++).Value = pipe.CategoryName;
			ws.Cell(currentRow, c++).Value = pipe.FamilyTypeName;
			ws.Cell(currentRow, c++).Value = pipe.ChangeKind;
			// Transformed coordinates appear only when HasTransform is true, rounded to three
			// decimals. The object cast lets the conditional mix a double and a string, and
			// FromObject then picks the cell type.
			ws.Cell(currentRow, c++).Value = XLCellValue.FromObject(pipe.HasTransform ? (object)Round3(pipe.TransformedX) : StringTable.Blank());
			ws.Cell(currentRow, c++).Value = XLCellValue.FromObject(pipe.HasTransform ? (object)Round3(pipe.TransformedY) : StringTable.Blank());
			ws.Cell(currentRow, c++).Value = XLCellValue.FromObject(pipe.HasTransform ? (object)Round3(pipe.TransformedZ) : StringTable.Blank());
			// Boolean flags become table strings when true and blank when false, so the
			// auto-filter can select them.
			ws.Cell(currentRow, c++).Value = pipe.IsCurveBased ? StringTable.CachedString1017() : StringTable.Blank();
			ws.Cell(currentRow, c++).Value = pipe.HasSlopeChange ? StringTable.CachedString1017() : StringTable.Blank();
			ws.Cell(currentRow, c++).Value = pipe.IsReversed ? StringTable.CachedString1018() : StringTable.Blank();
			ws.Cell(currentRow, c++).Value = pipe.IsVerticalFlip ? StringTable.CachedString1019() : StringTable.Blank();
			ws.Cell(currentRow, c++).Value = Round2(pipe.StartX);
			ws.Cell(currentRow, c++).Value = Round2(pipe.StartY);
			ws.Cell(currentRow, c++).Value = Round2(pipe.StartZ);
			ws.Cell(currentRow, c++).Value = Round2(pipe.EndX);
			ws.Cell(currentRow, c++).Value = Round2(pipe.EndY);
			ws.Cell(currentRow, c++).Value = Round2(pipe.EndZ);
			ws.Cell(currentRow, c++).Value = Round2(pipe.OtherStartX);
			ws.Cell(currentRow, c++).Value = Round2(pipe.OtherStartY);
			ws.Cell(currentRow, c++).Value = Round2(pipe.OtherStartZ);
			ws.Cell(currentRow, c++).Value = Round2(pipe.OtherEndX);
			ws.Cell(currentRow, c++).Value = Round2(pipe.OtherEndY);
			ws.Cell(currentRow, c++).Value = Round2(pipe.OtherEndZ);
			
			// Deltas are the other position minus this one. For example, StartX 10.004 and
			// OtherStartX 12.5 give 2.496, which is written as 2.5. Records whose ChangeKind
			// equals CachedString971 get 0.0 in all six delta columns.
			bool correct = pipe.ChangeKind != StringTable.CachedString971();
			ws.Cell(currentRow, c++).Value = correct ? Round2(pipe.OtherStartX - pipe.StartX) : 0.0;
			ws.Cell(currentRow, c++).Value = correct ? Round2(pipe.OtherStartY - pipe.StartY) : 0.0;
			ws.Cell(currentRow, c++).Value = correct ? Round2(pipe.OtherStartZ - pipe.StartZ) : 0.0;
			ws.Cell(currentRow, c++).Value = correct ? Round2(pipe.OtherEndX - pipe.EndX) : 0.0;
			ws.Cell(currentRow, c++).Value = correct ? Round2(pipe.OtherEndY - pipe.EndY) : 0.0;
			ws.Cell(currentRow, c++).Value = correct ? Round2(pipe.OtherEndZ - pipe.EndZ) : 0.0;

			ws.Cell(currentRow, c++).Value = Round2(pipe.MinDistance);
			ws.Cell(currentRow, c++).Value = Round2(pipe.AngleDelta);
			ws.Cell(currentRow, c++).Value = Round2(pipe.StartZDelta);
			ws.Cell(currentRow, c++).Value = Round2(pipe.OtherZDelta);
			ws.Cell(currentRow, c++).Value = Round2(pipe.MaxDistance);
			ws.Cell(currentRow, c++).Value = Round2(pipe.DistanceAlongAxis);
			ws.Cell(currentRow, c++).Value = Round2(pipe.HeightDelta);
			ws.Cell(currentRow, c++).Value = Round2(pipe.VerticalOffset);
		}
		#endregion

		#region Helpers
		/// <summary>
		/// Math.Round with no mode rounds exact midpoints to the nearest even digit.
		/// </summary>
		private static double Round2(double value) => Math.Round(value, 2);
		private static double Round3(double value) => Math.Round(value, 3);
		/// <summary>
		/// Bolds and freezes the header and filters the header plus data rows. Column widths fit
		/// row 1 only, through AdjustToContents(1, 1). Exceptions from the filter or the width
		/// fitting are swallowed, so formatting never stops the workbook from being saved.
		/// </summary>
		private static void FormatWorksheet(IXLWorksheet sheet, int lastRow, int lastCol)
		{
			sheet.Row(1).Style.Font.Bold = true;
			sheet.SheetView.FreezeRows(1);
			if (lastRow >= 1)
			{
				try { sheet.Range(1, 1, lastRow, lastCol).SetAutoFilter(); }
				catch { }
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
		#endregion
	}
}
