/*
 * Loads a catalog of codes from an Excel workbook through ClosedXML and matches Revit elements to
 * its rows. ReadWorkbook empties the lookup maps, reads optional settings, then passes the main
 * sheet and an optional extra sheet to ReadSheet. ReadSheet builds CatalogEntry objects and
 * indexes them by normalized name key, by family-plus-type key, by numeric element id and by
 * unique id. The Find methods only query those maps, so they return null until a workbook has been
 * read. GetFamilyValue and GetParameterText pull family, type, comment and mark text from
 * elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using ClosedXML.Excel;

namespace CadWallImport
{
    /// <summary>
    /// Each ReadWorkbook call replaces the contents of all four lookup maps, so an instance
    /// reflects one workbook at a time.
    /// </summary>
    public class ElementCatalog
    {
        /// <summary>
        /// Nineteen built-in categories covering ducts, pipes, plumbing fixtures, sprinklers,
        /// mechanical equipment, cable trays and conduits, with their fittings, accessories and
        /// insulation where listed.
        /// </summary>
        public static readonly BuiltInCategory[] TargetCategories = { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_DuctInsulations, BuiltInCategory.OST_DuctLinings, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeInsulations, BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_Sprinklers, BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting, BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting };

        /// <summary>
        /// Apart from the literal first item, these are the same table strings that GetFamilyValue
        /// compares its field argument against.
        /// </summary>
        public static readonly string[] ExcludedTerms = { "Type Name", StringTable.GetStringAt1466(), StringTable.GetStringAt1449(), StringTable.GetStringAt1467(), StringTable.CachedString919() };

        public string Title
        {
            get { return this.title; }
            private set { this.title = value; }
        }

        public string Format
        {
            get { return this.format; }
            private set { this.format = value; }
        }

        /// <summary>
        /// Counts distinct normalized name keys, not rows. Duplicate keys and rows without a key
        /// are left out, so this can be lower than the list ReadWorkbook returns.
        /// </summary>
        public int EntryCount
        {
            get { return this.entriesByKey.Count; }
        }

        public string SourceProjectId
        {
            get { return this.sourceProjectId; }
            private set { this.sourceProjectId = value; }
        }

        /// <summary>
        /// Sums numeric ids and unique ids. A row that has both is counted twice, and an id listed
        /// on several rows counts once.
        /// </summary>
        public int MappedCount
        {
            get { return this.entriesById.Count + this.entriesByUniqueId.Count; }
        }

        public bool HasMappings
        {
            get { return this.MappedCount > 0; }
        }

        public bool HasKeyedEntries
        {
            get { return this.entriesByFamilyType.Count > 0; }
        }

        /// <summary>
        /// Looks only at the unique-id map. Numeric ids alone leave this false.
        /// </summary>
        public bool HasIdEntries
        {
            get { return this.entriesByUniqueId.Count > 0; }
        }

        /// <summary>
        /// Produces the form used for every catalog key. Two table strings are swapped for a third,
        /// the table regex pattern is replaced, and the result is trimmed and lower-cased with the
        /// invariant culture. Null or empty input returns the table default without any of these
        /// steps.
        /// </summary>
        public static string NormalizeKey(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return StringTable.cv();
            }

            text = text.Replace(StringTable.CachedString901(), StringTable.StringAt698()).Replace(StringTable.CachedString902(), StringTable.StringAt698());
            text = System.Text.RegularExpressions.Regex.Replace(text, StringTable.GetStringAt1442(), StringTable.StringAt698()).Trim();
            return text.ToLowerInvariant();
        }

        /// <summary>
        /// Ordinal comparison is enough because keys pass through NormalizeKey first. The first row
        /// with a given key wins.
        /// </summary>
        private readonly Dictionary<string, CatalogEntry> entriesByKey = new Dictionary<string, CatalogEntry>(StringComparer.Ordinal);

        /// <summary>
        /// Keyed by normalized family, a table separator, then normalized type. The first row for a
        /// combination wins.
        /// </summary>
        private readonly Dictionary<string, CatalogEntry> entriesByFamilyType = new Dictionary<string, CatalogEntry>(StringComparer.Ordinal);

        /// <summary>
        /// Holds positive numeric element ids. A later row with the same id overwrites an earlier
        /// one.
        /// </summary>
        private readonly Dictionary<long, CatalogEntry> entriesById = new Dictionary<long, CatalogEntry>();

        /// <summary>
        /// Unique ids are matched without regard to case. A later row with the same id overwrites
        /// an earlier one.
        /// </summary>
        private readonly Dictionary<string, CatalogEntry> entriesByUniqueId = new Dictionary<string, CatalogEntry>(StringComparer.OrdinalIgnoreCase);

        private string title = StringTable.cv();

        private string format = StringTable.GetStringAt1469();

        private string sourceProjectId = StringTable.cv();

        /// <summary>
        /// Prefers the instance parameter when it holds non-blank text. Otherwise it falls back to
        /// the same parameter on the element's type, returning that value even when blank and using
        /// the table default if AsString gives null.
        /// </summary>
        private static string GetParameterText(Document document, Element element, BuiltInParameter parameterId)
        {
            Parameter parameter = element.get_Parameter(parameterId);
            if (parameter != null && parameter.HasValue && !string.IsNullOrWhiteSpace(parameter.AsString()))
            {
                return parameter.AsString();
            }

            Element typeElement = document.GetElement(element.GetTypeId());
            parameter = typeElement?.get_Parameter(parameterId);
            if (parameter != null && parameter.HasValue)
            {
                return parameter.AsString() ?? StringTable.cv();
            }

            return StringTable.cv();
        }

        /// <summary>
        /// Tries the header aliases in order and returns the column of the first one present. Zero
        /// means none was found, which cannot clash with a real column because ClosedXML numbers
        /// columns from 1.
        /// </summary>
        private static int FindColumn(string[] headers, ref ColumnIndex index)
        {
            foreach (string key in headers)
            {
                if (index.Columns.TryGetValue(key, out var value))
                {
                    return value;
                }
            }

            return 0;
        }

        /// <summary>
        /// Normalizes the query the same way row keys were stored, so spacing or case differences
        /// in the name still hit the same entry.
        /// </summary>
        public CatalogEntry FindByName(string name)
        {
            string key = NormalizeKey(name);
            if (key.Length == 0)
            {
                return null;
            }

            if (!this.entriesByKey.TryGetValue(key, out var value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// The SourceProjectId is reset, but Title and Format are not. Those two keep their earlier
        /// values unless the settings sheet sets them again. The returned list holds every accepted
        /// row in sheet order, including rows whose keys repeat.
        /// </summary>
        public List<CatalogEntry> ReadWorkbook(string path)
        {
            this.entriesByKey.Clear();
            this.entriesByFamilyType.Clear();
            this.entriesById.Clear();
            this.entriesByUniqueId.Clear();
            this.SourceProjectId = StringTable.cv();
            List<CatalogEntry> list = new List<CatalogEntry>();
            using (XLWorkbook workbook = new XLWorkbook(path))
            {
                this.ReadSettings(workbook);
                // Uses the named sheet if present, otherwise the first worksheet.
                IXLWorksheet mainSheet = workbook.TryGetWorksheet(StringTable.GetStringAt1443(), out var namedSheet) ? namedSheet : workbook.Worksheets.First();
                this.ReadSheet(mainSheet, list, false);
                // The extra sheet is read in mapped-only mode and skipped when it is the same
                // sheet as the main one, so no row is read twice.
                if (workbook.TryGetWorksheet(StringTable.CachedString1000(), out var extraSheet) && extraSheet != mainSheet)
                {
                    this.ReadSheet(extraSheet, list, true);
                }
            }

            return list;
        }

        private void ReadSettings(XLWorkbook workbook)
        {
            if (!workbook.TryGetWorksheet(StringTable.GetStringAt1444(), out var worksheet))
            {
                return;
            }

            // The first used row is treated as a header. Setting names in column 1 are compared
            // trimmed and lower-cased, and values in column 2 are trimmed.
            foreach (IXLRow item in worksheet.RowsUsed(XLCellsUsedOptions.AllContents).Skip(1))
            {
                string key = item.Cell(1).GetString().Trim().ToLowerInvariant();
                string value = item.Cell(2).GetString().Trim();
                if (key == StringTable.StringAt470() && !string.IsNullOrWhiteSpace(value))
                {
                    // Format is only replaced by a non-blank value, whereas Title and
                    // SourceProjectId accept blanks.
                    this.Format = value;
                }
                else if (key == StringTable.GetStringAt1445())
                {
                    this.Title = value;
                }
                else if (key == StringTable.GetStringAt1446())
                {
                    this.SourceProjectId = value;
                }
            }
        }

        private void ReadSheet(IXLWorksheet worksheet, List<CatalogEntry> entries, bool mappedOnly = false)
        {
            IXLRow headerRow = worksheet.FirstRowUsed();
            if (headerRow == null)
            {
                return;
            }

            ColumnIndex columns = default(ColumnIndex);
            // Header matching ignores case. If two cells share the same trimmed header text, the
            // later column overwrites the earlier.
            columns.Columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (IXLCell item in worksheet.Row(headerRow.RowNumber()).CellsUsed())
            {
                columns.Columns[item.GetString().Trim()] = item.Address.ColumnNumber;
            }

            int keyColumn = FindColumn(new string[2]
            {
                StringTable.GetStringAt1447(),
                StringTable.GetStringAt1448()
            }, ref columns);
            int nameColumn = FindColumn(new string[1]
            {
                StringTable.GetStringAt1449()
            }, ref columns);
            int codeColumn = FindColumn(new string[2]
            {
                StringTable.GetStringAt1450(),
                StringTable.GetStringAt1451()
            }, ref columns);
            int groupColumn = FindColumn(new string[1]
            {
                StringTable.GetStringAt1452()
            }, ref columns);
            int descriptionColumn = FindColumn(new string[1]
            {
                StringTable.GetStringAt1453()
            }, ref columns);
            int familyColumn = FindColumn(new string[2]
            {
                StringTable.GetStringAt1454(),
                StringTable.GetStringAt1455()
            }, ref columns);
            int typeColumn = FindColumn(new string[2]
            {
                StringTable.GetStringAt1456(),
                StringTable.GetStringAt1457()
            }, ref columns);
            int idColumn = FindColumn(new string[3]
            {
                StringTable.GetStringAt1458(),
                StringTable.GetStringAt1459(),
                StringTable.CachedString906()
            }, ref columns);
            int uniqueIdColumn = FindColumn(new string[3]
            {
                StringTable.GetStringAt1460(),
                StringTable.GetStringAt1461(),
                StringTable.GetStringAt1462()
            }, ref columns);
            int idListColumn = FindColumn(new string[3]
            {
                StringTable.GetStringAt1463(),
                StringTable.GetStringAt1464(),
                StringTable.GetStringAt1465()
            }, ref columns);
            // Without a code column the sheet contributes nothing, not even id mappings.
            if (codeColumn == 0)
            {
                return;
            }

            // Skip(1) drops the header. Rows whose code cell is blank are ignored entirely.
            foreach (IXLRow row in worksheet.RowsUsed(XLCellsUsedOptions.AllContents).Skip(1))
            {
                string code = row.Cell(codeColumn).GetString().Trim();
                if (string.IsNullOrWhiteSpace(code))
                {
                    continue;
                }

                string name = ((nameColumn > 0) ? row.Cell(nameColumn).GetString() : StringTable.cv());
                string key = ((keyColumn > 0) ? NormalizeKey(row.Cell(keyColumn).GetString()) : StringTable.cv());
                // When the key column is absent or blank, the normalized name becomes the key.
                if (string.IsNullOrWhiteSpace(key))
                {
                    key = NormalizeKey(name);
                }

                CatalogEntry entry = new CatalogEntry();
                entry.Name = name;
                entry.Key = key;
                entry.Group = (groupColumn > 0) ? row.Cell(groupColumn).GetString().Trim() : StringTable.cv();
                entry.Code = code;
                entry.Description = (descriptionColumn > 0) ? row.Cell(descriptionColumn).GetString() : StringTable.cv();
                entry.FamilyKey = (familyColumn > 0) ? NormalizeKey(row.Cell(familyColumn).GetString()) : StringTable.cv();
                entry.TypeKey = (typeColumn > 0) ? NormalizeKey(row.Cell(typeColumn).GetString()) : StringTable.cv();
                bool mapped = false;
                if (idColumn > 0)
                {
                    // The call is placed before the OR so that short-circuiting can never skip
                    // registering the id.
                    mapped = AddIdMapping(row.Cell(idColumn).GetString(), entry) || mapped;
                }
                if (idListColumn > 0)
                {
                    mapped = AddIdMappings(row.Cell(idListColumn).GetString(), entry) || mapped;
                }

                if (uniqueIdColumn > 0)
                {
                    string uniqueId = row.Cell(uniqueIdColumn).GetString().Trim();
                    if (uniqueId.Length > 0)
                    {
                        // Id maps are filled before the mapped-only filter below. A row that is
                        // later dropped from the list therefore still stays reachable through
                        // FindElement.
                        entriesByUniqueId[uniqueId] = entry;
                        mapped = true;
                    }
                }

                // On the extra sheet only rows carrying at least one id are kept.
                if (mappedOnly && !mapped)
                {
                    continue;
                }

                // A row with no key can be found only by id. It joins the list when mapped and
                // never enters the name or family maps.
                if (string.IsNullOrEmpty(key))
                {
                    if (mapped)
                    {
                        entries.Add(entry);
                    }

                    continue;
                }

                entries.Add(entry);
                if (!this.entriesByKey.ContainsKey(key))
                {
                    this.entriesByKey[key] = entry;
                }

                if (entry.FamilyKey.Length > 0)
                {
                    // TypeKey may be empty, giving a family-only key that still joins the prefix
                    // search in FindByFamilyAndType.
                    string familyTypeKey = entry.FamilyKey + StringTable.CachedString771() + (entry.TypeKey ?? string.Empty);
                    if (!this.entriesByFamilyType.ContainsKey(familyTypeKey))
                    {
                        this.entriesByFamilyType[familyTypeKey] = entry;
                    }
                }
            }
        }

        private bool AddIdMapping(string text, CatalogEntry entry)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Only positive whole numbers are accepted. For example, " 42 " maps to 42, while "0",
            // "-5" or "4.2" are rejected and return false.
            if (!long.TryParse(text.Trim(), out var result) || result <= 0)
            {
                return false;
            }

            entriesById[result] = entry;
            return true;
        }

        private bool AddIdMappings(string text, CatalogEntry entry)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            bool result = false;
            // For example, "101; 102,abc" splits into 101, 102 and abc. The first two are mapped
            // and abc is ignored, so the result is true. The non-short-circuit |= makes every part
            // get processed.
            string[] array = text.Split(new char[6] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in array)
            {
                result |= AddIdMapping(part, entry);
            }

            return result;
        }

        /// <summary>
        /// Tries the exact family-and-type key first, then falls back to any entry of the same
        /// family, but only when that family has exactly one entry.
        /// </summary>
        public CatalogEntry FindByFamilyAndType(string family, string type)
        {
            string key = NormalizeKey(family);
            if (key.Length == 0)
            {
                return null;
            }

            string key2 = key + StringTable.CachedString771() + NormalizeKey(type);
            if (this.entriesByFamilyType.TryGetValue(key2, out var value))
            {
                return value;
            }

            CatalogEntry result = null;
            using (Dictionary<string, CatalogEntry>.Enumerator enumerator = this.entriesByFamilyType.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, CatalogEntry> current = enumerator.Current;
                    // The prefix includes the separator, so a family is not matched by another
                    // family whose normalized name merely starts with it.
                    if (current.Key.StartsWith(key + StringTable.CachedString771(), StringComparison.Ordinal))
                    {
                        // A second hit makes the match ambiguous, so null is returned instead of
                        // picking one. For example, if the catalog lists family A with types X and
                        // Y and the query asks for A with type Z, the result is null.
                        if (result != null)
                        {
                            return null;
                        }

                        result = current.Value;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Only numeric ids depend on the project: without numeric id entries, or with a blank
        /// source id, the answer is false. The stored id and the document's id are compared without
        /// regard to case.
        /// </summary>
        public bool MatchesProject(Document document)
        {
            if (this.entriesById.Count == 0 || document == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(this.SourceProjectId))
            {
                return false;
            }

            return string.Equals(this.SourceProjectId, ElementPlacement.QuantityExporter.GetProjectUniqueId(document), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unique ids are always tried first. Numeric ids are consulted only when useIds is set,
        /// typically after MatchesProject has confirmed the same project. Exceptions from either
        /// lookup are swallowed, and the next step is tried.
        /// </summary>
        public CatalogEntry FindElement(Element element, bool useIds)
        {
            if (element == null)
            {
                return null;
            }

            if (this.entriesByUniqueId.Count > 0)
            {
                try
                {
                    // The fallback keeps a null UniqueId from reaching TryGetValue, which throws
                    // on a null key.
                    if (this.entriesByUniqueId.TryGetValue(element.UniqueId ?? StringTable.cv(), out var value))
                    {
                        return value;
                    }
                }
                catch
                {
                }
            }

            if (useIds && this.entriesById.Count > 0)
            {
                try
                {
                    if (this.entriesById.TryGetValue(ElementPlacement.ElementSelection.ToIdValue(element.Id), out var value2))
                    {
                        return value2;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Maps a field name to element text. Three table names select the family name, type
        /// comments or instance comments, and a fourth selects the mark. Any other field returns
        /// the type name. Failures yield the table default.
        /// </summary>
        public static string GetFamilyValue(Document document, Element element, string field)
        {
            try
            {
                if (field == StringTable.GetStringAt1466() || field == StringTable.GetStringAt1449() || field == StringTable.GetStringAt1467())
                {
                    if (field != StringTable.GetStringAt1466())
                    {
                        if (field == StringTable.GetStringAt1449())
                        {
                            return GetParameterText(document, element, BuiltInParameter.ALL_MODEL_TYPE_COMMENTS);
                        }
                        if (field == StringTable.GetStringAt1467())
                        {
                            return GetParameterText(document, element, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        }
                    }
                    else
                    {
                        // For a family instance the family name comes from its symbol. Other
                        // elements fall through to the type's FamilyName below.
                        FamilyInstance familyInstance = element as FamilyInstance;
                        if (familyInstance != null)
                        {
                            return familyInstance.Symbol?.Family?.Name ?? StringTable.cv();
                        }
                    }

                    ElementType elementType = document.GetElement(element.GetTypeId()) as ElementType;
                    return elementType?.FamilyName ?? StringTable.cv();
                }

                if (field == StringTable.CachedString919())
                {
                    return GetParameterText(document, element, BuiltInParameter.ALL_MODEL_MARK);
                }

                // Any other field returns the type name, read from the symbol for family instances
                // and from the type element otherwise.
                if (element is FamilyInstance familyInstance2)
                {
                    return familyInstance2.Symbol?.Name ?? StringTable.cv();
                }

                return document.GetElement(element.GetTypeId())?.Name ?? StringTable.cv();
            }
            catch
            {
                return StringTable.cv();
            }
        }

        /// <summary>
        /// Wraps the header-to-column map that FindColumn reads. It is passed by ref, so the struct
        /// is not copied on each call.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ColumnIndex
        {
            public Dictionary<string, int> Columns;
        }
    }
}
