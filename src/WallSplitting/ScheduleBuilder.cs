/*
 * Creates a Revit schedule for a category, adds the project parameters it needs, writes the given
 * values into elements and adds matching columns. CreateSchedule works in three stages. First, one
 * transaction creates and names the schedule. Second, the application is pointed at a freshly
 * written shared parameter file to get definitions, which are then bound to the categories. Third,
 * a final transaction writes the values and adds the fields. This order matters because a field
 * can only be added once its parameter is bound and listed among the schedule's schedulable
 * fields. Most failures are swallowed, so the schedule is returned even when some parameters,
 * values or columns are missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Resources;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace WallSplitting
{
    public class ScheduleBuilder
    {
        private readonly SharedParameterService sharedParameters = new SharedParameterService();

        /// <summary>
        /// Returns the new schedule. error is set only when binding the new definitions fails. If
        /// the category is not found, the schedule is still created from the raw built-in id, but
        /// no parameters are created or bound.
        /// </summary>
        public ViewSchedule CreateSchedule(Document doc, Autodesk.Revit.ApplicationServices.Application app, BuiltInCategory builtInCategory, string scheduleName, List<ScheduleFieldSpec> fields, IList<Element> elements, Dictionary<ElementId, Dictionary<string, object>> values, out string error, bool replaceExisting = false, IEnumerable<BuiltInCategory> extraCategories = null)
        {
            error = null;
            var cat = Category.GetCategory(doc, builtInCategory);
            var catId = cat != null ? cat.Id : new ElementId(builtInCategory);

            // Categories to bind to: the primary one first, then any extras that exist in the
            // document and differ from it.
            var catList = new List<Category>();
            if (cat != null) catList.Add(cat);
            if (extraCategories != null)
            {
                foreach (var bic in extraCategories)
                {
                    var c = Category.GetCategory(doc, bic);
                    if (c != null && (cat == null || c.Id != cat.Id)) catList.Add(c);
                }
            }

            string name = string.IsNullOrWhiteSpace(scheduleName) ? StringTable.GetString3377() : scheduleName.Trim();
            ViewSchedule schedule;
            using (var tx = new Transaction(doc, StringTable.GetString3378()))
            {
                tx.Start();
                // Deleting same-named schedules first, in the same transaction, lets the requested
                // name be reused instead of getting a number.
                if (replaceExisting) DeleteSchedulesNamed(doc, name);
                schedule = ViewSchedule.CreateSchedule(doc, catId);
                // If renaming fails, the schedule keeps the name Revit gave it.
                try { schedule.Name = GetUniqueScheduleName(doc, name); } catch { }
                tx.Commit();
            }

            var parameterNames = new Dictionary<string, string>(StringComparer.Ordinal);
            // Built-in fields keep their parameter name, and every other field is created and
            // looked up under a prefixed name. This map is the only source of that name in the
            // later stages. Keys compare ordinally, so two specs with the same ParameterName share
            // one entry.
            foreach (var hv in fields) parameterNames[hv.ParameterName] = hv.IsBuiltIn ? hv.ParameterName : StringTable.GetString3379() + hv.ParameterName;

            var newParams = fields.Where(hv => !hv.IsBuiltIn).ToList();
            if (newParams.Count > 0 && cat != null)
            {
                string oldSpf = null;
                // The current shared parameter file path is saved so it can be restored after the
                // temporary file has been used.
                try { oldSpf = sharedParameters.GetSharedParameterFilename(app); } catch { }

                try
                {
                    // Pointing the application at a new temp file means definitions are created
                    // there, not in the file the user had set.
                    sharedParameters.SetSharedParameterFilename(app, CreateTempSharedParameterFile());
                    var spf = app.OpenSharedParameterFile();
                    if (spf != null)
                    {
                        // Reuses a group with the fixed name if the file already has one, and
                        // creates it otherwise.
                        var group = spf.Groups[StringTable.GetString3183()] ?? spf.Groups.Create(StringTable.GetString3183());
                        var defs = new List<ExternalDefinition>();
                        foreach (var hv in newParams)
                        {
                            var defName = parameterNames[hv.ParameterName];
                            try
                            {
                                ExternalDefinition existing = null;
                                // A definition whose name matches case-insensitively is reused.
                                // Otherwise a new one is created with the spec's data type, or as
                                // text when none is given.
                                foreach (Definition definition in group.Definitions)
                                {
                                    if (definition is ExternalDefinition ed && string.Equals(ed.Name, defName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        existing = ed;
                                        break;
                                    }
                                }

                                if (existing == null)
                                {
                                    var opts = new ExternalDefinitionCreationOptions(defName, hv.DataType ?? SpecTypeId.String.Text);
                                    existing = group.Definitions.Create(opts) as ExternalDefinition;
                                }

                                if (existing != null) defs.Add(existing);
                            }
                            catch { }
                        }

                        // Binding happens only when at least one definition was obtained. A
                        // binding failure is reported through error, and the method carries on.
                        if (defs.Count > 0)
                        {
                            try
                            {
                                using (var tx = new Transaction(doc, StringTable.GetString3380()))
                                {
                                    tx.Start();
                                    sharedParameters.BindParameters(doc, app, defs, catList, true, GroupTypeId.Data);
                                    tx.Commit();
                                }
                            }
                            catch (Exception ex)
                            {
                                error = StringTable.GetString3381() + ex.Message;
                            }
                        }
                    }
                }
                finally
                {
                    // Restoring in finally brings back the earlier path even if creating
                    // definitions throws. If no earlier path was read, the temp file stays set.
                    try { if (!string.IsNullOrEmpty(oldSpf)) sharedParameters.SetSharedParameterFilename(app, oldSpf); } catch { }
                }
            }

            try
            {
                using (var tx = new Transaction(doc, StringTable.GetString3382()))
                {
                    tx.Start();

                    if (cat != null)
                    {
                        // Each distinct generated name is also attached to the primary category
                        // through AddCategoryToBinding. A failure for one name is ignored and the
                        // loop goes on.
                        var toBind = System.Linq.Enumerable.Distinct(
                            System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(fields, hv => !hv.IsBuiltIn), hv => parameterNames[hv.ParameterName]));
                        foreach (var paramName in toBind)
                        {
                            try { sharedParameters.AddCategoryToBinding(doc, app, cat, paramName, GroupTypeId.Data); } catch { }
                        }

                        // Regenerating lets the newly bound parameters be found on elements and in
                        // the schedulable field list below.
                        try { doc.Regenerate(); } catch { }
                    }

                    // Null elements and elements with no entry in values are skipped. Within an
                    // element, missing or null values are skipped too.
                    foreach (var el in elements)
                    {
                        if (el == null) continue;
                        if (!values.TryGetValue(el.Id, out var vals)) continue;
                        foreach (var hv in fields)
                        {
                            if (!vals.TryGetValue(hv.ParameterName, out var v) || v == null) continue;
                            try
                            {
                                var param = el.LookupParameter(parameterNames[hv.ParameterName]);
                                if (param == null || param.IsReadOnly) continue;
                                // Values are set by matching their CLR type to the parameter's
                                // storage type. Anything else goes to a string parameter as text:
                                // an int 3 on a string parameter becomes "3", while a string on a
                                // double parameter is skipped.
                                if (v is string s && param.StorageType == StorageType.String) param.Set(s);
                                else if (v is double dbl && param.StorageType == StorageType.Double) param.Set(dbl);
                                else if (v is int i && param.StorageType == StorageType.Integer) param.Set(i);
                                else if (param.StorageType == StorageType.String) param.Set(v.ToString());
                            }
                            catch { }
                        }
                    }

                    // Fields are matched case-insensitively by the same generated name. A spec
                    // with no matching schedulable field adds no column.
                    var schedulableFields = schedule.Definition.GetSchedulableFields();
                    foreach (var hv in fields)
                    {
                        try
                        {
                            var targetName = parameterNames[hv.ParameterName];
                            var target = System.Linq.Enumerable.FirstOrDefault(schedulableFields, sf =>
                            {
                                try { return string.Equals(sf.GetName(doc), targetName, StringComparison.OrdinalIgnoreCase); }
                                catch { return false; }
                            });

                            if (target == null) continue;
                            var f = schedule.Definition.AddField(target);
                            // An empty Heading keeps the column heading that Revit assigns.
                            if (!string.IsNullOrEmpty(hv.Heading)) f.ColumnHeading = hv.Heading;
                        }
                        catch { }
                    }

                    tx.Commit();
                }
            }
            catch { }

            return schedule;
        }

        private static string CreateTempSharedParameterFile()
        {
            // Each call writes a new file with a unique GUID-based name in the temp folder,
            // holding fixed content.
            var path = Path.Combine(Path.GetTempPath(), StringTable.GetString3383() + Guid.NewGuid().ToString(StringTable.StringAt699()) + StringTable.CachedString1113());
            string content = StringTable.GetString3186();
            File.WriteAllText(path, content);
            return path;
        }

        private static string GetUniqueScheduleName(Document doc, string name)
        {
            // Names compare case-insensitively, so "Walls" also blocks "walls". If both name and
            // name+separator+2 are taken, the result is name+separator+3.
            var used = new HashSet<string>(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<ViewSchedule>(new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule))), sc => sc.Name), StringComparer.OrdinalIgnoreCase);
            if (!used.Contains(name)) return name;
            int i = 2;

            while (true)
            {
                var cand = name + StringTable.StringAt698() + i.ToString();
                if (!used.Contains(cand)) return cand;
                i++;
            }
        }

        /// <summary>
        /// Deletes only non-template schedules whose names match case-insensitively. Failures for a
        /// single id, or for the whole lookup, are ignored. The caller must already have a
        /// transaction open, as doc.Delete requires.
        /// </summary>
        private static void DeleteSchedulesNamed(Document doc, string name)
        {
            try
            {
                var toDel = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>()
                    .Where(x => !x.IsTemplate && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.Id)
                    .ToList();

                foreach (var id in toDel)
                {
                    try { doc.Delete(id); } catch { }
                }
            }
            catch { }
        }
    }
}
