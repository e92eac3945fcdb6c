/*
 * Reads the project's parameter bindings into ProjectParameterRow objects, fills in counts of each
 * parameter's values across the model, and removes selected bindings. ReadParameterRows builds
 * rows from the binding map without visiting elements. FillValueTallies then takes those rows,
 * matches element parameters to them by name, and writes counts, sample values and sample ids back
 * onto the same objects. RemoveParameterBindings uses only the rows' names, finds the live
 * definitions first and then deletes them inside one transaction. Most read errors are swallowed
 * so that partial results are still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PELBEZA.Models;

namespace ElementPlacement
{
    /// <summary>
    /// Enumerate the PROJECT's parameter bindings (which parameters the project
    /// defines, and on which categories) and count the values of each one
    /// across the model.
    /// </summary>
    public class ParameterReporter
    {
        /// <summary>
        /// Once a parameter has 400 distinct values, any new value is dropped. Values already
        /// tallied keep counting. Dropped values add to neither a count nor ElementsWithValue.
        /// </summary>
        private const int MaxValueTallies = 400;   // distinct values tracked per parameter
        /// <summary>
        /// Count keeps rising past this limit; only the first 25 element ids seen for a value are
        /// kept as samples.
        /// </summary>
        private const int MaxSampleIds = 25;       // sample element ids kept per value

        /// <summary>
        /// Enumerate the project's bound parameters. Fast — no element scanning.
        /// </summary>
        public List<ProjectParameterRow> ReadParameterRows(Document doc, string nameFilter, bool caseSensitive)
        {
            var result = new List<ProjectParameterRow>();
            if (doc == null) return result;

            // This comparison applies only to the name filter. For example, the filter "fire"
            // matches "FireRating" only when caseSensitive is false. The final sort is
            // case-insensitive either way.
            StringComparison cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // A null filter becomes empty, and an empty filter keeps every definition.
            nameFilter = nameFilter ?? "";

            try
            {
                DefinitionBindingMapIterator iter = doc.ParameterBindings.ForwardIterator();
                iter.Reset();
                while (iter.MoveNext())
                {
                    // The per-definition try skips a definition that cannot be read. The outer
                    // catch keeps the rows gathered before a failure, and those rows are still
                    // sorted and returned.
                    try
                    {
                        Definition def = iter.Key;
                        if (def == null) continue;
                        if (nameFilter.Length > 0 && def.Name.IndexOf(nameFilter, cmp) < 0) continue;

                        // When the current binding is not an ElementBinding, eb is null; the row
                        // then gets BindingKind "Unknown" and no categories.
                        ElementBinding eb = iter.Current as ElementBinding;
                        result.Add(BuildBaseRow(doc, def, eb));
                    }
                    catch { /* skip unreadable definition */ }
                }
            }
            catch { }

            return result
                .OrderBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Each lookup has its own try, so one failing lookup leaves an empty label instead of
        /// losing the whole row.
        /// </summary>
        private ProjectParameterRow BuildBaseRow(Document doc, Definition def, ElementBinding eb)
        {
            ProjectParameterRow row = new ProjectParameterRow
            {
                Name = def.Name ?? "",
                BindingKind = eb is InstanceBinding ? "Instance"
                            : eb is TypeBinding ? "Type" : "Unknown",
            };

            InternalDefinition internalDef = def as InternalDefinition;
            // DefinitionId is set only for internal definitions; when it is not set, the shared
            // check below is skipped and Kind stays "Project".
            if (internalDef != null) row.DefinitionId = internalDef.Id;

            // Classify:
            //   SharedParameterElement -> Shared
            //   anything else -> Project
            row.Kind = "Project";
            try
            {
                // A definition counts as shared when its id resolves to a SharedParameterElement
                // in the document.
                if (row.DefinitionId != null
                    && doc.GetElement(row.DefinitionId) is SharedParameterElement)
                    row.Kind = "Shared";
            }
            catch { }

            // Spec -> Data type label via LabelUtils.
            try
            {
                ForgeTypeId spec = def.GetDataType();
                row.SpecName = spec != null ? LabelUtils.GetLabelForSpec(spec) : "";
            }
            catch { row.SpecName = ""; }

            // Definition group -> parameter-group label via LabelUtils.GetLabelForGroup.
            try
            {
                ForgeTypeId group = def.GetGroupTypeId();
                row.GroupName = group != null ? LabelUtils.GetLabelForGroup(group) : "";
            }
            catch { row.GroupName = ""; }

            // Categories this parameter is bound to.
            try
            {
                if (eb != null && eb.Categories != null)
                {
                    foreach (Category c in eb.Categories)
                    {
                        // Each category name is read separately, so one unreadable category does
                        // not drop the others.
                        try { if (c != null) row.CategoryNames.Add(c.Name); } catch { }
                    }
                }
            }
            catch { }

            row.CategoryNames.Sort(System.StringComparer.OrdinalIgnoreCase);
            return row;
        }

        /// <summary>
        /// Count the distinct values of each parameter across the model. This is
        /// the expensive step — one pass over instances and one over types.
        /// No transaction needed (read-only).
        /// </summary>
        public void FillValueTallies(Document doc, IList<ProjectParameterRow> rows,
                                     System.Action<string> progress = null)
        {
            // When it returns early here, the rows are left exactly as they were and ValuesCounted
            // is not changed.
            if (doc == null || rows == null || rows.Count == 0) return;

            // name -> row, plus a tally dictionary per row.
            Dictionary<string, ProjectParameterRow> byName =
                new Dictionary<string, ProjectParameterRow>(System.StringComparer.OrdinalIgnoreCase);
            Dictionary<string, Dictionary<string, ParamValueTallyRow>> talliesByName =
                new Dictionary<string, Dictionary<string, ParamValueTallyRow>>(System.StringComparer.OrdinalIgnoreCase);

            // Rows are keyed by name, ignoring case. Two rows whose names differ only in case
            // share one tally dictionary, and only the later row collects blank counts.
            foreach (ProjectParameterRow r in rows)
            {
                byName[r.Name] = r;
                r.Values = new List<ParamValueTallyRow>();
                r.ElementsWithValue = 0;
                r.ElementsBlank = 0;
                r.DistinctValues = 0;
                r.ValuesCounted = false;
                // Values are compared ordinally, so "Wall" and "wall" are tallied as separate
                // values.
                talliesByName[r.Name] = new Dictionary<string, ParamValueTallyRow>(System.StringComparer.Ordinal);
            }

            // Instances and types are collected separately.
            CountPass(doc, new FilteredElementCollector(doc).WhereElementIsNotElementType(),
                      byName, talliesByName, progress, "Occurrences");
            // The instance pass runs before the type pass, and both add to the same tallies. So a
            // parameter's totals combine its instance and type occurrences.
            CountPass(doc, new FilteredElementCollector(doc).WhereElementIsElementType(),
                      byName, talliesByName, progress, "Types");

            // Materialise the sorted value rows onto each parameter.
            foreach (ProjectParameterRow r in rows)
            {
                // OrderByDescending is stable, so values with equal counts keep the order in which
                // they were first seen.
                List<ParamValueTallyRow> sorted = talliesByName[r.Name].Values
                    .OrderByDescending(v => v.Count).ToList();
                r.Values = sorted;
                r.DistinctValues = sorted.Count;
                // This sum covers only tallied values, so any value dropped by the 400-value cap
                // is missing from ElementsWithValue.
                r.ElementsWithValue = sorted.Sum(v => v.Count);
                // Shows the three most frequent values, each cut to 24 characters. A 30-character
                // value becomes its first 23 characters plus "...".
                r.SampleText = string.Join(" | ", sorted.Take(3).Select(v => Truncate(v.Value, 24)));
                r.ValuesCounted = true;
            }
        }

        /// <summary>
        /// Every parameter of every element that has a category is checked against the rows. The
        /// matching row is then updated in place with blank counts, value counts and sample ids.
        /// </summary>
        private void CountPass(Document doc, FilteredElementCollector collector,
                               Dictionary<string, ProjectParameterRow> byName,
                               Dictionary<string, Dictionary<string, ParamValueTallyRow>> talliesByName,
                               System.Action<string> progress, string passLabel)
        {
            int processed = 0;
            foreach (Element e in collector)
            {
                try
                {
                    if (e == null) continue;
                    Category cat;
                    // Elements with no category, or whose category throws, are skipped entirely.
                    // They count as neither blank nor valued.
                    try { cat = e.Category; } catch { continue; }
                    if (cat == null) continue;

                    foreach (Parameter p in e.Parameters)
                    {
                        try
                        {
                            Definition def = p != null ? p.Definition : null;
                            if (def == null) continue;

                            ProjectParameterRow row;
                            // The match is by name only, so any parameter on the element with the
                            // same name (ignoring case) is counted against the row.
                            if (!byName.TryGetValue(def.Name, out row)) continue;   // not a project binding

                            string value = FormatParameterValue(p);
                            // A parameter with no value, or one that formats to whitespace, adds
                            // one to ElementsBlank for each occurrence.
                            if (string.IsNullOrWhiteSpace(value))
                            {
                                row.ElementsBlank++;
                                continue;
                            }

                            var tallies = talliesByName[row.Name];
                            ParamValueTallyRow tally;
                            if (!tallies.TryGetValue(value, out tally))
                            {
                                if (tallies.Count >= MaxValueTallies) continue;   // too many distinct values
                                tally = new ParamValueTallyRow { Value = value };
                                tallies[value] = tally;
                            }
                            tally.Count++;
                            if (tally.SampleIds.Count < MaxSampleIds) tally.SampleIds.Add(e.Id);
                        }
                        catch { }
                    }
                }
                catch { continue; }

                // Only elements that get past the category checks are counted here. A progress
                // message is sent at every 2000th such element, for example at 2000 and 4000.
                if (progress != null && (++processed % 2000) == 0)
                    progress($"Scanning {passLabel} - {processed} elements...");
            }
        }

        /// <summary>
        /// Render a parameter's current value as a display string: Revit's
        /// formatted value string where there is one, otherwise the raw value.
        /// </summary>
        public static string FormatParameterValue(Parameter p)
        {
            try
            {
                // A parameter with no value, a null parameter or an unknown storage type all give
                // "", which callers treat as blank.
                if (p == null || !p.HasValue) return "";
                switch (p.StorageType)
                {
                    case StorageType.String:
                        return (p.AsString() ?? "").Trim();
                    case StorageType.Integer:
                    {
                        // AsValueString gives Revit's display text for the integer; the plain
                        // integer is used only when there is no such text.
                        string vs = p.AsValueString();
                        if (!string.IsNullOrWhiteSpace(vs)) return vs.Trim();
                        return p.StorageType == StorageType.Integer ? p.AsInteger().ToString() : p.AsDouble().ToString("G17");
                    }
                    case StorageType.Double:
                    {
                        string vs = p.AsValueString();
                        if (!string.IsNullOrWhiteSpace(vs)) return vs.Trim();
                        // Without display text, the raw stored double is written with G17 so that
                        // it keeps full precision.
                        return p.AsDouble().ToString("G17");
                    }
                    case StorageType.ElementId:
                    {
                        ElementId id = p.AsElementId();
                        // An unset or invalid element reference is treated as blank instead of
                        // being shown as an id.
                        if (id == null || id.IntegerValue == ElementId.InvalidElementId.IntegerValue) return "";
                        string vs = p.AsValueString();
                        return !string.IsNullOrWhiteSpace(vs) ? vs.Trim() : id.ToString();
                    }
                    default:
                        return "";
                }
            }
            catch { return ""; }
        }

        private static string Truncate(string t, int max)
        {
            if (string.IsNullOrEmpty(t)) return "";
            // A long string is cut to max - 1 characters plus "...". For max 24, a 30-character
            // string becomes 23 characters plus "...", 26 in all.
            return t.Length <= max ? t : t.Substring(0, max - 1) + "...";
        }

        // ------------------------------------------------------------------
        // Purge
        // ------------------------------------------------------------------
        public class PurgeResult
        {
            /// <summary>
            /// RemovedCount matches the names added to Notices. FailedCount counts the
            /// per-definition failures reported in Messages. Messages also carries the early-exit
            /// reasons.
            /// </summary>
            public int RemovedCount { get; set; }
            public int FailedCount { get; set; }
            public List<string> Messages { get; } = new List<string>();
            public List<string> Notices { get; } = new List<string>();
        }

        /// <summary>
        /// Remove the selected parameter bindings from the project via
        /// doc.ParameterBindings.
        ///
        /// The matching LIVE definitions are first collected into a plain List
        /// with a fully-exhausted iterator, then removed in a second pass with
        /// no iterator alive. Each Remove() is wrapped so one failure never
        /// aborts the rest of the batch.
        /// </summary>
        public PurgeResult RemoveParameterBindings(Document doc, IEnumerable<ProjectParameterRow> rows)
        {
            PurgeResult res = new PurgeResult();
            if (doc == null) return res;

            // Names selected for purge (a null row list counts as empty).
            HashSet<string> selected = new HashSet<string>(
                (rows ?? Enumerable.Empty<ProjectParameterRow>()).Select(r => r.Name), System.StringComparer.OrdinalIgnoreCase);
            // With nothing selected, the method returns an empty result with no message and no
            // transaction.
            if (selected.Count == 0) return res;

            // PASS 1 (read only): snapshot the matching LIVE definitions while the
            // ParameterBindings iterator is alive. Do NOT call Remove here.
            List<Definition> toRemove = new List<Definition>();
            try
            {
                DefinitionBindingMapIterator iter = doc.ParameterBindings.ForwardIterator();
                iter.Reset();
                while (iter.MoveNext())
                {
                    Definition def = iter.Key;
                    // Every binding whose name matches a selected name, ignoring case, is queued
                    // for removal.
                    if (def != null && selected.Contains(def.Name))
                        toRemove.Add(def);
                }
            }
            catch (System.Exception ex)
            {
                // If enumeration fails, the method returns before any transaction is opened, so
                // nothing is removed.
                res.Messages.Add("Could not enumerate project parameters: " + ex.Message);
                return res;
            }

            if (toRemove.Count == 0)
            {
                res.Messages.Add("No project parameters matched the selected names.");
                return res;
            }

            // PASS 2 (write only): no iterator is open while removing.
            using (Transaction t = new Transaction(doc, "Architectural SWiFT: Purge Project Parameters"))
            {
                // All removals share one transaction, which is committed even when some removals
                // fail, so the ones that succeeded are kept.
                t.Start();
                foreach (Definition def in toRemove)
                {
                    try
                    {
                        // When Remove returns false, the definition counts as failed with its own
                        // message, and the remaining definitions are still processed.
                        if (doc.ParameterBindings.Remove(def))
                        {
                            res.RemovedCount++;
                            res.Notices.Add(def.Name);
                        }
                        else
                        {
                            res.FailedCount++;
                            res.Messages.Add(def.Name + ": binding not found in live document.");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        res.FailedCount++;
                        res.Messages.Add(def.Name + ": " + ex.Message);
                    }
                }
                t.Commit();
            }
            return res;
        }

        public enum SortOrder
        {
            /// <summary>
            /// The numeric values are set explicitly, so code that stores them as integers keeps
            /// its meaning if the members are reordered.
            /// </summary>
            Ascending = 0,
            Descending = 1,
        }
    }
}
