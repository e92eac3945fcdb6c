/*
 * Moves Revit parameter values between the open model and an Excel workbook through ClosedXML.
 * CollectCategories and CollectParameters supply the choices for dialogs. ExportToWorkbook writes
 * one sheet per chosen category with one row per non-type element, reads type-level columns from
 * the element's type, and stores the type-level column map and the workset names in very hidden
 * sheets. ImportWorkbook reads that map back, compares each cell with the value
 * GetParameterValueString gives now, and writes only changed cells through SetParameterValue. It
 * records each old value so RestoreSnapshot can write it back later; none of these methods opens a
 * Revit transaction, which the Revit API needs for any parameter write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using PELBEZA.Models;
using Document = Autodesk.Revit.DB.Document;

namespace WallSplitting
{
    /// <summary>Export / import Revit parameter values to/from Excel.</summary>
    public class SheetExporter
    {
        public const string ElementIdHeader = "Element ID";

        /// <summary>One category chosen for export, with its parameter columns.</summary>
        public class CategorySelection
        {
            /// <summary>
            /// Category whose non-type elements become the sheet's rows; its Name, once sanitised,
            /// also becomes the sheet name.
            /// </summary>
            public Category Category { get; set; }

            /// <summary>
            /// Column headers in export order; export treats null as an empty list, which leaves a
            /// sheet holding at most the ID column.
            /// </summary>
            public List<string> ParameterNames { get; set; }

            /// <summary>Parameters read from and written to the element's type.</summary>
            public HashSet<string> LinkedParameters { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        #region Data for dialogs

        /// <summary>Return all element categories in the document (excluding system ones)</summary>
        public List<SheetCategoryItem> CollectCategories(Document doc)
        {
            // Counts elements per category id; categoryById keeps the first Category object seen
            // for each id so the result can use its Name.
            var categoryCounts = new Dictionary<ElementId, int>();
            var categoryById   = new Dictionary<ElementId, Category>();

            foreach (var element in new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WhereElementIsViewIndependent())
            {
                Category category;
                // Reading Category can throw for some elements, and those elements are left out of
                // the counts.
                try { category = element.Category; } catch { continue; }

                if (category == null || string.IsNullOrWhiteSpace(category.Name)) continue;
                // Any category whose name contains this fixed text, ignoring case, is excluded
                // from the list.
                if (category.Name.IndexOf(StringTable.GetString3237(), StringComparison.OrdinalIgnoreCase) >= 0) continue;

                var id = category.Id;
                if (!categoryCounts.ContainsKey(id))
                {
                    categoryCounts[id] = 0;
                    categoryById[id]   = category;
                }
                // Counts each instance, so three wall instances give the wall category an
                // ElementCount of 3.
                categoryCounts[id]++;
            }

            var result = new List<SheetCategoryItem>();
            foreach (var kvp in categoryCounts)
            {
                var cat = categoryById[kvp.Key];
                BuiltInCategory bic = BuiltInCategory.INVALID;
                // The integer id is cast straight to the enum, and the cast does not check
                // membership, so a category with no built-in counterpart gets an undefined enum
                // value rather than INVALID.
                try { bic = (BuiltInCategory)cat.Id.IntegerValue; }
                catch { }

                result.Add(new SheetCategoryItem
                {
                    Name = cat.Name,
                    Category = cat,
                    BuiltInCategory = bic,
                    ElementCount = kvp.Value
                });
            }

            // Sorted by display name with the default string comparer, so the dialog order does
            // not depend on collector order.
            return result.OrderBy(c => c.Name).ToList();
        }


        /// <summary>Return union of parameter names for a given category</summary>
        public List<SheetParameterItem> CollectParameters(Document doc, Category category)
        {
            // Parameter name to read-only flag, one dictionary for instance parameters and one for
            // type parameters; the Ordinal comparer keeps names that differ only in case as
            // separate entries.
            var dict     = new Dictionary<string, bool>(StringComparer.Ordinal);
            var typeDict = new Dictionary<string, bool>(StringComparer.Ordinal);

            var elements = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .OfCategoryId(category.Id)
                .ToElements();

            var typeIds = new HashSet<ElementId>();

            foreach (var el in elements)
            {
                // 实例参数：任一实例可写即视为可写
                foreach (Parameter p in el.Parameters)
                {
                    if (p?.Definition == null) continue;
                    var name = p.Definition.Name;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // The first sighting sets the flag and any writable occurrence clears it, so a
                    // name stays read-only only if it is read-only everywhere; flags true, false,
                    // true across three elements give false.
                    if (!dict.ContainsKey(name)) dict[name] = p.IsReadOnly;
                    else if (!p.IsReadOnly) dict[name] = false;
                }

                // 类型参数：每个类型只读取一次，跳过无效类型
                var typeId = TryGetTypeId(el);
                // Elements without a usable type still keep the instance parameters gathered
                // above; continue only skips this element's type scan.
                if (typeId == null || typeId == ElementId.InvalidElementId) continue;
                // HashSet.Add returns false for a type already scanned, so each type's parameters
                // are read once however many instances share it.
                if (!typeIds.Add(typeId)) continue;
                var type = doc.GetElement(typeId);
                if (type == null) continue;
                foreach (Parameter p in type.Parameters)
                {
                    if (p?.Definition == null) continue;
                    var name = p.Definition.Name;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (!typeDict.ContainsKey(name)) typeDict[name] = p.IsReadOnly;
                    else if (!p.IsReadOnly) typeDict[name] = false;
                }
            }

            // 实例参数在前，与实例参数同名的类型参数不再重复列出
            var result = dict.Select(p => new SheetParameterItem { Name = p.Key, IsReadOnly = p.Value, IsTypeParameter = false })
                .ToList();
            // A type parameter is listed only when no instance parameter has the same name, so
            // each name appears once and instance wins.
            foreach (var kvp in typeDict)
            {
                if (!dict.ContainsKey(kvp.Key))
                    result.Add(new SheetParameterItem { Name = kvp.Key, IsReadOnly = kvp.Value, IsTypeParameter = true });
            }

            // The final list is alphabetical, so instance and type parameters are interleaved.
            return result.OrderBy(p => p.Name).ToList();
        }
        #endregion

        /// <summary>
        /// Wraps GetTypeId so callers only have to test for null and InvalidElementId instead of
        /// catching exceptions.
        /// </summary>
        private static ElementId TryGetTypeId(Element element)
        {
            try { return element.GetTypeId(); }
            catch
            {
                return ElementId.InvalidElementId;
            }
        }

        #region Export

        /// <summary>Header fill color for columns whose values are read from the element type.</summary>
        private static readonly XLColor FreezeColumnFillColor = XLColor.FromHtml(StringTable.CachedString915());

        /// <summary>Default fill color for type-level cells of elements without a valid type.</summary>
        private static readonly XLColor NormalColumnFillColor = XLColor.FromHtml(StringTable.GetString3302());

        /// <summary>Fill colors for type-level cells, one per element type (cycled).</summary>
        private static readonly XLColor[] BlockFillPalette =
        {
            XLColor.FromHtml(StringTable.GetString3302()), XLColor.FromHtml(StringTable.GetString3303()),
            XLColor.FromHtml(StringTable.GetString3304()), XLColor.FromHtml(StringTable.GetString3305()),
            XLColor.FromHtml(StringTable.GetString3306()), XLColor.FromHtml(StringTable.GetString3307()),
            XLColor.FromHtml(StringTable.GetString3308()), XLColor.FromHtml(StringTable.GetString3309())
        };

        /// <summary>Built-in parameter -> category searched for element-id values when the current value gives none.</summary>
        private static readonly Dictionary<BuiltInParameter, BuiltInCategory> ElementIdCategoryHints =
            new Dictionary<BuiltInParameter, BuiltInCategory>
            {
                { (BuiltInParameter)(-1012201), (BuiltInCategory)(-2006000) },
            };

        /// <summary>Export the chosen parameters into one worksheet per category plus hidden mapping sheets; returns the exported row count.</summary>
        public int ExportToWorkbook(Document doc, List<CategorySelection> configs, bool includeId, string filePath)
        {
            // An empty selection throws before any workbook or file is created.
            if (configs == null || configs.Count == 0)
                throw new InvalidOperationException(StringTable.GetString3238());

            int exportedRows = 0;
            // Case-insensitive because Excel treats sheet names that differ only in case as the
            // same name.
            var usedSheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // For a workshared model this is the sorted list of user workset names; an empty list
            // turns off workset column detection and the drop-down sheet.
            var workshareNames = doc.IsWorkshared
                ? new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).Select(w => w.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
            // Sheet, workset column and last data row, kept until every sheet exists so list
            // validation can point at the workset sheet added afterwards.
            var wsColumnLetters = new List<(IXLWorksheet sheet, int worksetCol, int maxDataRow)>();
            // One (sheet name, parameter name) pair per type-level column; it becomes the very
            // hidden map that ImportWorkbook uses to treat those columns per type.
            var guidsSheetData = new List<(string sheetName, string paramName)>();

            using (var workbook = new XLWorkbook())
            {
                foreach (var cfg in configs)
                {
                    var category   = cfg.Category;
                    var paramNames = cfg.ParameterNames ?? new List<string>();
                    var freezeGuidNames = cfg.LinkedParameters ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var elements = new FilteredElementCollector(doc)
                        .WhereElementIsNotElementType()
                        .OfCategoryId(category.Id)
                        .ToElements();

                    // The name is sanitised first and then made unique, so a second category that
                    // maps to the same name gets a numbered suffix.
                    string safeName = UniqueSheetName(SafeSheetName(category.Name), usedSheetNames);
                    usedSheetNames.Add(safeName);

                    IXLWorksheet ws = workbook.Worksheets.Add(safeName);
                    // Next free column, 1-based; it is reused and reset for every data row below.
                    int col = 1;

                    if (includeId)
                    {
                        // The ID header text must match what ProcessWorksheet searches for, since
                        // import skips any sheet whose header lacks it.
                        ws.Cell(1, col).Value = StringTable.CachedString906();
                        col++;
                    }

                    // A value of -1 means no workset column; only the first matching column on a
                    // sheet gets the drop-down.
                    int worksetCol = -1;
                    var freezeColumnIndices = new List<int>();
                    var freezeColumnToGuid  = new Dictionary<int, string>();
                    foreach (var pName in paramNames)
                    {
                        ws.Cell(1, col).Value = pName;
                        if (freezeGuidNames.Contains(pName))
                        {
                            freezeColumnIndices.Add(col);
                            guidsSheetData.Add((safeName, pName));
                        }
                        // The workset check runs only when the model has user worksets and no
                        // workset column has been found yet on this sheet.
                        if (workshareNames.Count > 0 && worksetCol < 0 && IsWorksetParam(elements, pName))
                            worksetCol = col;
                        // A non-null result is attached to the header as a comment, whether or not
                        // the column is type-level.
                        var guidStr = ResolveParameterGuidString(pName);
                        if (guidStr != null)
                            freezeColumnToGuid[col] = guidStr;
                        col++;
                    }

                    // Math.Max keeps the range at least one cell wide when the sheet has no
                    // columns at all.
                    var headerRange = ws.Range(1, 1, 1, Math.Max(col - 1, 1));
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml(StringTable.CachedString912());
                    headerRange.Style.Font.FontColor = XLColor.White;

                    if (includeId)
                    {
                        ws.Column(1).Style.Fill.BackgroundColor = XLColor.FromHtml(StringTable.CachedString910());
                    }

                    // Highlight type-level header cells + add a comment
                    var highlightedCols = new HashSet<int>();
                    // Type-level headers get their own fill over the shared header style, plus a
                    // comment; when the column also has a known comment string, that string comes
                    // first.
                    foreach (var fcIdx in freezeColumnIndices)
                    {
                        var headerCell = ws.Cell(1, fcIdx);
                        headerCell.Style.Fill.BackgroundColor = FreezeColumnFillColor;
                        headerCell.Style.Font.FontColor = XLColor.White;
                        string comment = StringTable.GetString3239();
                        if (freezeColumnToGuid.TryGetValue(fcIdx, out var guidInfo))
                            comment = guidInfo + StringTable.GetString3240() + comment;
                        headerCell.CreateComment().AddText(comment);
                        highlightedCols.Add(fcIdx);
                    }
                    // Columns with a known comment string that are not type-level get a comment
                    // holding just that string.
                    foreach (var kvp in freezeColumnToGuid)
                    {
                        if (!highlightedCols.Contains(kvp.Key))
                            ws.Cell(1, kvp.Key).CreateComment().AddText(kvp.Value);
                    }

                    // Data starts under the single header row; row ends one past the last element,
                    // which later gives the row count.
                    int row = 2;
                    // Per-sheet caches: the type element, including a null result, and the fill
                    // given to each type in order of first appearance. The third distinct type
                    // gets BlockFillPalette[2], and the ninth wraps to [0].
                    var typeElementCache = new Dictionary<ElementId, Element>();
                    var typeFillCache = new Dictionary<ElementId, XLColor>();

                    // One row per element; type-level columns are read from the element's type.
                    foreach (Element element in elements)
                    {
                        // Column reset so each row lines up with the headers written above.
                        col = 1;
                        if (includeId)
                        {
                            ws.Cell(row, col).Value = element.Id.IntegerValue;
                            col++;
                        }

                        Element type = null;
                        XLColor typeColor = NormalColumnFillColor;
                        // The type is resolved only when the sheet has type-level columns;
                        // otherwise type stays null and typeColor stays NormalColumnFillColor.
                        if (freezeColumnIndices.Count > 0)
                        {
                            ElementId typeId = TryGetTypeId(element);
                            if (typeId != null && typeId != ElementId.InvalidElementId)
                            {
                                // A null from GetElement is cached as well, so a missing type is
                                // not queried again for each instance.
                                if (!typeElementCache.TryGetValue(typeId, out type))
                                {
                                    type = doc.GetElement(typeId);
                                    typeElementCache[typeId] = type;
                                }

                                if (!typeFillCache.TryGetValue(typeId, out typeColor))
                                {
                                    typeColor = BlockFillPalette[typeFillCache.Count % BlockFillPalette.Length];
                                    typeFillCache[typeId] = typeColor;
                                }
                            }
                        }

                        foreach (string paramName in paramNames)
                        {
                            bool paramInBlock = freezeGuidNames.Contains(paramName);
                            Parameter param;
                            if (!paramInBlock)
                            {
                                param = element.LookupParameter(paramName);
                            }
                            else
                            {
                                // With no type, param is null and the cell gets the null text from
                                // GetParameterValueString.
                                param = type?.LookupParameter(paramName);
                            }

                            var cell = ws.Cell(row, col);
                            // Each value is written as text, in the same format ImportWorkbook
                            // later compares against, so an untouched cell counts as unchanged.
                            cell.Value = GetParameterValueString(param);
                            if (paramInBlock)
                            {
                                // Only type-level cells are filled; every instance of one type
                                // shares a colour, and elements without a valid type get
                                // NormalColumnFillColor.
                                cell.Style.Fill.BackgroundColor = typeColor;
                            }
                            col++;
                        }
                        row++;
                    }

                    ws.Columns().AdjustToContents();

                    // Freezing keeps the ID column and header visible while scrolling.
                    if (includeId)
                        ws.SheetView.FreezeColumns(1);
                    ws.SheetView.FreezeRows(1);
                    ws.Visibility = XLWorksheetVisibility.Visible;

                    // row > 2 means at least one data row was written; row - 1 is the last data
                    // row, so 5 elements end with row 7 and maxDataRow 6.
                    if (worksetCol > 0 && row > 2)
                        wsColumnLetters.Add((ws, worksetCol, row - 1));

                    // row - 2 is the number of elements written to this sheet.
                    exportedRows += row - 2;
                }

                // Type-level column map + workset list (hidden)
                if (guidsSheetData.Count > 0)
                {
                    // This sheet name is the one ImportWorkbook looks for and skips; column A
                    // holds the category sheet name and column B the parameter name.
                    var guidsSheet = workbook.Worksheets.Add(StringTable.GetString3241());
                    for (int i = 0; i < guidsSheetData.Count; i++)
                    {
                        guidsSheet.Cell(i + 1, 1).Value = guidsSheetData[i].sheetName;
                        guidsSheet.Cell(i + 1, 2).Value = guidsSheetData[i].paramName;
                    }
                    // VeryHidden sheets cannot be unhidden from Excel's own sheet menu, which
                    // keeps the map out of the user's way.
                    guidsSheet.Visibility = XLWorksheetVisibility.VeryHidden;
                }

                // This list is only filled when workset names exist, so the source range below
                // always has at least one row.
                if (wsColumnLetters.Count > 0)
                {
                    var worksetListSheet = workbook.Worksheets.Add(StringTable.GetString3242());
                    for (int i = 0; i < workshareNames.Count; i++)
                        worksetListSheet.Cell(i + 1, 1).Value = workshareNames[i];
                    var rangeWS = worksetListSheet.Range(1, 1, workshareNames.Count, 1);
                    foreach (var (sheet, worksetCol, maxDataRow) in wsColumnLetters)
                    {
                        var rangeTarget = sheet.Range(2, worksetCol, maxDataRow, worksetCol);
                        // Each workset column's data cells get a list validation with an in-cell
                        // drop-down that points at the hidden workset names.
                        rangeTarget.SetDataValidation().List(rangeWS, true);
                    }
                    worksetListSheet.Visibility = XLWorksheetVisibility.VeryHidden;
                }

                // The hidden sheets were added last, so the first sheet is the first category
                // sheet.
                workbook.Worksheets.First().SetTabActive();
                workbook.SaveAs(filePath);
            }

            return exportedRows;
        }

        /// <summary>Return the header comment for a known built-in parameter column, or null.</summary>
        private static string ResolveParameterGuidString(string targetKey)
        {
            // Only two parameter names, matched ignoring case, have a comment string; every other
            // name gives null.
            if (string.Equals(targetKey, StringTable.GetStringAt1466(), StringComparison.OrdinalIgnoreCase))
                return StringTable.GetString3243();
            if (string.Equals(targetKey, StringTable.CachedString917(), StringComparison.OrdinalIgnoreCase))
                return StringTable.GetString3244();
            return null;
        }

        /// <summary>True if the first element carrying the named parameter has it as its workset parameter.</summary>
        private static bool IsWorksetParam(ICollection<Element> elements, string paramName)
        {
            // Only the first element that has the parameter decides: if it is not the built-in
            // workset parameter the loop stops with false, and if no element has the parameter the
            // result is also false.
            foreach (var element in elements)
            {
                var param = element.LookupParameter(paramName);
                if (param == null) continue;
                var def = param.Definition as InternalDefinition;
                if (def == null || def.BuiltInParameter != BuiltInParameter.ELEM_PARTITION_PARAM)
                    break;
                return true;
            }
            return false;
        }

        /// <summary>Make a sheet name unique among those already used.</summary>
        private static string UniqueSheetName(string safeName, HashSet<string> usedSheetNames)
        {
            if (!usedSheetNames.Contains(safeName))
                return safeName;

            // The base is cut to 28 characters so the separator and a number up to 999 can be
            // added; the first free candidate from 2 upward wins.
            for (int dup = 2; dup < 1000; dup++)
            {
                var candidate = $"{safeName.Substring(0, Math.Min(safeName.Length, 28))}{StringTable.StringAt698()}{dup}";
                if (!usedSheetNames.Contains(candidate))
                    return candidate;
            }

            // After 998 taken candidates, four characters of a new GUID are appended instead, with
            // no length cap on this path.
            return safeName + Guid.NewGuid().ToString(StringTable.StringAt699()).Substring(0, 4);
        }

        #endregion

        #region Import

        /// <summary>Import changed values from a workbook; the notes list collects per-cell messages.</summary>
        public ImportSummary ImportWorkbook(Document doc, string filePath, out List<string> patchNotes)
        {
            // Every message goes into patchNotes, which is also copied into the summary's error
            // list before returning.
            patchNotes = new List<string>();
            var result = new ImportSummary();
            // Workset name to id, ignoring case, so a typed workset name need not match the letter
            // case of the model.
            var nameToId = doc.IsWorkshared
                ? new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToDictionary(w => w.Name, w => w.Id, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, WorksetId>(StringComparer.OrdinalIgnoreCase);
            // Shared by all sheets, so an element referenced by ElementId parameters is renamed at
            // most once per import.
            var claimedElementIds = new HashSet<ElementId>();

            using (var workbook = new XLWorkbook(filePath))
            {
                // A workbook without sheets gives one note and an otherwise empty summary.
                if (workbook.Worksheets.Count == 0)
                {
                    patchNotes.Add(StringTable.CachedString798());
                    result.GetErrors().AddRange(patchNotes);
                    return result;
                }

                // Read the type-level column map to pass to ProcessWorksheet
                var guidsByCatName = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                // Without the map sheet, every column is treated as an instance column and written
                // per element.
                if (workbook.Worksheets.TryGetWorksheet(StringTable.GetString3241(), out var guidsSheet))
                {
                    foreach (var row in guidsSheet.RowsUsed())
                    {
                        var cn = row.Cell(1).GetString().Trim();
                        var pn = row.Cell(2).GetString().Trim();
                        // Rows with a blank sheet or parameter name are ignored; names are trimmed
                        // and keyed by sheet name, ignoring case.
                        if (!string.IsNullOrEmpty(cn) && !string.IsNullOrEmpty(pn))
                        {
                            if (!guidsByCatName.TryGetValue(cn, out var s))
                                guidsByCatName[cn] = s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            s.Add(pn);
                        }
                    }
                }

                // Every sheet except the two hidden ones is processed, so a hand-made sheet works
                // too as long as it has the ID header.
                foreach (var ws in workbook.Worksheets)
                {
                    if (ws.Name.Equals(StringTable.GetString3242(), StringComparison.OrdinalIgnoreCase)
                        || ws.Name.Equals(StringTable.GetString3241(), StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The map is keyed by sheet name, so after a user renames a sheet its
                    // type-level columns are handled as instance columns.
                    guidsByCatName.TryGetValue(ws.Name, out var guidNamesForSheet);
                    ProcessWorksheet(doc, ws, nameToId, claimedElementIds, guidNamesForSheet ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase), result, patchNotes);
                }
            }

            result.GetErrors().AddRange(patchNotes);
            return result;
        }

        /// <summary>
        /// Reads one sheet in two passes: instance columns are written row by row, while type-level
        /// columns are only staged during the row pass and written once per type afterwards.
        /// </summary>
        private void ProcessWorksheet(Document doc, IXLWorksheet ws, Dictionary<string, WorksetId> nameToId, HashSet<ElementId> claimedElementIds, HashSet<string> guidParamNames, ImportSummary result, List<string> patchNotes)
        {
            var sheetName = ws.Name;
            // The header is the first used row, which need not be row 1.
            var headerRow = ws.FirstRowUsed();
            if (headerRow == null)
            {
                patchNotes.Add(StringTable.GetString2701() + sheetName + StringTable.GetString3245());
                return;
            }

            // Build header index
            var headerIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int lastCol = headerRow.LastCellUsed()?.Address.ColumnNumber ?? 0;
            for (int c = 1; c <= lastCol; c++)
            {
                var h = headerRow.Cell(c).GetString().Trim();
                // When two headers repeat the same name, ignoring case, the leftmost column is
                // used and later ones are ignored.
                if (!string.IsNullOrEmpty(h) && !headerIndex.ContainsKey(h))
                    headerIndex[h] = c;
            }

            // Without the ID column no row can be matched to an element, so the sheet is reported
            // and skipped.
            if (!headerIndex.TryGetValue(StringTable.CachedString906(), out int idCol))
            {
                patchNotes.Add($"{StringTable.GetString2701()}{sheetName}{StringTable.GetString3246()}{StringTable.CachedString906()}{StringTable.GetString3247()}" + StringTable.GetString3248());
                return;
            }

            // Get parameter columns (excluding the element ID)
            var paramCols = headerIndex
                .Where(kv => !kv.Key.Equals(StringTable.CachedString906(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Type-level columns are written once per element type; all others per element.
            var localParamCols    = paramCols.Where(kv => !guidParamNames.Contains(kv.Key)).ToList();
            // editableParamCols holds the type-level columns named in the map; localParamCols
            // holds all other parameter columns.
            var editableParamCols = paramCols.Where(kv => guidParamNames.Contains(kv.Key)).ToList();

            // Keyed by type and parameter name; holds the row number and cell text of the first
            // row seen for that type.
            var pendingCellBases = new Dictionary<(ElementId typeId, string paramName), (int row, string val)>();
            // Rows seen per type, used only in the warning after a type-level write.
            var typeRowCounts    = new Dictionary<ElementId, int>();

            // Skip(1) drops the same first used row that was taken as the header.
            var rows = ws.RowsUsed().Skip(1); // skip header
            foreach (var row in rows)
            {
                // Bound counts every data row, including ones with a blank ID that are passed over
                // silently.
                result.Bound++;

                var idCell = row.Cell(idCol).GetString().Trim();
                if (string.IsNullOrWhiteSpace(idCell))
                    continue;

                int rawId;
                // NumberStyles.Any with the invariant culture accepts "1,234" as 1234 and "12.0"
                // as 12, but rejects "12.5".
                if (!int.TryParse(idCell, NumberStyles.Any, CultureInfo.InvariantCulture, out rawId))
                {
                    patchNotes.Add($"{StringTable.GetString2701()}{sheetName}{StringTable.GetString3249()}{row.RowNumber()}{StringTable.GetString3250()}{idCell}{StringTable.GetString3251()}");
                    result.Failed++;
                    continue;
                }

                var elem = doc.GetElement(new ElementId(rawId));
                if (elem == null)
                {
                    patchNotes.Add($"{StringTable.GetString2701()}{sheetName}{StringTable.GetString3249()}{row.RowNumber()}{StringTable.GetString3252()}{rawId}{StringTable.GetString3253()}");
                    result.Skipped++;
                    continue;
                }

                // AlreadyBound counts rows whose ID resolved to an element in the model.
                result.AlreadyBound++;

                foreach (var kv in localParamCols)
                {
                    var cellVal = row.Cell(kv.Value).GetString();
                    var param = elem.LookupParameter(kv.Key);
                    // A missing parameter is reported only when the cell has text; a blank cell
                    // under a parameter the element lacks is normal.
                    if (param == null)
                    {
                        if (!string.IsNullOrWhiteSpace(cellVal))
                        {
                            result.Invalid++;
                            patchNotes.Add($"{StringTable.GetString2701()}{sheetName}{StringTable.GetString3249()}{row.RowNumber()}{StringTable.GetString3254()}{kv.Key}{StringTable.GetString3255()}{rawId}{StringTable.GetString3256()}");
                        }
                        continue;
                    }
                    // Read-only values are never written; a difference is counted as Unmatched and
                    // noted.
                    if (param.IsReadOnly)
                    {
                        var curr = GetParameterValueString(param);
                        if (!string.Equals(curr, cellVal ?? StringTable.NullText(), StringComparison.Ordinal))
                        {
                            result.Unmatched++;
                            patchNotes.Add($"{StringTable.GetString2701()}{sheetName}{StringTable.GetString3249()}{row.RowNumber()}{StringTable.GetString3254()}{kv.Key}{StringTable.GetString3257()}{rawId}{StringTable.GetString3258()}");
                        }
                        continue;
                    }

                    var current = GetParameterValueString(param);
                    // The comparison is exact and ordinal against the export format, so only cells
                    // whose text changed reach SetParameterValue.
                    if (string.Equals(current, cellVal ?? StringTable.NullText(), StringComparison.Ordinal))
                        continue; // unchanged

                    // A successful write is counted in Rejected and adds the old text to Details;
                    // a failed one is counted in Unknown with its reason, when there is one.
                    if (SetParameterValue(param, cellVal, nameToId, claimedElementIds, out var warnMsg, out var autoMsg))
                    {
                        result.Rejected++;
                        // Details entries have the (id, name, old text) shape that RestoreSnapshot
                        // takes.
                        result.Details.Add((elem.Id, kv.Key, current));
                        if (!string.IsNullOrEmpty(autoMsg))
                            patchNotes.Add($"{StringTable.GetString2701()}{sheetName}{StringTable.GetString3249()}{row.RowNumber()}{StringTable.GetString3254()}{kv.Key}{StringTable.GetStringAt1574()}{autoMsg}");
                    }
                    else
                    {
                        result.Unknown++;
                        if (!string.IsNullOrEmpty(warnMsg))
                            patchNotes.Add($"{StringTable.GetString2701()}{sheetName}{StringTable.GetString3249()}{row.RowNumber()}{StringTable.GetString3254()}{kv.Key}{StringTable.GetStringAt1574()}{warnMsg}");
                    }
                }

                // Stage type-level values: the first row of each type wins
                if (editableParamCols.Count > 0)
                {
                    var typeId = TryGetTypeId(elem);
                    // A row whose element has no type is noted and then skipped for type-level
                    // columns only; its instance columns were already handled.
                    if (typeId == null || typeId == ElementId.InvalidElementId)
                    {
                        patchNotes.Add($"{StringTable.GetString2701()}{sheetName}{StringTable.GetString3249()}{row.RowNumber()}{StringTable.GetString3252()}{rawId}{StringTable.GetString3259()}");
                        continue;
                    }

                    // Counts every row of the type, including rows whose values are ignored by the
                    // first-row rule below.
                    typeRowCounts[typeId] = typeRowCounts.TryGetValue(typeId, out var count) ? count + 1 : 1;
                    foreach (var kv in editableParamCols)
                    {
                        var key = (typeId, kv.Key);
                        // First row wins: if rows 3 and 7 share a type and hold "A" and "B", only
                        // "A" from row 3 is staged and "B" is dropped without a note.
                        if (!pendingCellBases.ContainsKey(key))
                            pendingCellBases[key] = (row.RowNumber(), row.Cell(kv.Value).GetString());
                    }
                }
            }

            // Second pass: write the staged values to the element types
            foreach (var pending in pendingCellBases)
            {
                var typeId    = pending.Key.typeId;
                var paramName = pending.Key.paramName;
                var rowNo     = pending.Value.row;
                var cellVal   = pending.Value.val;

                // The type is looked up again by id; a deleted or missing type gives a null param
                // and an Invalid count.
                var typeElem = doc.GetElement(typeId);
                var param = typeElem?.LookupParameter(paramName);
                if (param == null)
                {
                    patchNotes.Add($"{StringTable.GetString2701()}{sheetName}{StringTable.GetString3249()}{rowNo}{StringTable.GetString3260()}{paramName}{StringTable.GetString3261()}{typeElem?.Name}{StringTable.GetString3262()}");
                    result.Invalid++;
                    continue;
                }

                var current = GetParameterValueString(param);
                // Read-only type parameters follow the same rule as instance ones: a difference is
                // reported, never written.
                if (param.IsReadOnly)
                {
                    if (!string.Equals(current, cellVal ?? StringTable.NullText(), StringComparison.Ordinal))
                    {
                        result.Unmatched++;
                        patchNotes.Add($"{StringTable.GetString2701()}{sheetName}{StringTable.GetString3249()}{rowNo}{StringTable.GetString3263()}{typeElem.Name}{StringTable.GetString3264()}{paramName}{StringTable.GetString3265()}");
                    }
                    continue;
                }

                if (string.Equals(current, cellVal ?? StringTable.NullText(), StringComparison.Ordinal))
                    continue; // unchanged

                // A type-level write changes every instance of that type, so a warning names the
                // source row and how many rows share the type.
                if (SetParameterValue(param, cellVal, nameToId, claimedElementIds, out var warnMsg, out var autoMsg))
                {
                    result.Rejected++;
                    result.Details.Add((typeId, paramName, current));
                    if (!string.IsNullOrEmpty(autoMsg))
                        patchNotes.Add($"{StringTable.GetString2701()}{sheetName}{StringTable.GetString3249()}{rowNo}{StringTable.GetString3254()}{paramName}{StringTable.GetStringAt1574()}{autoMsg}");

                    // Falls back to 1, although every staged type was counted in the row pass.
                    var nMembers = typeRowCounts.TryGetValue(typeId, out var count) ? count : 1;
                    result.GetWarnings().Add($"{StringTable.GetString2701()}{sheetName}{StringTable.GetString3266()}{typeElem.Name}{StringTable.GetString3264()}{paramName}{StringTable.GetString3267()}{rowNo}{StringTable.GetString3268()}{nMembers}{StringTable.GetString3269()}");
                }
                else
                {
                    result.Unknown++;
                    if (!string.IsNullOrEmpty(warnMsg))
                        patchNotes.Add($"{StringTable.GetString2701()}{sheetName}{StringTable.GetString3266()}{typeElem.Name}{StringTable.GetString3264()}{paramName}{StringTable.GetStringAt1574()}{warnMsg}");
                }
            }
        }

        /// <summary>Write back previously recorded values; returns the restored and failed counts.</summary>
        public (int restored, int failed) RestoreSnapshot(Document doc, IEnumerable<(ElementId, string, string)> snapshot)
        {
            int restored = 0;
            int failed = 0;
            // Uses its own workset map and claim set, so a restore can rename the same element
            // that an import renamed earlier.
            var nameToId = doc.IsWorkshared
                ? new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToDictionary(w => w.Name, w => w.Id, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, WorksetId>(StringComparer.OrdinalIgnoreCase);
            var claimedElementIds = new HashSet<ElementId>();

            foreach (var item in snapshot)
            {
                try
                {
                    // Item1 is the element or type id, Item2 the parameter name and Item3 the old
                    // text recorded by ImportWorkbook.
                    var param = doc.GetElement(item.Item1)?.LookupParameter(item.Item2);
                    if (param == null || param.IsReadOnly)
                    {
                        failed++;
                        continue;
                    }

                    // Old values go through the same parsing as import, so an ElementId value is
                    // again resolved by element name.
                    if (SetParameterValue(param, item.Item3, nameToId, claimedElementIds, out _, out _))
                        restored++;
                    else
                        failed++;
                }
                catch
                {
                    failed++;
                }
            }

            return (restored, failed);
        }

        #endregion

        #region Utilities

        /// <summary>Resolve parameter to its formatted string (ValueString first, else raw value).</summary>
        private static string GetParameterValueString(Parameter param)
        {
            // Every path that finds no value, an unknown storage type or an exception returns the
            // same null text, so those cases compare equal on import.
            if (param == null) return StringTable.NullText();
            try
            {
                switch (param.StorageType)
                {
                    case StorageType.String:
                        // String values are taken raw, not through AsValueString.
                        return param.HasValue ? (param.AsString() ?? StringTable.NullText()) : StringTable.NullText();
                    case StorageType.Integer:
                        {
                            // The formatted display string comes first; the raw invariant number
                            // is used only when that is empty, so 2.5 becomes "2.5".
                            var formatted = param.AsValueString();
                            if (!string.IsNullOrEmpty(formatted)) return formatted;
                            return param.HasValue ? param.AsInteger().ToString(CultureInfo.InvariantCulture) : StringTable.NullText();
                        }
                    case StorageType.Double:
                        {
                            var formatted = param.AsValueString();
                            if (!string.IsNullOrEmpty(formatted)) return formatted;
                            return param.HasValue ? param.AsDouble().ToString(CultureInfo.InvariantCulture) : StringTable.NullText();
                        }
                    case StorageType.ElementId:
                        {
                            var formatted = param.AsValueString();
                            if (!string.IsNullOrEmpty(formatted)) return formatted;
                            var id = param.AsElementId();
                            // With no display string, a valid id is shown as its integer and an
                            // invalid one as the null text.
                            return (id != null && id != ElementId.InvalidElementId) ? id.IntegerValue.ToString(CultureInfo.InvariantCulture) : StringTable.NullText();
                        }
                    default:
                        return StringTable.NullText();
                }
            }
            catch { return StringTable.NullText(); }
        }

        /// <summary>
        /// Write one cell value to a Revit Parameter, honouring its StorageType; a failure reason
        /// is returned in <paramref name="warn"/>.
        /// </summary>
        private static bool SetParameterValue(Parameter param, string val, Dictionary<string, WorksetId> worksetIdsByName, HashSet<ElementId> claimedIds, out string warn, out string auto)
        {
            warn = null;
            auto = null;
            // A null value becomes the null text, so the steps below never get null.
            val = val ?? StringTable.NullText();

            // Workset column: map workset name → id.
            var isNativeWorkset = param.Definition is InternalDefinition def
                                  && def.BuiltInParameter == BuiltInParameter.ELEM_PARTITION_PARAM;
            if (isNativeWorkset)
            {
                // The trimmed name is matched ignoring case; a name not in the model fails with a
                // warning.
                if (worksetIdsByName.TryGetValue(val.Trim(), out var wsId))
                    return param.Set(wsId.IntegerValue);
                else
                {
                    warn = StringTable.StringAt598() + val + StringTable.GetString3270();
                    return false;
                }
            }

            try
            {
                switch (param.StorageType)
                {
                    case StorageType.String:
                        // Text is written as given, without trimming.
                        return param.Set(val);
                    case StorageType.Integer:
                        // Integer, yes/no, or formatted value
                        if (int.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var iVal))
                            return param.Set(iVal);
                        if (val.Trim().Equals(StringTable.GetString3271(), StringComparison.OrdinalIgnoreCase))
                            return param.Set(1);
                        if (val.Trim().Equals(StringTable.GetString3272(), StringComparison.OrdinalIgnoreCase))
                            return param.Set(0);
                        if (param.SetValueString(val))
                            return true;
                        warn = StringTable.GetString3273() + val + StringTable.GetString3274();
                        return false;
                    case StorageType.Double:
                        // Formatted parsing in document units is tried first; a plain invariant
                        // number is the fallback and is written as-is in Revit's internal units.
                        if (param.SetValueString(val))
                            return true;
                        if (double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var dVal))
                            return param.Set(dVal);
                        warn = StringTable.GetString3273() + val + StringTable.GetString3275();
                        return false;
                    case StorageType.ElementId:
                        // Uses the document of the parameter's own element, which may be an
                        // instance or a type.
                        return SetElementIdParameter(param.Element.Document, param, val, claimedIds, out warn, out auto);
                    default:
                        warn = StringTable.GetString3276();
                        return false;
                }
            }
            catch (Exception ex)
            {
                warn = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Resolve an element-id cell value by element name within the referenced category and write
        /// it to a Parameter; when no element has that name, rename the currently referenced element.
        /// </summary>
        private static bool SetElementIdParameter(Document doc, Parameter param, string val, HashSet<ElementId> claimedIds, out string warn, out string auto)
        {
            var idStr = (val ?? StringTable.NullText()).Trim();
            warn = null;
            auto = null;
            if (doc == null)
            {
                warn = StringTable.GetString3277();
                return false;
            }
            // An empty cell or either of two fixed words clears the reference by setting
            // InvalidElementId.
            if (idStr.Length == 0 || idStr.Equals(StringTable.GetString2828(), StringComparison.OrdinalIgnoreCase) || idStr.Equals(StringTable.GetString3278(), StringComparison.OrdinalIgnoreCase))
            {
                if (param.Set(ElementId.InvalidElementId))
                    return true;
                else
                {
                    warn = StringTable.GetString3279();
                    return false;
                }
            }

            // The search category comes from the element referenced now; if there is none, the
            // hint table by built-in parameter is used, and with neither the write fails.
            var cat = BuiltInCategory.INVALID;
            var pid = param.AsElementId();
            if (pid != null && pid != ElementId.InvalidElementId)
            {
                try
                {
                    var currentElem = doc.GetElement(pid);
                    var forCat = currentElem?.Category;
                    if (forCat != null) cat = forCat.BuiltInCategory;
                }
                catch { }
            }
            if (cat == BuiltInCategory.INVALID)
            {
                if (param.Definition is InternalDefinition internalDef && ElementIdCategoryHints.TryGetValue(internalDef.BuiltInParameter, out var hintCat))
                    cat = hintCat;
            }
            if (cat == BuiltInCategory.INVALID)
            {
                warn = StringTable.GetString3280();
                return false;
            }

            List<Element> candidates;
            try
            {
                // Candidates are non-type elements in that category whose name equals the cell
                // text, ignoring case; a Name getter that throws counts as no match.
                candidates = new FilteredElementCollector(doc)
                    .OfCategory(cat)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e =>
                    {
                        try { return string.Equals(e.Name, idStr, StringComparison.OrdinalIgnoreCase); }
                        catch { return false; }
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                warn = ex.Message;
                return false;
            }

            // More than one match is ambiguous, so nothing is written.
            if (candidates.Count > 1)
            {
                warn = StringTable.GetString3281() + idStr + StringTable.StringAt598();
                return false;
            }

            if (candidates.Count == 1)
            {
                if (param.Set(candidates[0].Id))
                    return true;
                else
                {
                    warn = StringTable.GetString3282() + idStr + StringTable.GetString3283();
                    return false;
                }
            }

            // With no match, the element referenced now is renamed to the cell text, which needs a
            // current reference to rename.
            if (pid == null || pid == ElementId.InvalidElementId)
            {
                warn = StringTable.GetString3284() + idStr + StringTable.GetString3285();
                return false;
            }
            var cur = doc.GetElement(pid);
            if (cur == null)
            {
                warn = StringTable.GetString3284() + idStr + StringTable.GetString3286();
                return false;
            }

            string curName = null;
            try { curName = cur.Name ?? StringTable.NullText(); } catch { curName = StringTable.NullText(); }

            // Element types are never renamed; only a warning is built, worded differently for
            // family types and for other types.
            if (cur is ElementType)
            {
                var pType = StringTable.GetString3287();
                try { if (param.Definition != null && !string.IsNullOrWhiteSpace(param.Definition.Name)) pType = StringTable.StringAt598() + param.Definition.Name + StringTable.StringAt598(); } catch { }

                var cateType = StringTable.GetString3288();
                try { if (cur.Category != null && !string.IsNullOrWhiteSpace(cur.Category.Name)) cateType = cur.Category.Name; } catch { }

                string tmpType;
                if (cur is FamilySymbol)
                    tmpType = StringTable.GetString3289() + pType + StringTable.GetString3292() + curName + StringTable.GetString3294() + StringTable.GetString3295();
                else
                    tmpType = StringTable.GetString3289() + cateType + StringTable.GetString3290() + StringTable.GetString3291() + pType + StringTable.GetString3292() + curName + StringTable.GetString3293();

                warn = tmpType;
                return false;
            }

            // The claim set lets each referenced element be renamed once per run; if two rows
            // point at the same element with different names, the first renames it and the second
            // gets this warning.
            if (!claimedIds.Add(pid))
            {
                string tmpIds = StringTable.StringAt598() + curName + StringTable.GetString3296();
                tmpIds = tmpIds + StringTable.StringAt598() + idStr + StringTable.GetString3297();
                warn = tmpIds;
                return false;
            }

            try
            {
                cur.Name = idStr;
            }
            catch (Exception ex)
            {
                // A failed rename releases the claim, so a later row may try again.
                claimedIds.Remove(pid);
                warn = StringTable.GetString3298() + curName + StringTable.CachedString1956() + idStr + StringTable.GetStringAt1574() + TrimFirstLine(ex.Message);
                return false;
            }

            // The rename counts as success, and the auto message tells the caller which element
            // was renamed.
            auto = StringTable.GetString3299() + curName + StringTable.CachedString1956() + idStr + StringTable.GetString3300() + StringTable.GetString3301();
            return true;
        }

        /// <summary>
        /// Keeps only the first line of an exception message, so "A\r\nB" becomes "A"; a message
        /// that starts with a newline is returned whole, and empty or null gives fixed text.
        /// </summary>
        private static string TrimFirstLine(string str)
        {
            if (string.IsNullOrEmpty(str))
                return StringTable.CachedString970();
            int nl = str.IndexOfAny(new char[] { '\r', '\n' });
            return nl > 0 ? str.Substring(0, nl) : str;
        }

        /// <summary>Sanitize a worksheet name: replace invalid characters, limit length to 31.</summary>
        private static string SafeSheetName(string rawName)
        {
            // A blank name gives the default sheet name; otherwise the seven characters Excel
            // forbids in sheet names become underscores and the name is cut to Excel's
            // 31-character limit.
            if (string.IsNullOrWhiteSpace(rawName))
                return StringTable.DefaultSheetName();

            foreach (var c in new[] { '\\', '/', '*', '?', ':', '[', ']' })
                rawName = rawName.Replace(c, '_');

            if (rawName.Length > 31)
                rawName = rawName.Substring(0, 31);

            return rawName;
        }
        #endregion
    }
}
