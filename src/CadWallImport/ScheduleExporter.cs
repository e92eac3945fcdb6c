/*
 * Builds MEP schedules in a Revit document and returns one text summary of what was exported.
 * ExportReport picks which of up to four exports to run, wraps each in RunSafely, and joins their
 * non-empty summaries. Each export collects the non-type elements of one category, builds text
 * columns and a row dictionary keyed by element id, then hands both to
 * ScheduleBuilder.CreateSchedule. Relations between elements come from connector topology: direct
 * neighbours, a depth-limited breadth-first search for ducts, or a system-to-equipment map built
 * once per report. Type and family names are cached per type id in dictionaries that last as long
 * as the exporter instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Resources;
using WallSplitting;

namespace CadWallImport
{
    public class ScheduleExporter
    {
        /// <summary>
        /// Upper limit on the numbered family/type column pairs in ExportCategory. If some element
        /// has 20 related items, only 12 pairs (24 columns) are created and the summary carries an
        /// overflow note.
        /// </summary>
        private const int MaxListedConnections = 12;

        /// <summary>
        /// Exports run in a fixed order: pipes, pipe fittings, duct accessories, mechanical
        /// equipment. Each runs only when its name is non-blank and, if onlyExisting is true, a
        /// schedule with that name already exists. Each name is also the label passed to the
        /// schedule builder.
        /// </summary>
        public string ExportReport(Document doc, Autodesk.Revit.ApplicationServices.Application app,
            bool includeDetails, string primaryName, string secondaryName, string familyName,
            bool onlyExisting = false, string label = null)
        {
            List<string> results = new List<string>();
            // The system map is needed only when the pipe or fitting export can run and
            // includeDetails asks for system-based relations; otherwise it stays null and
            // GetRelatedElements uses direct connections.
            bool needsTopology = !string.IsNullOrWhiteSpace(primaryName) || !string.IsNullOrWhiteSpace(secondaryName);
            Dictionary<ElementId, List<ElementId>> systemChildrenMap = null;
            if (needsTopology && includeDetails)
                systemChildrenMap = BuildSystemChildrenMap(doc);

            // includeDetails is passed on as useSystems. Pipes get a single type column
            // (includeFamily false), while fittings get separate family and type columns.
            if (!string.IsNullOrWhiteSpace(primaryName)) { if (!onlyExisting || ScheduleExists(doc, primaryName)) results.Add(RunSafely(delegate { return ExportCategory(doc, app, BuiltInCategory.OST_PipeCurves, primaryName, false, includeDetails, systemChildrenMap); })); }
            if (!string.IsNullOrWhiteSpace(secondaryName)) { if (!onlyExisting || ScheduleExists(doc, secondaryName)) results.Add(RunSafely(delegate { return ExportCategory(doc, app, BuiltInCategory.OST_PipeFitting, secondaryName, true, includeDetails, systemChildrenMap); })); }
            if (!string.IsNullOrWhiteSpace(familyName)) { if (!onlyExisting || ScheduleExists(doc, familyName)) results.Add(RunSafely(delegate { return ExportAccessories(doc, app, familyName); })); }
            if (!string.IsNullOrWhiteSpace(label)) { if (!onlyExisting || ScheduleExists(doc, label)) results.Add(RunSafely(delegate { return ExportEquipment(doc, app, label); })); }

            // Blank summaries are dropped before joining, so skipped exports leave no empty
            // segment.
            return string.Join(StringTable.CachedString902(), results.Where(r => !string.IsNullOrEmpty(r)));
        }

        /// <summary>
        /// One row per mechanical equipment element: family, type, mark, the names and type names
        /// of its systems, how many pipes and ducts connect directly, and the system names of those
        /// neighbours.
        /// </summary>
        private string ExportEquipment(Document doc, Autodesk.Revit.ApplicationServices.Application app, string label)
        {
            var category = BuiltInCategory.OST_MechanicalEquipment;
            IList<Element> elements = new FilteredElementCollector(doc)
                .OfCategory(category).WhereElementIsNotElementType().ToElements();
            // With no equipment at all, no schedule is created and only a short message is
            // returned.
            if (elements.Count == 0) return label + StringTable.CachedString916();

            List<ScheduleFieldSpec> columns = new List<ScheduleFieldSpec>
            {
                TextField(StringTable.CachedString917()), TextField(StringTable.CachedString918()), TextField(StringTable.CachedString919()),
                TextField(StringTable.CachedString920()), TextField(StringTable.CachedString921()), TextField(StringTable.CachedString922()),
                TextField(StringTable.CachedString923()), TextField(StringTable.CachedString924()),
            };

            Dictionary<ElementId, Dictionary<string, object>> rows = new Dictionary<ElementId, Dictionary<string, object>>();
            int connectedCount = 0;
            foreach (Element element in elements)
            {
                Dictionary<string, object> row = new Dictionary<string, object>
                {
                    [StringTable.CachedString917()] = GetFamilyName(doc, element),
                    [StringTable.CachedString918()] = GetTypeName(doc, element),
                    [StringTable.CachedString919()] = GetParameterString(element, BuiltInParameter.ALL_MODEL_MARK),
                };

                List<string> systemNames = new List<string>();
                List<string> systemTypeNames = new List<string>();
                // GetSystemIds yields each system once. Ids that no longer resolve are skipped,
                // and a system whose type does not resolve adds a name but no type name, so the
                // two lists can differ in length.
                foreach (ElementId systemId in GetSystemIds(element))
                {
                    Element system = doc.GetElement(systemId);
                    if (system == null) continue;
                    systemNames.Add(system.Name);
                    Element systemType = doc.GetElement(system.GetTypeId());
                    if (systemType != null) systemTypeNames.Add(systemType.Name);
                }
                row[StringTable.CachedString920()] = JoinDistinct(systemNames);
                row[StringTable.CachedString921()] = JoinDistinct(systemTypeNames);

                List<Element> connected = GetConnectedElements(element);
                List<Element> pipes = connected.Where(e => IsCategory(e, BuiltInCategory.OST_PipeCurves)).ToList();
                // Flexible ducts count as ducts here, so the duct count covers both categories.
                List<Element> ducts = connected.Where(e => IsCategory(e, BuiltInCategory.OST_DuctCurves) || IsCategory(e, BuiltInCategory.OST_FlexDuctCurves)).ToList();
                row[StringTable.CachedString922()] = pipes.Count.ToString();
                row[StringTable.CachedString923()] = ducts.Count.ToString();
                // Pipe systems come first, then duct systems; JoinDistinct drops blanks and
                // repeats.
                row[StringTable.CachedString924()] = JoinDistinct(pipes.Concat(ducts).Select(e => GetSystemName(e)));

                // An element counts as connected if it belongs to any system or touches any pipe
                // or duct, even if none of its systems has a name.
                if (systemNames.Count > 0 || pipes.Count > 0 || ducts.Count > 0) connectedCount++;
                rows[element.Id] = row;
            }

            this.scheduleBuilder.CreateSchedule(doc, app, category, label, columns, elements, rows, out string _, true, null);

            // Summary holds the label, the total equipment count and the connected count.
            return $"{label}{StringTable.D()
                }{elements.Count}{StringTable.CachedString925()
                }{connectedCount}{StringTable.CachedString926()}";
        }

        // True iff a non-template ViewSchedule with the given name exists in the document.
        private static bool ScheduleExists(Document doc, string scheduleName)
        {
            if (string.IsNullOrWhiteSpace(scheduleName)) return false;
            return new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Any(delegate(ViewSchedule v) { return !v.IsTemplate && string.Equals(v.Name, scheduleName, StringComparison.OrdinalIgnoreCase); });
        }

        // Runs one export so that an exception becomes an error line for that
        // export instead of aborting the remaining ones.
        private static string RunSafely(Func<string> producer)
        {
            // Only the exception message is kept in the returned line; the stack trace is not.
            try { return producer(); }
            catch (Exception ex) { return StringTable.CachedString927() + ex.Message; }
        }

        /// <summary>
        /// Works in two passes because the number of column pairs depends on the largest related
        /// count over all elements; the first pass gathers and sorts related elements, the second
        /// fills the rows.
        /// </summary>
        private string ExportCategory(Document doc, Autodesk.Revit.ApplicationServices.Application app, BuiltInCategory category,
            string label, bool includeFamily, bool useSystems, Dictionary<ElementId, List<ElementId>> systemChildrenMap)
        {
            IList<Element> elements = new FilteredElementCollector(doc)
                .OfCategory(category).WhereElementIsNotElementType().ToElements();
            if (elements.Count == 0) return label + StringTable.CachedString928();

            Dictionary<ElementId, List<Element>> relatedByElement = new Dictionary<ElementId, List<Element>>();
            int maxRelated = 0, withRelated = 0;
            foreach (Element element in elements)
            {
                List<Element> related = GetRelatedElements(doc, element, useSystems, systemChildrenMap);
                // Sorting by family name, then type name, then numeric id (all name comparisons
                // case-insensitive) fixes which related item lands in slot 1, 2, and so on. Two
                // items with equal family and type keep id order, e.g. id 100 before 205.
                related.Sort(delegate(Element e1, Element e2)
                {
                    int c0 = string.Compare(GetFamilyName(doc, e1), GetFamilyName(doc, e2), StringComparison.OrdinalIgnoreCase);
                    if (c0 != 0) return c0;
                    int c1 = string.Compare(GetTypeName(doc, e1), GetTypeName(doc, e2), StringComparison.OrdinalIgnoreCase);
                    return c1 != 0 ? c1 : GetIdValue(e1.Id).CompareTo(GetIdValue(e2.Id));
                });
                relatedByElement[element.Id] = related;
                if (related.Count > 0) withRelated++;
                if (related.Count > maxRelated) maxRelated = related.Count;
            }

            // E.g. maxRelated 5 gives 5 pairs; maxRelated 30 gives 12 pairs. If no element has any
            // related item, no numbered columns are added.
            int listedCount = Math.Min(maxRelated, MaxListedConnections);
            List<ScheduleFieldSpec> columns = new List<ScheduleFieldSpec>();
            if (includeFamily) { columns.Add(TextField(StringTable.CachedString917())); columns.Add(TextField(StringTable.CachedString918())); }
            else { columns.Add(TextField(StringTable.CachedString929())); }
            columns.Add(TextField(StringTable.CachedString930()));
            columns.Add(TextField(StringTable.CachedString931()));
            columns.Add(TextField(StringTable.CachedString932()));
            // Numbering starts at 1, and each index adds a family column and a type column whose
            // headings end with that number.
            for (int index = 1; index <= listedCount; index++)
            {
                columns.Add(TextField($"{StringTable.CachedString933()}{index}"));
                columns.Add(TextField($"{StringTable.CachedString934()}{index}"));
            }

            Dictionary<ElementId, Dictionary<string, object>> rows = new Dictionary<ElementId, Dictionary<string, object>>();
            foreach (Element element in elements)
            {
                List<Element> related = relatedByElement[element.Id];
                int relatedCount = related.Count;

                Dictionary<string, object> row = new Dictionary<string, object>();
                if (includeFamily)
                {
                    row[StringTable.CachedString917()] = GetFamilyName(doc, element);
                    row[StringTable.CachedString918()] = GetTypeName(doc, element);
                }
                else
                {
                    row[StringTable.CachedString929()] = GetTypeName(doc, element);
                }
                row[StringTable.CachedString930()] = GetSystemName(element);
                row[StringTable.CachedString931()] = GetSystemAbbreviation(element);
                row[StringTable.CachedString932()] = GetSystemClassification(element);
                // Related items beyond listedCount are not written to the row; the overflow note
                // in the summary reports them instead.
                for (int index = 1; index <= listedCount; index++)
                {
                    if (index <= relatedCount)
                    {
                        row[$"{StringTable.CachedString933()}{index}"] = GetFamilyName(doc, related[index - 1]);
                        row[$"{StringTable.CachedString934()}{index}"] = GetTypeName(doc, related[index - 1]);
                    }
                    else
                    {
                        // Slots past an element's own related count get filler: one fixed text
                        // when it has none, otherwise a text holding its count. E.g. relatedCount
                        // 2 with listedCount 5 fills slots 3 to 5 with the same text containing 2.
                        string filler = relatedCount == 0 ? StringTable.CachedString936() : $"{StringTable.StringAt665()}{relatedCount}{StringTable.CachedString935()}";
                        row[$"{StringTable.CachedString933()}{index}"] = filler;
                        row[$"{StringTable.CachedString934()}{index}"] = filler;
                    }
                }
                rows[element.Id] = row;
            }

            // Pipes pair with pipe fittings; any other category passed in (here only fittings)
            // pairs with pipes.
            BuiltInCategory siblingCategory = category == BuiltInCategory.OST_PipeCurves ? BuiltInCategory.OST_PipeFitting : BuiltInCategory.OST_PipeCurves;
            this.scheduleBuilder.CreateSchedule(doc, app, category, label, columns, elements, rows, out _, true, new[] { siblingCategory });

            // When maxRelated fits the limit, the note is the default text from StringTable.cv();
            // otherwise it states the limit and the real maximum, e.g. 12 and 30.
            string overflowNote = maxRelated <= MaxListedConnections ? StringTable.cv() : $"{StringTable.CachedString937()}{MaxListedConnections}{StringTable.StringAt661()}{maxRelated}{StringTable.StringAt697()}";
            // Summary holds the label, element count, how many have related items, and the number
            // of column pairs used.
            return $"{label}{StringTable.D()
                }{elements.Count}{StringTable.CachedString938()
                }{withRelated}{StringTable.CachedString939()
                }{listedCount}{StringTable.CachedString940()
                }{overflowNote}{StringTable.StringAt434()
                }";
        }

        /// <summary>
        /// Two modes. In system mode, related elements are all mechanical equipment sharing any
        /// system with the element, read from the precomputed map and kept once even when several
        /// systems list them. Otherwise, only directly connected mechanical equipment is taken. Ids
        /// that no longer resolve are dropped.
        /// </summary>
        private List<Element> GetRelatedElements(Document doc, Element element, bool useSystems, Dictionary<ElementId, List<ElementId>> systemChildrenMap)
        {
            List<ElementId> relatedIds = new List<ElementId>();
            HashSet<ElementId> seen = new HashSet<ElementId>();

            // A null map also forces the direct-connection mode, even when useSystems is true.
            if (useSystems && systemChildrenMap != null)
            {
                foreach (ElementId systemId in GetSystemIds(element))
                {
                    if (!systemChildrenMap.TryGetValue(systemId, out List<ElementId> children)) continue;
                    foreach (ElementId childId in children)
                        if (seen.Add(childId)) relatedIds.Add(childId);
                }
            }
            else
            {
                foreach (Element neighbor in GetConnectedElements(element))
                {
                    if (IsCategory(neighbor, BuiltInCategory.OST_MechanicalEquipment) && seen.Add(neighbor.Id))
                        relatedIds.Add(neighbor.Id);
                }
            }

            return relatedIds
                .Select(doc.GetElement)
                .Where(e => e != null)
                .ToList();
        }

        /// <summary>
        /// One row per duct accessory: its own family, type and system details, plus the type,
        /// family and system names of the nearest ducts found through connectors.
        /// </summary>
        private string ExportAccessories(Document doc, Autodesk.Revit.ApplicationServices.Application app, string label)
        {
            var category = BuiltInCategory.OST_DuctAccessory;
            IList<Element> elements = new FilteredElementCollector(doc)
                .OfCategory(category).WhereElementIsNotElementType().ToElements();
            if (elements.Count == 0) return label + StringTable.CachedString941();

            List<ScheduleFieldSpec> columns = new List<ScheduleFieldSpec>
            {
                TextField(StringTable.CachedString917()), TextField(StringTable.CachedString918()), TextField(StringTable.CachedString930()), TextField(StringTable.CachedString931()), TextField(StringTable.CachedString932()),
                TextField(StringTable.CachedString942()), TextField(StringTable.CachedString943()),
                TextField(StringTable.CachedString944()),
            };

            Dictionary<ElementId, Dictionary<string, object>> rows = new Dictionary<ElementId, Dictionary<string, object>>();
            int withDucts = 0;
            foreach (Element element in elements)
            {
                Dictionary<string, object> row = new Dictionary<string, object>
                {
                    [StringTable.CachedString917()] = GetFamilyName(doc, element),
                    [StringTable.CachedString918()] = GetTypeName(doc, element),
                    [StringTable.CachedString930()] = GetSystemName(element),
                    [StringTable.CachedString931()] = GetSystemAbbreviation(element),
                    [StringTable.CachedString932()] = GetSystemClassification(element),
                };
                // Only the closest layer of ducts is returned, so an accessory linked to a duct
                // through one fitting lists that duct and none beyond it.
                List<Element> ducts = FindNearestDucts(element);
                row[StringTable.CachedString942()] = JoinDistinct(ducts.Select(e => GetTypeName(doc, e)));
                row[StringTable.CachedString943()] = JoinDistinct(ducts.Select(e => GetFamilyName(doc, e)));
                row[StringTable.CachedString944()] = JoinDistinct(ducts.Select(GetSystemName));
                // Accessories with no duct within reach still get a row, with blank duct columns,
                // but are not counted here.
                if (ducts.Count > 0) withDucts++;
                rows[element.Id] = row;
            }

            this.scheduleBuilder.CreateSchedule(doc, app, category, label, columns, elements, rows, out _, true, null);

            return $"{label}{StringTable.D()
                }{elements.Count}{StringTable.CachedString938()
                }{withDucts}{StringTable.CachedString945()}";
        }

        /// <summary>
        /// Turns equipment-to-systems into system-to-equipment ids, so that GetRelatedElements can
        /// find every piece of equipment on a system without scanning the model again for each pipe
        /// or fitting.
        /// </summary>
        private Dictionary<ElementId, List<ElementId>> BuildSystemChildrenMap(Document doc)
        {
            Dictionary<ElementId, List<ElementId>> map = new Dictionary<ElementId, List<ElementId>>();

            foreach (Element element in new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                .WhereElementIsNotElementType().ToElements())
            {
                foreach (ElementId systemId in GetSystemIds(element))
                {
                    if (!map.TryGetValue(systemId, out List<ElementId> children))
                    {
                        children = new List<ElementId>();
                        map[systemId] = children;
                    }
                    // Keeps each equipment id once per system list; the check is a linear scan of
                    // that list.
                    if (!children.Contains(element.Id))
                        children.Add(element.Id);
                }
            }

            return map;
        }

        /// <summary>
        /// Collects the MEPSystem reached through each connector. Connectors without a system, or
        /// whose system read throws, are skipped. Elements without a connector manager give an
        /// empty set.
        /// </summary>
        private static HashSet<ElementId> GetSystemIds(Element element)
        {
            HashSet<ElementId> systemIds = new HashSet<ElementId>();
            global::Autodesk.Revit.DB.ConnectorManager manager = GetConnectorManager(element);
            if (manager == null) return systemIds;
            foreach (Connector connector in manager.Connectors)
                try { if (connector.MEPSystem is Element system) systemIds.Add(system.Id); }
                catch {}
            return systemIds;
        }

        private static readonly BuiltInCategory[] ductCategories = new[]
        {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexDuctCurves,
        };

        /// <summary>
        /// Breadth-first search over connectors for at most three hops. At each depth, duct
        /// neighbours are collected and the search stops there, returning all ducts at that depth;
        /// non-duct neighbours form the next frontier. Ducts are never expanded further. E.g.
        /// accessory to fitting to duct: depth 0 finds the fitting, depth 1 finds the duct and
        /// returns it.
        /// </summary>
        private static List<Element> FindNearestDucts(Element element)
        {
            // The start element is marked visited so paths that loop back to it are ignored.
            HashSet<ElementId> visited = new HashSet<ElementId> { element.Id };
            List<Element> frontier = new List<Element> { element };
            for (int depth = 0; depth < 3 && frontier.Count > 0; depth++)
            {
                List<Element> next = new List<Element>();
                List<Element> found = new List<Element>();
                foreach (Element current in frontier)
                    foreach (Element neighbor in GetConnectedElements(current))
                        if (visited.Add(neighbor.Id))
                        {
                            if (ductCategories.Any(c => IsCategory(neighbor, c))) found.Add(neighbor);
                            else next.Add(neighbor);
                        }
                if (found.Count > 0) return found;
                frontier = next;
            }
            return new List<Element>();
        }

        /// <summary>
        /// Direct neighbours through every connector's AllRefs. References owned by the element
        /// itself are skipped, each owner appears once, and connectors or references that throw on
        /// access are skipped.
        /// </summary>
        private static List<Element> GetConnectedElements(Element element)
        {
            List<Element> connected = new List<Element>();
            HashSet<ElementId> seen = new HashSet<ElementId>();
            global::Autodesk.Revit.DB.ConnectorManager manager = GetConnectorManager(element);
            if (manager == null) return connected;

            foreach (Connector connector in manager.Connectors)
            {
                ConnectorSet refs;
                try { refs = connector.AllRefs; } catch { continue; }
                foreach (Connector reference in refs)
                {
                    Element owner;
                    try { owner = reference.Owner; } catch { continue; }
                    if (owner == null || owner.Id == element.Id) continue;
                    if (seen.Add(owner.Id)) connected.Add(owner);
                }
            }
            return connected;
        }

        // MEPCurve and FamilyInstance expose connectors differently; returns null
        // for elements without any.
        private static global::Autodesk.Revit.DB.ConnectorManager GetConnectorManager(Element element)
        {
            if (element is MEPCurve mc) return mc.ConnectorManager;
            // A family instance without an MEP model yields null through the null-conditional.
            if (element is FamilyInstance fi) return fi.MEPModel?.ConnectorManager;
            return null;
        }

        /// <summary>
        /// Numeric id value, used as the last tie-breaker when sorting related elements.
        /// </summary>
        private static long GetIdValue(ElementId id)
        {
            long value = id.Value;
            return value;
        }

        /// <summary>
        /// A null category, or any exception while reading it, counts as no match.
        /// </summary>
        private static bool IsCategory(Element element, BuiltInCategory category)
        {
            try { return element.Category != null && element.Category.BuiltInCategory == category; }
            catch { return false; }
        }

        /// <summary>
        /// Looks up the type element's name and caches it by type id, including the default text
        /// when the lookup fails, so failed lookups are not retried. Elements without a valid type
        /// id get the default text and nothing is cached.
        /// </summary>
        private string GetTypeName(Document doc, Element element)
        {
            ElementId typeId = element.GetTypeId();
            if (typeId == null || typeId == ElementId.InvalidElementId) return StringTable.cv();
            if (typeNameCache.TryGetValue(typeId, out string cached)) return cached;

            string name = StringTable.cv();
            try { name = doc.GetElement(typeId)?.Name ?? StringTable.cv(); }
            catch { }
            typeNameCache[typeId] = name;
            return name;
        }

        // Cached family name of the element's type.
        private string GetFamilyName(Document doc, Element element)
        {
            ElementId typeId = element.GetTypeId();
            if (typeId == null || typeId == ElementId.InvalidElementId) return StringTable.cv();
            if (familyNameCache.TryGetValue(typeId, out string cached)) return cached;

            string name = StringTable.cv();
            try { name = (doc.GetElement(typeId) as ElementType)?.FamilyName ?? StringTable.cv(); }
            catch { }
            familyNameCache[typeId] = name;
            return name;
        }

        private static string GetSystemName(Element element)
        {
            // First reads the built-in parameter with this numeric id.
            string value = GetParameterString(element, (BuiltInParameter)(-1114240));
            if (!string.IsNullOrWhiteSpace(value)) return value;
            // Falls back to a parameter named like the system column.
            try
            {
                // Looks the parameter up by the same text used as the system column heading;
                // AsString is tried before AsValueString.
                Parameter lp = element.LookupParameter(StringTable.CachedString930());
                if (lp != null) return lp.AsString() ?? lp.AsValueString() ?? StringTable.cv();
            }
            catch { }
            return StringTable.cv();
        }

        /// <summary>
        /// Reads the built-in parameter with this numeric id as text; missing or unreadable
        /// parameters give the default text.
        /// </summary>
        private static string GetSystemClassification(Element element)
            => GetParameterString(element, (BuiltInParameter)(-1140324));

        private static string GetSystemAbbreviation(Element element)
        {
            // Tries three built-in parameters in order and returns the first non-blank value; the
            // first is read with AsString first, the other two with AsValueString first. If all
            // are blank, the third result is returned as is.
            string value = GetParameterString(element, (BuiltInParameter)(-1140325));
            if (!string.IsNullOrWhiteSpace(value)) return value;
            value = GetParameterValueString(element, (BuiltInParameter)(-1140334));
            if (!string.IsNullOrWhiteSpace(value)) return value;
            return GetParameterValueString(element, (BuiltInParameter)(-1140333));
        }

        /// <summary>
        /// Reads AsString first, then AsValueString, then the default text; any exception while
        /// reading gives the default text.
        /// </summary>
        private static string GetParameterString(Element element, BuiltInParameter parameterId)
        {
            try
            {
                Parameter parameter = element.get_Parameter(parameterId);
                var text = (parameter != null) ? (parameter.AsString() ?? parameter.AsValueString() ?? StringTable.cv()) : StringTable.cv();
                var ps = text;
                return ps;
            }
            catch { return StringTable.cv(); }
        }

        // Prefers AsValueString over AsString.
        private static string GetParameterValueString(Element element, BuiltInParameter parameterId)
        {
            try
            {
                Parameter parameter = element.get_Parameter(parameterId);
                var text = (parameter != null) ? (parameter.AsValueString() ?? parameter.AsString() ?? StringTable.cv()) : StringTable.cv();
                var ps = text;
                return ps;
            }
            catch { return StringTable.cv(); }
        }

        // Joins distinct non-blank strings for multi-element columns.
        private static string JoinDistinct(IEnumerable<string> values)
            => string.Join(StringTable.CachedString946(), values.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());

        /// <summary>
        /// Heading and parameter name are the same string, so the row dictionaries must use exactly
        /// the column heading texts as keys.
        /// </summary>
        private static ScheduleFieldSpec TextField(string name) => new ScheduleFieldSpec { Heading = name, ParameterName = name, DataType = SpecTypeId.String.Text, IsBuiltIn = false };
        /// <summary>
        /// Shared by every export that this instance runs.
        /// </summary>
        private readonly ScheduleBuilder scheduleBuilder = new ScheduleBuilder();
        /// <summary>
        /// Type name cache keyed by type id only and kept for the life of this exporter, across
        /// calls and documents.
        /// </summary>
        private readonly Dictionary<ElementId, string> typeNameCache = new Dictionary<ElementId, string>();
        private readonly Dictionary<ElementId, string> familyNameCache = new Dictionary<ElementId, string>();
    }
}
