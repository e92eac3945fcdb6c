/*
 * Captures, compares and restores element positions in a Revit model, and saves or loads those
 * captures as Excel workbooks. ReadPositionRows turns ids into PositionRow records in meters
 * through GetPlacement; ExportToExcel writes them to Positions and Meta sheets, and
 * ImportFromExcel rebuilds a PositionSnapshot from such a file. ComparePositions matches each
 * snapshot row to a current element, stores the offset back to the saved start point and
 * classifies the change. RestorePositions then moves selected elements by those stored offsets
 * inside one transaction. Values are in meters outside the model and are converted from and to
 * internal units at each boundary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;

namespace Alignment
{
    public class PositionService
    {
        /// <summary>
        /// One millimetre: a start-point shift above this counts as Moved, and a curve whose end
        /// shifts relative to its start by more than this is marked ShapeChanged.
        /// </summary>
        public const double MoveThresholdMeters = 0.001;
        private const string SnapshotName = "PELBEZA_PositionSnapshot";
        private const string PositionsSheetName = "Positions";
        private const string MetaSheetName = "Meta";

        // ── Чтение: снимок прямо сейчас, без записи ─────────────────────────
        public List<PositionRow> ReadPositionRows(Document doc, IEnumerable<ElementId> ids)
        {
            List<PositionRow> rows = new List<PositionRow>();
            // Null input gives an empty list; ids whose lookup throws or finds nothing, and
            // elements without placement geometry, are dropped, so the result can be shorter than
            // the input.
            if (doc == null || ids == null)
                return rows;
            foreach (ElementId id in ids)
            {
                Element element;
                try { element = doc.GetElement(id); }
                catch { continue; }
                if (element != null)
                {
                    PositionRow row = ReadPositionRow(doc, element);
                    if (row != null)
                        rows.Add(row);
                }
            }
            return rows;
        }

        // ── Сбор: все экземпляры выбранных категорий модели ───────────────────
        // Элементы вида и элементы без геометрии позиции пропускаются.
        public List<ElementId> CollectIdsByCategory(Document doc, HashSet<string> categoryNames)
        {
            List<ElementId> ids = new List<ElementId>();
            if (doc == null || categoryNames == null || categoryNames.Count == 0)
                return ids;
            try
            {
                foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    // Each element is guarded on its own, so an element whose properties throw is
                    // skipped without ending the scan; the outer catch keeps whatever ids were
                    // gathered before the collector failed.
                    try
                    {
                        Category category = element.Category;
                        // Names are matched with the comparer of the caller's set; unlike
                        // ListCategoryFilters, no model-category check is made here.
                        if (category == null || !categoryNames.Contains(category.Name))
                            continue;
                        if (element.ViewSpecific)
                            continue;
                        if (GetPlacement(element) == null)
                            continue;
                        ids.Add(element.Id);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return ids;
        }

        // ── Сбор категорий для фильтра: модельные категории с геометрией позиции.
        public List<CheckFilterItem> ListCategoryFilters(Document doc)
        {
            // Counts are keyed ignoring case, so category names differing only in case merge into
            // one entry that keeps the first spelling seen.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    try
                    {
                        Category category = element.Category;
                        if (category == null || string.IsNullOrEmpty(category.Name))
                            continue;
                        if (category.CategoryType != CategoryType.Model || element.ViewSpecific)
                            continue;
                        if (GetPlacement(element) == null)
                            continue;
                        int count;
                        counts[category.Name] = counts.TryGetValue(category.Name, out count) ? count + 1 : 1;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            // Items are returned sorted by name ignoring case and unselected, each with the number
            // of qualifying elements in its category.
            return counts.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .Select(pair => new CheckFilterItem
                {
                    Name = pair.Key,
                    Count = pair.Value,
                    IsSelected = false,
                })
                .ToList();
        }

        // ── Позиция одного элемента: точка (или начало/конец линии), уровень
        // по LevelId, workset. Не у экземпляра семейства — читаем через тип элемента.
        private PositionRow ReadPositionRow(Document doc, Element element)
        {
            // An element without placement geometry yields no row. For point and bounding-box
            // placements only X, Y and Z are filled here; X2, Y2 and Z2 are set only for curves.
            PlacementGeometry placement = GetPlacement(element);
            if (placement == null)
                return null;
            PositionRow row = new PositionRow
            {
                ElementIdValue = ElementSelection.ToIdValue(element.Id),
                UniqueId = SafeText(() => element.UniqueId),
                Category = SafeText(() => element.Category?.Name),
                Level = SafeText(() => (doc.GetElement(element.LevelId) as Level)?.Name),
                Workset = SafeText(() => element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM)?.AsValueString()),
                IsCurve = placement.IsCurve,
                Rotation = placement.Rotation,
            };
            // Family instances take family and type names from their symbol; other elements look
            // up their type by GetTypeId, and the family name comes from ElementType.FamilyName
            // when that type is an ElementType.
            FamilyInstance instance = element as FamilyInstance;
            if (instance != null)
            {
                row.Family = SafeText(() => instance.Symbol?.Family?.Name);
                row.TypeName = SafeText(() => instance.Symbol?.Name);
            }
            else
            {
                row.TypeName = SafeText(() => doc.GetElement(element.GetTypeId())?.Name);
                row.Family = SafeText(() => (doc.GetElement(element.GetTypeId()) as ElementType)?.FamilyName);
            }
            row.X = ToMeters(placement.Start.X);
            row.Y = ToMeters(placement.Start.Y);
            row.Z = ToMeters(placement.Start.Z);
            if (placement.IsCurve)
            {
                row.X2 = ToMeters(placement.End.X);
                row.Y2 = ToMeters(placement.End.Y);
                row.Z2 = ToMeters(placement.End.Z);
            }
            return row;
        }

        // Геометрия позиции для снимка: точка или начало/конец кривой, иначе
        // центр габарита.
        private static PlacementGeometry GetPlacement(Element element)
        {
            // A location point is checked first and gives both Start and End plus its rotation,
            // which falls back to 0 if reading it throws. A curve gives its two endpoints with
            // IsCurve set; otherwise the bounding-box center is used, and any exception yields
            // null.
            try
            {
                LocationPoint locationPoint = element.Location as LocationPoint;
                if (locationPoint != null)
                {
                    double rotation = 0;
                    try { rotation = locationPoint.Rotation; } catch { }
                    return new PlacementGeometry { Start = locationPoint.Point, End = locationPoint.Point, Rotation = rotation };
                }
                LocationCurve locationCurve = element.Location as LocationCurve;
                if (locationCurve != null && locationCurve.Curve != null)
                    return new PlacementGeometry { Start = locationCurve.Curve.GetEndPoint(0), End = locationCurve.Curve.GetEndPoint(1), IsCurve = true };
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                if (box != null)
                {
                    XYZ center = (box.Min + box.Max) * 0.5;
                    return new PlacementGeometry { Start = center, End = center };
                }
            }
            catch
            {
            }
            return null;
        }

        // ── Сравнение с моделью ───────────────────────────────────────────────
        // Для каждой строки снимка — найти элемент (UniqueId → ElementId), сравнить:
        // позиция в метрах, уровень.
        private static double ToMeters(double internalValue)
        {
            // Revit internal lengths are in feet, so 1.0 internal becomes 0.3048 meters;
            // FromMeters is the inverse.
            return UnitUtils.ConvertFromInternalUnits(internalValue, UnitTypeId.Meters);
        }

        private static double FromMeters(double meters)
        {
            return UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);
        }

        /// <summary>
        /// Turns both a null result and any exception into an empty string, so one unreadable field
        /// does not stop a row from being built.
        /// </summary>
        private static string SafeText(Func<string> read)
        {
            try
            {
                return read() ?? "";
            }
            catch
            {
                return "";
            }
        }

        public List<PositionDiffRow> ComparePositions(Document doc, PositionSnapshot snapshot)
        {
            List<PositionDiffRow> diffs = new List<PositionDiffRow>();
            if (doc == null || snapshot == null)
                return diffs;
            // Each snapshot row yields exactly one diff row, whether or not its element still
            // exists.
            foreach (PositionRow was in snapshot.Rows)
            {
                PositionDiffRow diff = new PositionDiffRow { Was = was };
                Element element = FindElement(doc, was);
                // An unresolved element is Missing with Id unset; an element found but without
                // placement geometry is also Missing, though its Id and current level are already
                // recorded.
                if (element == null)
                {
                    diff.Status = PositionStatus.Missing;
                    diffs.Add(diff);
                    continue;
                }
                diff.Id = element.Id;
                diff.LevelNow = SafeText(() => (doc.GetElement(element.LevelId) as Level)?.Name);
                PositionGeometryCheck:
                PlacementGeometry placement = GetPlacement(element);
                if (placement == null)
                {
                    diff.Status = PositionStatus.Missing;
                    diffs.Add(diff);
                    continue;
                }
                // Delta points from the current start back to the saved start, in internal units,
                // so moving the element by Delta restores it. Example: saved X 10.000 m and
                // current X 10.250 m give a delta of -0.25 m in X and DistanceM 0.25.
                XYZ delta = new XYZ(FromMeters(was.X), FromMeters(was.Y), FromMeters(was.Z)) - placement.Start;
                diff.Delta = delta;
                diff.DistanceM = ToMeters(delta.GetLength());
                if (was.IsCurve && placement.IsCurve)
                {
                    XYZ endDelta = new XYZ(FromMeters(was.X2), FromMeters(was.Y2), FromMeters(was.Z2)) - placement.End;
                    // Subtracting the start delta leaves only the change in the curve's own length
                    // or direction: a pure translation gives equal deltas and false, while an end
                    // that moved 5 mm more than the start sets it. It stays unset unless both
                    // sides are curves.
                    diff.ShapeChanged = ToMeters((endDelta - delta).GetLength()) > MoveThresholdMeters;
                }
                // Level names compare ignoring case, with null as empty. Distance wins over level:
                // a 2 mm move onto a new level reports Moved, and only a shift of at most 1 mm
                // with a different level reports LevelChanged.
                bool levelChanged = !string.Equals(was.Level ?? "", diff.LevelNow ?? "", StringComparison.OrdinalIgnoreCase);
                diff.Status = diff.DistanceM > MoveThresholdMeters
                    ? PositionStatus.Moved
                    : levelChanged
                        ? PositionStatus.LevelChanged
                        : PositionStatus.Unchanged;
                diffs.Add(diff);
            }
            // Missing rows come first, then the rest by descending distance, so the largest moves
            // lead the list.
            return diffs
                .OrderByDescending(d => d.Status == PositionStatus.Missing)
                .ThenByDescending(d => d.DistanceM)
                .ToList();
        }

        // ElementId не стабилен между файлами — используется UniqueId,
        // ElementId только как страховка.
        private static Element FindElement(Document doc, PositionRow row)
        {
            if (!string.IsNullOrWhiteSpace(row.UniqueId))
            {
                try
                {
                    Element byUniqueId = doc.GetElement(row.UniqueId);
                    if (byUniqueId != null)
                        return byUniqueId;
                }
                catch
                {
                }
            }
            // When the UniqueId is blank, unknown or its lookup throws, the stored numeric id is
            // tried; a failure there also yields null instead of an exception.
            try
            {
                Element byId = doc.GetElement(ElementSelection.ToElementId(row.ElementIdValue));
                if (byId != null)
                    return byId;
            }
            catch
            {
            }
            return null;
        }

        // ── Восстановление ────────────────────────────────────────────────────
        // Предупреждения перемещения собираются препроцессором и не обрывают
        // транзакцию.
        public (int Restored, int Skipped, List<string> Warnings) RestorePositions(Document doc, IList<PositionDiffRow> diffRows)
        {
            int restored = 0;
            int skipped = 0;
            List<string> warnings = new List<string>();
            // Only rows that allow restore and carry a resolved Id are taken; a null list or no
            // such rows returns zero counts without opening a transaction.
            List<PositionDiffRow> toRestore = diffRows?.Where(d => d.CanRestore && d.Id != null).ToList() ?? new List<PositionDiffRow>();
            if (toRestore.Count == 0)
                return (0, 0, warnings);
            using (Transaction transaction = new Transaction(doc, "PELBEZA: восстановить позиции"))
            {
                transaction.Start();
                FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                // The preprocessor is installed before any move, so warnings raised while the
                // transaction commits go into the same list and are deleted instead of stopping
                // the commit.
                options.SetFailuresPreprocessor(new FailureWarningCollector(warnings));
                transaction.SetFailureHandlingOptions(options);
                try
                {
                    foreach (PositionDiffRow diff in toRestore)
                    {
                        try
                        {
                            Element element = doc.GetElement(diff.Id);
                            if (element == null)
                            {
                                skipped++;
                                continue;
                            }
                            // Закреплённые элементы пропускаются с замечанием.
                            if (element.Pinned)
                            {
                                skipped++;
                                warnings.Add($"{diff.Category}: {diff.IdText} закреплён — не сдвигается.");
                                continue;
                            }
                            // Delta was computed by ComparePositions as saved start minus current
                            // start, so this brings the start point back; rotation is not changed.
                            ElementTransformUtils.MoveElement(doc, element.Id, diff.Delta);
                            restored++;
                        }
                        catch (Exception ex)
                        {
                            // A failing element counts as skipped and its message is kept only
                            // while fewer than 25 warnings exist; the rest of the batch continues.
                            skipped++;
                            if (warnings.Count < 25)
                                warnings.Add($"{diff.Category}: {diff.IdText} — {ex.Message}");
                        }
                    }
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // If anything escapes the per-element handling, including Commit, all moves
                    // are rolled back and every selected row counts as skipped.
                    transaction.RollBack();
                    warnings.Add("Транзакция отменена: " + ex.Message);
                    return (0, toRestore.Count, warnings);
                }
            }
            return (restored, skipped, warnings);
        }

        // ── Экспорт ───────────────────────────────────────────────────────────
        public void ExportToExcel(string path, Document doc, List<PositionRow> rows, string label)
        {
            // Writes one header row and one data row per PositionRow; ImportFromExcel finds these
            // columns by header text, not by position.
            using (global::ClosedXML.Excel.XLWorkbook workbook = new global::ClosedXML.Excel.XLWorkbook())
            {
                global::ClosedXML.Excel.IXLWorksheet sheet = workbook.Worksheets.Add("Positions");
                string[] headers = new string[]
                {
                    "ExportedElementId", "UniqueId", "Category", "Family", "Type", "Level",
                    "Workset", "IsCurve", "X_m", "Y_m", "Z_m", "X2_m", "Y2_m", "Z2_m", "Rotation_rad",
                };
                for (int column = 0; column < headers.Length; column++)
                {
                    sheet.Cell(1, column + 1).Value = headers[column];
                    sheet.Cell(1, column + 1).Style.Font.Bold = true;
                }
                int rowIndex = 2;
                foreach (PositionRow row in rows)
                {
                    sheet.Cell(rowIndex, 1).Value = row.IdText;
                    sheet.Cell(rowIndex, 2).Value = row.UniqueId;
                    sheet.Cell(rowIndex, 3).Value = row.Category;
                    sheet.Cell(rowIndex, 4).Value = row.Family;
                    sheet.Cell(rowIndex, 5).Value = row.TypeName;
                    sheet.Cell(rowIndex, 6).Value = row.Level;
                    sheet.Cell(rowIndex, 7).Value = row.Workset;
                    sheet.Cell(rowIndex, 8).Value = row.IsCurve ? "Y_m" : "";
                    sheet.Cell(rowIndex, 9).Value = row.X;
                    sheet.Cell(rowIndex, 10).Value = row.Y;
                    sheet.Cell(rowIndex, 11).Value = row.Z;
                    sheet.Cell(rowIndex, 12).Value = row.X2;
                    sheet.Cell(rowIndex, 13).Value = row.Y2;
                    sheet.Cell(rowIndex, 14).Value = row.Z2;
                    sheet.Cell(rowIndex, 15).Value = row.Rotation;
                    rowIndex++;
                }
                // The header row is frozen and columns are sized to their contents before the
                // metadata sheet is added.
                sheet.SheetView.FreezeRows(1);
                sheet.Columns().AdjustToContents();
                // Meta values sit in column 2 at fixed rows; the importer checks the key in row 1
                // and reads title, time and label from rows 2 to 4 by position, so reordering
                // these rows would misread them.
                global::ClosedXML.Excel.IXLWorksheet meta = workbook.Worksheets.Add("Meta");
                meta.Cell(1, 1).Value = "Format";
                meta.Cell(1, 2).Value = 1;
                meta.Cell(2, 1).Value = "DocumentTitle";
                meta.Cell(2, 2).Value = doc?.Title ?? "";
                meta.Cell(3, 1).Value = "TakenAt";
                // Stored as local time in text; on import an unparsable value becomes
                // DateTime.MinValue.
                meta.Cell(3, 2).Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                meta.Cell(4, 1).Value = "Label";
                meta.Cell(4, 2).Value = label ?? "";
                meta.Cell(5, 1).Value = "RowCount";
                meta.Cell(5, 2).Value = rows.Count;
                meta.Cell(6, 1).Value = "Units";
                meta.Cell(6, 2).Value = "m";
                meta.Columns().AdjustToContents();
                workbook.SaveAs(path);
            }
        }

        // ── Импорт ────────────────────────────────────────────────────────────
        public PositionSnapshot ImportFromExcel(string path)
        {
            using (global::ClosedXML.Excel.XLWorkbook workbook = new global::ClosedXML.Excel.XLWorkbook(path))
            {
                global::ClosedXML.Excel.IXLWorksheet sheet;
                // A workbook without a Positions sheet returns null. A Meta sheet is optional, but
                // when present its first cell must read exactly Format or null is returned; the
                // format number itself is not checked.
                if (!workbook.TryGetWorksheet("Positions", out sheet))
                    return null;
                PositionSnapshot snapshot = new PositionSnapshot
                {
                    FileName = System.IO.Path.GetFileName(path),
                };
                global::ClosedXML.Excel.IXLWorksheet meta;
                if (workbook.TryGetWorksheet("Meta", out meta))
                {
                    if (!string.Equals(meta.Cell(1, 1).GetString().Trim(), "Format", StringComparison.Ordinal))
                        return null;
                    snapshot.DocumentTitle = meta.Cell(2, 2).GetString().Trim();
                    DateTime.TryParse(meta.Cell(3, 2).GetString().Trim(), out var takenAt);
                    snapshot.TakenAt = takenAt;
                    snapshot.Label = meta.Cell(4, 2).GetString().Trim();
                }
                // The first used row is taken as the header; an empty sheet returns a snapshot
                // with its file name and any metadata but no rows.
                global::ClosedXML.Excel.IXLRow headerRow = sheet.FirstRowUsed();
                if (headerRow == null)
                    return snapshot;
                HeaderColumnMap header = default;
                header.Columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (global::ClosedXML.Excel.IXLCell cell in sheet.Row(headerRow.RowNumber()).CellsUsed())
                    header.Columns[cell.GetString().Trim()] = cell.Address.ColumnNumber;
                int idColumn = GetColumn("ExportedElementId", ref header);
                int uniqueIdColumn = GetColumn("UniqueId", ref header);
                // Skipping one row relies on the header being the first used row, the same row
                // FirstRowUsed picked.
                foreach (global::ClosedXML.Excel.IXLRow row in sheet.RowsUsed().Skip(1))
                {
                    string uniqueId = uniqueIdColumn > 0 ? row.Cell(uniqueIdColumn).GetString().Trim() : "";
                    long idValue = 0;
                    // A missing or unparsable id gives 0. A row is kept only if it has a UniqueId
                    // or a positive id, since FindElement needs one of them to locate the element.
                    long.TryParse(idColumn > 0 ? row.Cell(idColumn).GetString().Trim() : "", out idValue);
                    if (uniqueId.Length == 0 && idValue <= 0)
                        continue;
                    // Absent optional columns read as empty text or 0; IsCurve is true for any
                    // non-empty cell text.
                    snapshot.Rows.Add(new PositionRow
                    {
                        ElementIdValue = idValue,
                        UniqueId = uniqueId,
                        Category = ReadCellText(row, GetColumn("Category", ref header)),
                        Family = ReadCellText(row, GetColumn("Family", ref header)),
                        TypeName = ReadCellText(row, GetColumn("Type", ref header)),
                        Level = ReadCellText(row, GetColumn("Level", ref header)),
                        Workset = ReadCellText(row, GetColumn("Workset", ref header)),
                        IsCurve = ReadCellText(row, GetColumn("IsCurve", ref header)).Length > 0,
                        X = ReadCellNumber(row, GetColumn("X_m", ref header)),
                        Y = ReadCellNumber(row, GetColumn("Y_m", ref header)),
                        Z = ReadCellNumber(row, GetColumn("Z_m", ref header)),
                        X2 = ReadCellNumber(row, GetColumn("X2_m", ref header)),
                        Y2 = ReadCellNumber(row, GetColumn("Y2_m", ref header)),
                        Z2 = ReadCellNumber(row, GetColumn("Z2_m", ref header)),
                        Rotation = ReadCellNumber(row, GetColumn("Rotation_rad", ref header)),
                    });
                }
                return snapshot;
            }
        }

        private static string ReadCellText(global::ClosedXML.Excel.IXLRow row, int column)
        {
            // Column 0 is the not-found marker from GetColumn; worksheet columns are numbered from
            // 1, so 0 never names a real column.
            return column == 0 ? "" : row.Cell(column).GetString().Trim();
        }

        private static int GetColumn(string name, ref HeaderColumnMap header)
        {
            int column;
            // Returns 0 when the header name was not present in the first used row.
            return header.Columns.TryGetValue(name, out column) ? column : 0;
        }

        internal static double ReadCellNumber(global::ClosedXML.Excel.IXLRow row, int column)
        {
            if (column == 0)
                return 0;
            // Numeric cells are read as numbers; other cells are parsed from text with invariant
            // culture. An absent column or non-numeric text becomes 0.
            global::ClosedXML.Excel.IXLCell numberCell = row.Cell(column);
            // Numbers written by ExportToExcel are read directly without a round trip through
            // text.
            if (numberCell.DataType == global::ClosedXML.Excel.XLDataType.Number)
                return numberCell.GetDouble();
            return double.TryParse(numberCell.GetString().Trim(),
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0;
        }

        // Локальная геометрия позиции для сравнения (внутренние единицы Revit).
        private class PlacementGeometry
        {
            /// <summary>
            /// Start and End are equal for point and bounding-box placements; Rotation is read only
            /// from a location point and stays 0 otherwise.
            /// </summary>
            public XYZ Start;
            public XYZ End;
            public bool IsCurve;
            public double Rotation;
        }

        // Глотает предупреждения транзакции перемещения и собирает их текст.
        private class FailureWarningCollector : IFailuresPreprocessor
        {
            /// <summary>
            /// The caller's own list, so messages added here appear in RestorePositions' result.
            /// </summary>
            private readonly List<string> warnings;

            public FailureWarningCollector(List<string> warnings)
            {
                this.warnings = warnings;
            }

            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                // Each warning-severity failure is recorded while fewer than 25 entries exist and
                // deleted whether recorded or not; other severities are left alone, and Continue
                // lets the transaction go on.
                foreach (FailureMessageAccessor message in failuresAccessor.GetFailureMessages())
                {
                    if (message.GetSeverity() == FailureSeverity.Warning)
                    {
                        if (warnings.Count < 25)
                            warnings.Add("Замечание перемещения: " + message.GetDescriptionText());
                        failuresAccessor.DeleteWarning(message);
                    }
                }
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// GetColumn takes this by ref; its default has a null Columns field, so the dictionary
        /// must be assigned before any lookup, as ImportFromExcel does.
        /// </summary>
        private struct HeaderColumnMap
        {
            public Dictionary<string, int> Columns;
        }
    }
}
