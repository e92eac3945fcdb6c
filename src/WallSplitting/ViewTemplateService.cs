/*
 * Builds a table of the document's view templates and renames views inside one transaction.
 * GetTemplateRows walks every View element twice. The first pass goes over ordinary views to count
 * the users of each template id and collect their scales. The second pass goes over the templates,
 * where ResolveScale takes the scale text from the template itself or from the views using it.
 * RenameViews applies name changes and retries the failed ones after parking them on temporary
 * names, then returns the rename count and per-item messages. MatchFirstCandidate is a standalone
 * helper that finds the first candidate appearing as a separated token in a name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PELBEZA.Models;

namespace WallSplitting
{
    public class ViewTemplateService
    {
        public System.Collections.Generic.List<PELBEZA.Models.ViewTemplateRow> GetTemplateRows(Autodesk.Revit.DB.Document doc)
        {
            System.Collections.Generic.List<PELBEZA.Models.ViewTemplateRow> rows = new System.Collections.Generic.List<PELBEZA.Models.ViewTemplateRow>();
            if (doc == null) return rows;
            // One list holds templates and ordinary views alike. Both passes below reuse it, and
            // the second pass depends on the dictionaries the first pass fills.
            List<Autodesk.Revit.DB.View> views = (from Autodesk.Revit.DB.View v in new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View))
                        select v).ToList();
            Dictionary<long, int> usedByCount = new Dictionary<long, int>();
            Dictionary<long, List<int>> scalesByTemplate = new Dictionary<long, List<int>>();
            foreach (Autodesk.Revit.DB.View view in views)
            {
                try
                {
                    if (view.IsTemplate) continue;
                    // Views whose template id value is zero or negative are not counted against
                    // any template.
                    long templateId = global::ElementPlacement.ElementSelection.ToIdValue(view.ViewTemplateId);
                    if (templateId <= 0) continue;
                    int count;
                    // The use is counted before the scale check, so a view with no readable scale
                    // still adds to UsedBy. Example: two views on template 42 give UsedBy 2.
                    usedByCount[templateId] = usedByCount.TryGetValue(templateId, out count) ? count + 1 : 1;
                    int scale = ViewTemplateService.GetScale(view);
                    // GetScale returns 0 when reading the scale throws, so such views add no scale
                    // entry.
                    if (scale <= 0) continue;
                    List<int> scales;
                    if (!scalesByTemplate.TryGetValue(templateId, out scales))
                    {
                        scales = new List<int>();
                        scalesByTemplate[templateId] = scales;
                    }
                    scales.Add(scale);
                }
                catch { }
            }
            // An exception on one element only drops that row; the loop continues with the rest.
            foreach (Autodesk.Revit.DB.View template in views)
            {
                try
                {
                    if (!template.IsTemplate) continue;
                    long templateId = global::ElementPlacement.ElementSelection.ToIdValue(template.Id);
                    int usedBy;
                    // A template no view uses is absent from the dictionary, and TryGetValue then
                    // leaves usedBy at 0.
                    usedByCount.TryGetValue(templateId, out usedBy);
                    string scale;
                    string scaleSource;
                    ViewTemplateService.ResolveScale(template, templateId, scalesByTemplate, out scale, out scaleSource);
                    rows.Add(new PELBEZA.Models.ViewTemplateRow
                    {
                        ViewId = template.Id,
                        Name = ((Element)template).Name,
                        OriginalName = ((Element)template).Name,
                        ViewTypeName = ViewTemplateService.GetViewTypeName(template),
                        UsedBy = usedBy,
                        Scale = scale,
                        ScaleSource = scaleSource,
                    });
                }
                catch { }
            }
            // Rows are sorted by name ignoring case, so "a" and "B" come out as a, B.
            return rows.OrderBy((PELBEZA.Models.ViewTemplateRow r) => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string GetViewTypeName(Autodesk.Revit.DB.View view)
        {
            try
            {
                return view.ViewType.ToString();
            }
            catch
            {
                return "";
            }
        }

        private static int GetScale(Autodesk.Revit.DB.View view)
        {
            try
            {
                return view.Scale;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Picks the first rule that yields a scale: the template's own scale if the template
        /// controls it, then a single scale shared by its views, and otherwise a "mixed" list with
        /// an empty scale.
        /// </summary>
        private static void ResolveScale(Autodesk.Revit.DB.View template, long templateId, Dictionary<long, List<int>> scalesByTemplate, out string scale, out string scaleSource)
        {
            scale = "";
            scaleSource = "";
            bool templateControlsScale = false;
            try
            {
                var nonControlledIds = template.GetNonControlledTemplateParameterIds();
                // The template counts as controlling the scale when the list is null or does not
                // contain the parameter id value -1005150. If this check throws, the code falls
                // back to the views' scales.
                templateControlsScale = (nonControlledIds == null || !nonControlledIds.Any((ElementId parameterId) => global::ElementPlacement.ElementSelection.ToIdValue(parameterId) == -1005150L));
            }
            catch
            {
                templateControlsScale = false;
            }
            if (templateControlsScale)
            {
                int templateScale = ViewTemplateService.GetScale(template);
                // A controlled but unreadable template scale falls through to the views' scales
                // instead of returning empty.
                if (templateScale > 0)
                {
                    scale = ViewTemplateService.FormatScale(templateScale);
                    scaleSource = "View";
                    return;
                }
            }
            List<int> viewScales;
            if (!scalesByTemplate.TryGetValue(templateId, out viewScales) || viewScales.Count == 0)
            {
                // An empty source means the template controls the scale but gave no value. "(no
                // scale rule)" means it does not control the scale and no view supplied one.
                scaleSource = templateControlsScale ? "" : "(no scale rule)";
                return;
            }
            List<int> distinctScales = (from int r in viewScales.Distinct<int>()
                                        select r).ToList();
            if (distinctScales.Count == 1)
            {
                scale = ViewTemplateService.FormatScale(distinctScales[0]);
                scaleSource = "Views using this";
                return;
            }
            // Example: views at 50, 100 and 50 give scale "" and source "mixed (1:50/1:100)",
            // sorted ascending.
            scaleSource = "mixed (" + string.Join("/", (from int r in distinctScales
                                                       orderby r
                                                       select r).Select(ViewTemplateService.FormatScale)) + ")";
        }

        private static string FormatScale(int scale)
        {
            if (scale > 0)
            {
                return "1:" + scale;
            }
            return "";
        }

        /// <summary>
        /// Returns the trimmed text of the first candidate found in the name as a whole token, or
        /// "" when the name is blank, candidates is null, or nothing matches.
        /// </summary>
        public static string MatchFirstCandidate(string name, IEnumerable<string> candidates)
        {
            if (string.IsNullOrWhiteSpace(name) || candidates == null)
            {
                return "";
            }
            foreach (string candidate in candidates)
            {
                // The token must be bounded by the start or end of the name, or by an underscore,
                // space or hyphen, and is matched ignoring case. Escape makes characters like "."
                // literal. Example: "Plan" matches "A1_Plan-Arch" but not "Planning".
                if (!string.IsNullOrWhiteSpace(candidate) && System.Text.RegularExpressions.Regex.IsMatch(name, "(^|[_ \\-])" + System.Text.RegularExpressions.Regex.Escape(candidate.Trim()) + "($|[_ \\-])", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    return candidate.Trim();
                }
            }
            return "";
        }

        public System.ValueTuple<int, System.Collections.Generic.List<string>> RenameViews(Autodesk.Revit.DB.Document doc, System.Collections.Generic.List<System.ValueTuple<Autodesk.Revit.DB.ElementId, string>> changes)
        {
            int renamed = 0;
            System.Collections.Generic.List<string> messages = new System.Collections.Generic.List<string>();
            // With nothing to do, no transaction is opened and (0, empty list) is returned.
            if (doc == null || changes == null || changes.Count == 0) return new System.ValueTuple<int, System.Collections.Generic.List<string>>(0, messages);

            using (Autodesk.Revit.DB.Transaction transaction = new Autodesk.Revit.DB.Transaction(doc, "PELBEZA.seal: rename view templates"))
            {
                transaction.Start();
                System.Collections.Generic.List<System.ValueTuple<Autodesk.Revit.DB.View, string, string>> pending = new System.Collections.Generic.List<System.ValueTuple<Autodesk.Revit.DB.View, string, string>>();
                foreach (System.ValueTuple<Autodesk.Revit.DB.ElementId, string> change in changes)
                {
                    Autodesk.Revit.DB.ElementId id = change.Item1;
                    string newName = change.Item2;
                    Autodesk.Revit.DB.View view = null;
                    // A lookup that throws is treated the same as an id that is not a view.
                    try { view = doc.GetElement(id) as Autodesk.Revit.DB.View; } catch { }
                    if (view == null)
                    {
                        messages.Add("Skipped an element that is no longer a view template.");
                    }
                    else
                    {
                        string oldName = ((Autodesk.Revit.DB.Element)view).Name;
                        // The comparison is ordinal, so a case-only change such as "plan" to
                        // "Plan" is still applied.
                        if (string.Equals(oldName, newName, StringComparison.Ordinal))
                        {
                            continue;
                        }
                        try
                        {
                            ((Autodesk.Revit.DB.Element)view).Name = newName;
                            renamed++;
                        }
                        catch
                        {
                            // A failed rename keeps the view, target name and old name for a
                            // second attempt. Example: swapping "A" and "B" fails both ways at
                            // first because each target is still taken.
                            pending.Add((view, newName, oldName));
                        }
                    }
                }
                List<System.ValueTuple<Autodesk.Revit.DB.View, string, string>> freed = new List<System.ValueTuple<Autodesk.Revit.DB.View, string, string>>();
                foreach (System.ValueTuple<Autodesk.Revit.DB.View, string, string> entry in pending)
                {
                    // Each failed view first takes a temporary name of "__PELBEZA_TMP_" plus 8 hex
                    // digits, which releases its old name for another entry in the same batch.
                    try
                    {
                        ((Autodesk.Revit.DB.Element)entry.Item1).Name = "__PELBEZA_TMP_" + global::System.Guid.NewGuid().ToString("N").Substring(0, 8);
                        freed.Add(entry);
                    }
                    catch
                    {
                        messages.Add("Could not free the name '" + entry.Item3 + "' (needed by another tie in this apply); '" + entry.Item2 + "' was skipped.");
                    }
                }
                // Now that every pending view sits on a temporary name, the swapped targets are
                // free. In the example, A becomes B and B becomes A here.
                foreach (System.ValueTuple<Autodesk.Revit.DB.View, string, string> entry in freed)
                {
                    try
                    {
                        ((Autodesk.Revit.DB.Element)entry.Item1).Name = entry.Item2;
                        renamed++;
                    }
                    catch (System.Exception ex)
                    {
                        string restoredName;
                        try
                        {
                            ((Autodesk.Revit.DB.Element)entry.Item1).Name = entry.Item3;
                            restoredName = entry.Item3;
                        }
                        catch
                        {
                            // If even the old name cannot be restored, the message reports
                            // whatever name the view now has, which can be the temporary one.
                            restoredName = ((Autodesk.Revit.DB.Element)entry.Item1).Name;
                        }
                        messages.Add("'" + entry.Item3 + "' -> '" + entry.Item2 + "' could not be applied (" + ViewTemplateService.FirstLine(ex.Message) + "), restored to '" + restoredName + "'.");
                    }
                }
                // The transaction is committed even when some entries failed, so successful
                // renames persist and failures appear only in messages.
                transaction.Commit();
            }
            return new System.ValueTuple<int, System.Collections.Generic.List<string>>(renamed, messages);
        }

        /// <summary>
        /// Returns the trimmed text before the first CR or LF. Example: "Name in use\r\nDetails"
        /// gives "Name in use"; null or empty gives "".
        /// </summary>
        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            int breakAt = text.IndexOfAny(new char[]
            {
                '\r',
                '\n'
            });
            return ((breakAt < 0) ? text : text.Substring(0, breakAt)).Trim();
        }
    }
}
