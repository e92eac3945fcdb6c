/*
 * Turns one parsed schedule definition into Revit model changes, with three optional steps chosen
 * by option flags: binding shared parameters for the included columns, writing each row's values
 * into elements whose key parameter matches the row key, and creating a schedule view with those
 * columns. Export runs the steps in that order, so parameters bound in the first step can be found
 * by name in the later two. While binding, the application's shared parameter file may be
 * switched, and it is restored in a finally block. Problems are mostly added as messages and
 * counters on the returned ElementGroup rather than thrown, and each step keeps its Revit changes
 * in a single transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using App.Resources;
using ElementPlacement;
using WallSplitting;
using PELBEZA.Models;

namespace Alignment
{
    /// <summary>
    /// Builds a Revit schedule for one parsed equipment/fixture schedule block.
    /// </summary>
    public class ScheduleExporter
    {
        public const string ProductTitle = "PELBEZA Equipment Schedules";

        /// <summary>
        /// Joins a header path into one key in HeaderKeyAt, and WriteHeaderRows takes the text
        /// after its last occurrence as the cell label.
        /// </summary>
        private const char SegmentSeparator = '\u001F';

        /// <summary>
        /// A fixed location under the roaming application data folder, built from two StringTable
        /// parts; EnsureDefaultParameterFile creates it when needed.
        /// </summary>
        public static string DefaultFilePath() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringTable.d(), StringTable.GetStringAt1558());

        public ElementGroup Export(Document document, EquipmentScheduleDef schedule, FilterOptions options)
        {
            var result = new ElementGroup();
            // With no document or schedule, the result carries one message and no step runs.
            if (document == null || schedule == null)
            {
                result.Names().Add(StringTable.GetStringAt1559());
                return result;
            }

            // Only included columns take part in every later step; if none are included, nothing
            // is changed.
            var columns = schedule.Columns.Where(column => column.IsIncluded).ToList();
            if (columns.Count == 0)
            {
                result.Names().Add(StringTable.GetStringAt1560());
                return result;
            }

            var application = document.Application;
            // These two values let the finally block put back the user's shared parameter file
            // after binding.
            string? previousFile = null;
            bool fileChanged = false;

            try
            {
                if (options.IsEnabled())
                {
                    previousFile = GetSharedParametersFile(application);
                    ToneMode mode = options.Filter();
                    // In Compact mode the Label option is the file path, falling back to the
                    // currently set file when the label is blank; any other mode uses the default
                    // file, creating it if needed.
                    string? parameterFile = mode == ToneMode.Compact ? (string.IsNullOrWhiteSpace(options.Label()) ? previousFile : options.Label()) : EnsureDefaultParameterFile();
                    // A blank path skips binding but still lets the data and view steps run.
                    if (string.IsNullOrWhiteSpace(parameterFile))
                    {
                        result.Names().Add(StringTable.GetStringAt1561());
                    }
                    else
                    {
                        // The file is only switched when it differs, ignoring case, so fileChanged
                        // stays false and nothing is restored when the same file was already set.
                        if (!string.Equals(parameterFile, previousFile, StringComparison.OrdinalIgnoreCase))
                        {
                            application.SharedParametersFilename = parameterFile;
                            fileChanged = true;
                        }
                        this.BindSharedParameters(document, columns, options, result);
                    }
                }

                if (options.IsReadOnly())
                {
                    this.WriteScheduleData(document, schedule, columns, options, result);
                }

                if (options.IsLocked())
                {
                    this.CreateSchedule(document, schedule, columns, options, result);
                }
            }
            catch (Exception ex)
            {
                // An exception from any step stops the remaining steps; only the first line of its
                // message is kept.
                result.Names().Add(StringTable.GetStringAt1562() + FirstLine(ex.Message));
            }
            finally
            {
                // The previous file is only restored when it was switched and a previous name was
                // known; a failure to restore is ignored so it cannot hide the result.
                if (fileChanged && !string.IsNullOrWhiteSpace(previousFile))
                {
                    try { application.SharedParametersFilename = previousFile; } catch { /* non-fatal */ }
                }
            }

            return result;
        }

        private static string? GetSharedParametersFile(Application application)
        {
            // Reading the property can throw, and that is treated the same as having no file set.
            try { return application.SharedParametersFilename; } catch { return null; }
        }

        private static string? EnsureDefaultParameterFile()
        {
            string path = DefaultFilePath();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // An existing non-empty file is left untouched; a missing or empty one gets six
                // header lines, so Revit can open it as a definition file.
                if (!File.Exists(path) || new FileInfo(path).Length == 0)
                {
                    File.WriteAllText(path,
                        StringTable.GetStringAt1563() + Environment.NewLine +
                        StringTable.GetStringAt1564() + Environment.NewLine +
                        StringTable.GetStringAt1565() + Environment.NewLine +
                        StringTable.GetStringAt1566() + Environment.NewLine +
                        StringTable.GetStringAt1567() + Environment.NewLine +
                        StringTable.GetStringAt1568() + Environment.NewLine);
                }

                return path;
            }
            catch
            {
                // Any directory or file error gives null, which Export reports as a message.
                return null;
            }
        }

        private void BindSharedParameters(Document document, List<ScheduleColumn> columns, FilterOptions options, ElementGroup result)
        {
            var application = document.Application;
            DefinitionFile definitionFile;
            // Opens whichever file Export has just set as the application's shared parameter file.
            try { definitionFile = application.OpenSharedParameterFile(); } catch (Exception ex) { result.Names().Add(StringTable.GetStringAt1569() + FirstLine(ex.Message)); return; }
            if (definitionFile == null) { result.Names().Add(StringTable.GetStringAt1570()); return; }

            Category category = Category.GetCategory(document, options.Category());
            if (category == null) { result.Names().Add(StringTable.GetStringAt1571()); return; }

            CategorySet categories = application.Create.NewCategorySet();
            categories.Insert(category);

            // A single transaction covers all columns; each column's errors are caught inside the
            // loop, so one bad column does not roll back the others.
            using (Transaction transaction = new Transaction(document, StringTable.GetStringAt1572()))
            {
                transaction.Start();
                BindingMap bindings = document.ParameterBindings;

                foreach (ScheduleColumn column in columns)
                {
                    try
                    {
                        // A parameter already bound under the same name, ignoring case, is left as
                        // it is and only counted in EndIndex.
                        if (IsParameterBound(document, column.ParameterName))
                        {
                            result.SetEndIndex(result.EndIndex() + 1);
                            continue;
                        }

                        ExternalDefinition? definition = this.FindOrCreateDefinition(definitionFile, column, result);
                        if (definition == null) { continue; }

                        // The IsVisible flag chooses an instance binding; otherwise the parameter
                        // is bound to the category's types.
                        Binding binding = options.IsVisible() ? (Binding)application.Create.NewInstanceBinding(categories) : application.Create.NewTypeBinding(categories);
                        // Insert fails for a definition that is already bound, and ReInsert then
                        // replaces that binding; StartIndex counts either success.
                        if (bindings.Insert(definition, binding, GroupTypeId.Data) || bindings.ReInsert(definition, binding, GroupTypeId.Data))
                        {
                            result.SetStartIndex(result.StartIndex() + 1);
                        }
                        else
                        {
                            result.Names().Add(StringTable.StringAt598() + column.ParameterName + StringTable.GetStringAt1573());
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Names().Add(StringTable.StringAt598() + column.ParameterName + StringTable.GetStringAt1574() + FirstLine(ex.Message));
                    }
                }

                transaction.Commit();
            }
        }

        private static bool IsParameterBound(Document document, string parameterName)
        {
            try
            {
                // Any name match, ignoring case, in the document's whole binding map counts,
                // whatever category it is bound to; errors while iterating give false.
                DefinitionBindingMapIterator iterator = ((DefinitionBindingMap)document.ParameterBindings).ForwardIterator();
                while (iterator.MoveNext())
                {
                    Definition definition = iterator.Key;
                    if (definition != null && string.Equals(definition.Name, parameterName, StringComparison.OrdinalIgnoreCase)) { return true; }
                }
            }
            catch
            {
            }

            return false;
        }

        private ExternalDefinition? FindOrCreateDefinition(DefinitionFile definitionFile, ScheduleColumn column, ElementGroup result)
        {
            // The first definition with the column's name, ignoring case, in any group is reused
            // as it is, even if its type differs from the column's kind.
            foreach (DefinitionGroup group in definitionFile.Groups)
            {
                foreach (Definition existing in group.Definitions)
                {
                    if (existing is ExternalDefinition external && string.Equals(external.Name, column.ParameterName, StringComparison.OrdinalIgnoreCase)) { return external; }
                }
            }

            // New definitions go into one named group, which is created when the lookup yields
            // null.
            DefinitionGroup? targetGroup = definitionFile.Groups[StringTable.GetStringAt1575()] ?? definitionFile.Groups.Create(StringTable.GetStringAt1575());
            var creationOptions = new ExternalDefinitionCreationOptions(column.ParameterName, ToSpecType(column.Kind))
            {
                UserModifiable = true,
                Description = column.PathText
            };
            return targetGroup.Definitions.Create(creationOptions) as ExternalDefinition;
        }

        /// <summary>
        /// Number maps to a number spec and Integer to an integer spec; every other kind becomes
        /// text.
        /// </summary>
        private static ForgeTypeId ToSpecType(ScheduleValueKind kind) => kind switch { ScheduleValueKind.Number => SpecTypeId.Number, ScheduleValueKind.Integer => SpecTypeId.Int.Integer, _ => SpecTypeId.String.Text };

        private void WriteScheduleData(Document document, EquipmentScheduleDef schedule, List<ScheduleColumn> columns, FilterOptions options, ElementGroup result)
        {
            // Without a key column, rows cannot be matched to elements, so nothing is written.
            if (schedule.KeyColumn == null)
            {
                result.Names().Add(StringTable.GetStringAt1576());
                return;
            }

            // Keys are trimmed and compared ignoring case, so "a-1 " and "A-1" fall into the same
            // bucket; one key can collect several elements.
            var elementsByKey = new Dictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);
            // Only instances are collected; a type takes row values through its instances.
            foreach (Element element in new FilteredElementCollector(document).OfCategory(options.Category()).WhereElementIsNotElementType())
            {
                string? key = ReadKey(element, options.Parameter());
                if (!string.IsNullOrWhiteSpace(key))
                {
                    if (!elementsByKey.TryGetValue(key!.Trim(), out var matches))
                    {
                        matches = new List<Element>();
                        elementsByKey[key.Trim()] = matches;
                    }
                    matches.Add(element);
                }
            }

            using (Transaction transaction = new Transaction(document, StringTable.GetStringAt1577()))
            {
                transaction.Start();

                foreach (ScheduleDataRow row in schedule.Rows)
                {
                    string rowKey = (row.Key ?? StringTable.cv()).Trim();
                    // A blank or unmatched row key is counted in Priority, and only the first 25
                    // non-blank unmatched keys are kept in Aliases.
                    if (rowKey.Length == 0 || !elementsByKey.TryGetValue(rowKey, out var matched))
                    {
                        result.SetPriority(result.Priority() + 1);
                        if (rowKey.Length > 0 && result.Aliases().Count < 25) { result.Aliases().Add(rowKey); }
                        continue;
                    }

                    // Level counts every element that a row reaches, so a key shared by three
                    // elements adds 3.
                    result.SetLevel(result.Level() + matched.Count);
                    foreach (Element element in matched)
                    {
                        foreach (ScheduleColumn column in columns)
                        {
                            string? value = row.Value(column.Index);
                            // Blank cells are skipped so they do not clear existing values; Order
                            // counts each successful write, so a type parameter reached through
                            // several instances is counted once per instance.
                            if (!string.IsNullOrWhiteSpace(value) && TrySetValue(element, column, value!))
                            {
                                result.SetOrder(result.Order() + 1);
                            }
                        }
                    }
                }

                transaction.Commit();
            }

            if (result.Priority() > 0)
            {
                result.Names().Add(result.Priority().ToString() + StringTable.GetStringAt1578() + DescribeParameter(options.Parameter()) + StringTable.GetStringAt1579());
            }
        }

        /// <summary>
        /// Returns false instead of throwing, for a missing or read-only parameter, an unparsable
        /// value or an unsupported storage type.
        /// </summary>
        private static bool TrySetValue(Element element, ScheduleColumn column, string text)
        {
            try
            {
                // A type-bound parameter is not on the instance, so it is written on the element's type.
                Parameter? parameter = element.LookupParameter(column.ParameterName) ?? element.Document.GetElement(element.GetTypeId())?.LookupParameter(column.ParameterName);
                if (parameter == null || parameter.IsReadOnly) { return false; }
                switch (parameter.StorageType)
                {
                    case StorageType.String:
                        return parameter.Set(text);
                    case StorageType.Integer:
                        // The integer path first tries a whole number in the current culture, then
                        // an invariant-culture decimal rounded with Math.Round, so "3.6" stores 4
                        // and "2.5" stores 2 under its default rounding.
                        if (!int.TryParse(text, out var integerValue))
                        {
                            if (!double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var roundedValue)) { return false; }
                            integerValue = (int)Math.Round(roundedValue);
                        }
                        return parameter.Set(integerValue);
                    case StorageType.Double:
                        {
                            // Parsed with the invariant culture and stored as given, with no unit
                            // conversion.
                            if (!double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var doubleValue)) { return false; }
                            return parameter.Set(doubleValue);
                        }
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the parameter is missing from both the element and its type, or when
        /// reading it throws.
        /// </summary>
        private static string? ReadKey(Element element, BuiltInParameter keyParameter)
        {
            try
            {
                // A type parameter such as Type Mark is read from the element's type.
                Parameter? parameter = element.get_Parameter(keyParameter) ?? element.Document.GetElement(element.GetTypeId())?.get_Parameter(keyParameter);
                return parameter == null ? null : parameter.AsString();
            }
            catch
            {
                return null;
            }
        }

        private static string DescribeParameter(BuiltInParameter keyParameter)
        {
            // The Mark parameter gets a readable StringTable label; any other parameter is shown
            // by its enum name.
            return keyParameter == BuiltInParameter.ALL_MODEL_MARK ? StringTable.CachedString919() : keyParameter.ToString();
        }

        /// <summary>
        /// Everything here happens in one transaction; any exception that is not caught locally
        /// rolls back the whole view, including its name and fields.
        /// </summary>
        private void CreateSchedule(Document document, EquipmentScheduleDef schedule, List<ScheduleColumn> columns, FilterOptions options, ElementGroup result)
        {
            using (Transaction transaction = new Transaction(document, StringTable.GetStringAt1580()))
            {
                transaction.Start();
                try
                {
                    ViewSchedule view = ViewSchedule.CreateSchedule(document, new ElementId(options.Category()));
                    // The Description option wins when not blank; otherwise the schedule's title,
                    // or its source sheet when the title is null.
                    string title = string.IsNullOrWhiteSpace(options.Description()) ? (schedule.Title ?? schedule.SourceSheet) : options.Description();
                    view.Name = MakeUniqueViewName(document, title);
                    result.SetTitle(view.Name);

                    IList<SchedulableField> fields = view.Definition.GetSchedulableFields();
                    // The key parameter's field is added before the data columns, so it becomes
                    // column 0, and ApplyColumnWidths sizes column 0 as the key and column i+1 as
                    // data column i.
                    AddBuiltInField(view, fields, options.Parameter(), StringTable.GetStringAt1581());

                    foreach (ScheduleColumn column in columns)
                    {
                        // Fields are matched by display name, ignoring case; a field whose name
                        // cannot be read counts as no match.
                        SchedulableField? field = fields.FirstOrDefault(candidate => { try { return string.Equals(candidate.GetName(document), column.ParameterName, StringComparison.OrdinalIgnoreCase); } catch { return false; } });
                        // A column whose parameter is not schedulable for the category, for
                        // example because binding did not run, is reported and skipped.
                        if (field == null) { result.Names().Add(StringTable.StringAt598() + column.ParameterName + StringTable.GetStringAt1582()); continue; }

                        // The IsRequired flag chooses the built path-and-unit heading over the
                        // plain heading; Row counts fields added.
                        try { view.Definition.AddField(field).ColumnHeading = options.IsRequired() ? BuildHeading(column) : column.Heading; result.SetRow(result.Row() + 1); }
                        catch (Exception ex) { result.Names().Add(StringTable.StringAt598() + column.ParameterName + StringTable.GetStringAt1574() + FirstLine(ex.Message)); }
                    }

                    if (options.IsRequired())
                    {
                        // A header-group failure is reported but still lets the view be committed.
                        try { ApplyHeaderGroups(view, columns, result); } catch (Exception ex) { result.Names().Add(StringTable.GetStringAt1583() + FirstLine(ex.Message) + StringTable.GetStringAt1584()); }
                    }

                    ApplyColumnWidths(view, columns, schedule, result);
                    result.SetTargetId(view.Id);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.RollBack();
                    result.Names().Add(StringTable.GetStringAt1585() + FirstLine(ex.Message));
                }
            }
        }

        private static void ApplyHeaderGroups(ViewSchedule view, List<ScheduleColumn> columns, ElementGroup result)
        {
            // Each column's parent path is its path without the last segment, so
            // ["Electrical","Power","kW"] gives ["Electrical","Power"] and a depth of 2.
            var parentPaths = columns.Select(column => column.Path.Count <= 1 ? new List<string>() : column.Path.Take(column.Path.Count - 1).ToList()).ToList();
            int depth = parentPaths.Count == 0 ? 0 : parentPaths.Max(path => path.Count);
            // When no column has a parent segment, there are no groups and the caption is left
            // unset.
            if (depth <= 0) { return; }

            result.SetCaption(StringTable.GetStringAt1586());
        }

        private static void AddLimited(List<string> problems, string problem)
        {
            // Keeps at most four problems, so a long run of failing cells gives a short message.
            if (problems.Count < 4) { problems.Add(problem); }
        }

        private static void WriteHeaderRows(TableSectionData section, List<ScheduleColumn> columns, List<List<string>> paths, int depth, int firstRow, int columnCount, int firstColumn, ElementGroup result)
        {
            var problems = new List<string>();
            int written = 0;

            // Each level fills one table row, starting at firstRow, and within it runs of adjacent
            // columns that share the same key become one merged cell.
            for (int level = 0; level < depth; level++)
            {
                int row = firstRow + level;
                int start = 0;
                while (start < columns.Count)
                {
                    // Because the key holds the whole path up to this level, equal labels under
                    // different parents get different keys and are not merged.
                    string key = HeaderKeyAt(paths[start], depth, level);
                    int end = start;
                    while (end + 1 < columns.Count && string.Equals(HeaderKeyAt(paths[end + 1], depth, level), key, StringComparison.Ordinal)) { end++; }

                    if (!string.IsNullOrEmpty(key))
                    {
                        // firstColumn shifts path columns past any leading columns; the right edge
                        // is clipped to the last table column, and a run whose left edge is past
                        // the table is skipped.
                        int left = start + firstColumn;
                        int right = Math.Min(end + firstColumn, columnCount - 1);
                        if (left < columnCount)
                        {
                            // With no separator, LastIndexOf gives -1, so the whole key is used as
                            // the label.
                            string text = key.Substring(key.LastIndexOf(SegmentSeparator) + 1);
                            if (right > left)
                            {
                                try { section.MergeCells(new TableMergedCell(row, left, row, right)); } catch (Exception ex) { AddLimited(problems, StringTable.GetStringAt1587() + row.ToString() + StringTable.GetStringAt1588() + left.ToString() + StringTable.StringAt544() + right.ToString() + StringTable.D() + FirstLine(ex.Message)); }
                            }

                            try { section.SetCellText(row, left, text); } catch (Exception ex) { AddLimited(problems, StringTable.GetStringAt1589() + row.ToString() + StringTable.GetStringAt1588() + left.ToString() + StringTable.D() + FirstLine(ex.Message)); }
                            try
                            {
                                // The cell is read back and compared with the label, and only
                                // verified cells count toward Span.
                                if (string.Equals(ReadCellText(section, row, left), text, StringComparison.Ordinal)) { written++; }
                                else { AddLimited(problems, StringTable.GetStringAt1590() + row.ToString() + StringTable.GetStringAt1588() + left.ToString() + StringTable.GetStringAt1591() + ReadCellText(section, row, left) + StringTable.GetStringAt1592() + text + StringTable.StringAt598()); }
                            }
                            catch { }
                        }
                    }

                    start = end + 1;
                }
            }

            if (problems.Count > 0) { result.Names().Add(StringTable.GetStringAt1593() + string.Join(StringTable.CachedString946(), problems)); }
            result.SetSpan(written);
        }

        /// <summary>
        /// Builds a one-line report on the header and body sections: their row range, column count,
        /// first cell text and one insert-allowed marker for each of up to five leading rows.
        /// </summary>
        private static string DescribeTable(TableData table, int columnCount)
        {
            var parts = new List<string>();
            foreach (SectionType sectionType in new[] { SectionType.Header, SectionType.Body })
            {
                try
                {
                    TableSectionData? section = table.GetSectionData(sectionType);
                    if (section == null) { parts.Add(sectionType.ToString() + StringTable.GetStringAt1594()); continue; }
                    string firstCell = ReadCellText(section, section.FirstRowNumber, 0);
                    string insertable = StringTable.cv();
                    // Rows run from FirstRowNumber to at most FirstRowNumber + 4, so no more than
                    // five markers are written.
                    for (int row = section.FirstRowNumber; row <= Math.Min(section.LastRowNumber, section.FirstRowNumber + 4); row++)
                    {
                        bool canInsert;
                        try { canInsert = section.CanInsertRow(row); } catch { canInsert = false; }
                        insertable += canInsert ? StringTable.GetStringAt1544() : StringTable.GetStringAt1595();
                    }
                    parts.Add(sectionType.ToString() + StringTable.GetStringAt1596() + section.FirstRowNumber.ToString() + StringTable.GetStringAt1597() + section.LastRowNumber.ToString() + StringTable.GetStringAt1598() + section.NumberOfColumns.ToString() + StringTable.GetStringAt1599() + insertable + StringTable.GetStringAt1600() + firstCell + StringTable.StringAt598());
                }
                catch (Exception ex) { parts.Add(sectionType.ToString() + StringTable.GetStringAt1601() + FirstLine(ex.Message)); }
            }
            parts.Add(StringTable.GetStringAt1602() + columnCount.ToString());
            return string.Join(StringTable.GetStringAt1603(), parts);
        }

        private static string ReadCellText(TableSectionData section, int row, int column)
        {
            // A null cell text or a read error gives StringTable.cv(); anything else is trimmed.
            try { return (section.GetCellText(row, column) ?? StringTable.cv()).Trim(); } catch { return StringTable.cv(); }
        }

        /// <summary>
        /// Paths are aligned at the bottom: a path shorter than depth has its levels shifted down
        /// by the difference. With depth 2 and path ["Power"], level 0 gives StringTable.cv() and
        /// level 1 gives "Power"; with ["Electrical","Power"], level 1 gives "Electrical", the
        /// separator and "Power".
        /// </summary>
        private static string HeaderKeyAt(List<string> path, int depth, int level)
        {
            int offset = depth - path.Count;
            int index = level - offset;
            return index < 0 || index >= path.Count ? StringTable.cv() : string.Join(SegmentSeparator.ToString(), path.Take(index + 1));
        }

        private static void AddBuiltInField(ViewSchedule view, IList<SchedulableField> fields, BuiltInParameter parameter, string heading)
        {
            try
            {
                // The field is found by comparing its parameter id value with the built-in
                // parameter's enum value; if nothing matches, no field is added.
                SchedulableField? match = fields.FirstOrDefault(field => ElementSelection.ToIdValue(field.ParameterId) == (long)parameter);
                if (match == null) { return; }
                ScheduleField? added = view.Definition.AddField(match);
                if (!string.IsNullOrWhiteSpace(heading)) { added.ColumnHeading = heading; }
            }
            catch
            {
            }
        }

        private static string MakeUniqueViewName(Document document, string title)
        {
            // A label that cleans to blank falls back to a StringTable name.
            string baseName = CategoryNames.CleanLabel(title);
            if (string.IsNullOrWhiteSpace(baseName)) { baseName = StringTable.GetStringAt1604(); }

            // Names are gathered ignoring case; a view whose name cannot be read is skipped.
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (View view in new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>())
                {
                    try { existing.Add(view.Name); } catch { }
                }
            }
            catch
            {
            }

            // Suffixes start at 2, so if "Lighting" is taken the next try is "Lighting" plus
            // StringAt698 plus "2", then 3, until the name is free.
            string name = baseName;
            int suffix = 2;
            while (existing.Contains(name))
            {
                name = baseName + StringTable.StringAt698() + suffix.ToString();
                suffix++;
            }

            return name;
        }

        // The column's path segments without blanks or repeats, plus the unit
        // as a final bracketed segment.
        private static string BuildHeading(ScheduleColumn column)
        {
            var segments = new List<string>();
            foreach (string? part in column.Path)
            {
                string segment = (part ?? StringTable.cv()).Trim();
                // Blank segments are dropped, and repeats are dropped ignoring case with the first
                // spelling kept, so ["Power","power"," ","Rating"] becomes ["Power","Rating"].
                if (segment.Length == 0 || segments.Any(existing => string.Equals(existing, segment, StringComparison.OrdinalIgnoreCase))) { continue; }
                segments.Add(segment);
            }

            if (!string.IsNullOrWhiteSpace(column.Unit))
            {
                string unit = column.Unit.Trim();
                // A unit that does not already start with the opening string is wrapped in the
                // opening and closing strings.
                if (!unit.StartsWith(StringTable.GetStringAt1605())) { unit = StringTable.GetStringAt1605() + unit + StringTable.StringAt697(); }
                segments.Add(unit);
            }

            // Falls back to the plain heading when the path and unit give no segments.
            return segments.Count == 0 ? column.Heading : string.Join(StringTable.GetStringAt1606(), segments);
        }

        // Gives the key column and each data column a width from its longest
        // heading word or value.
        private static void ApplyColumnWidths(ViewSchedule view, List<ScheduleColumn> columns, EquipmentScheduleDef schedule, ElementGroup result)
        {
            try
            {
                TableSectionData? body = view.GetTableData().GetSectionData(SectionType.Body);
                if (body == null) { return; }

                // The key column fits the longest row key, but never fewer than 6 characters,
                // which is also used when there are no rows.
                int keyWidth = Math.Max(6, schedule.Rows.Select(row => (row.Key ?? StringTable.cv()).Length).DefaultIfEmpty(6).Max());
                SetColumnWidth(body, 0, WidthForCharacters(keyWidth));
                for (int index = 0; index < columns.Count; index++)
                {
                    // Uses the longer of the heading's longest word and the column's longest
                    // value, and 0 stands in for the value length when there are no rows.
                    int headingWidth = LongestToken(BuildHeading(columns[index]));
                    int valueWidth = schedule.Rows.Select(row => (row.Value(columns[index].Index) ?? StringTable.cv()).Length).DefaultIfEmpty(0).Max();
                    SetColumnWidth(body, index + 1, WidthForCharacters(Math.Max(headingWidth, valueWidth)));
                }
            }
            catch (Exception ex)
            {
                result.Names().Add(StringTable.GetStringAt1607() + FirstLine(ex.Message));
            }
        }

        private static void SetColumnWidth(TableSectionData section, int column, double width)
        {
            try { section.SetColumnWidth(column, width); } catch { }
        }

        private static double WidthForCharacters(int characters)
        {
            // Each character allows 0.0075, and the result is clamped to 0.04 to 0.17 in Revit
            // length units: 10 characters give 0.075, 5 give 0.0375 and are raised to 0.04, and 30
            // give 0.225 and are cut to 0.17.
            double width = Math.Max(4, characters) * 0.0075;
            return Math.Max(0.04, Math.Min(0.17, width));
        }

        private static int LongestToken(string text)
        {
            // Splits on whitespace and slashes, so a heading with "Power / Rating" is sized by its
            // 6-letter token; a blank text counts as 4 characters.
            return string.IsNullOrWhiteSpace(text) ? 4 : text.Split(new[] { ' ', '\r', '\n', '\t', '/' }, StringSplitOptions.RemoveEmptyEntries).Select(token => token.Length).DefaultIfEmpty(4).Max();
        }

        private static string FirstLine(string message)
        {
            if (string.IsNullOrEmpty(message)) { return StringTable.cv(); }
            // Keeps only the text before the first line break, trimmed, so each message added to
            // the result stays on one line.
            int lineBreak = message.IndexOfAny(new[] { '\r', '\n' });
            return (lineBreak < 0 ? message : message.Substring(0, lineBreak)).Trim();
        }
    }
}
