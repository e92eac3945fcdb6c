using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PELBEZA.Models;

namespace WallSplitting
{
    public class ViewTemplateService
    {
        public System.Collections.Generic.List<PELBEZA.Models.ViewTemplateRow> GetTemplateRows(Autodesk.Revit.DB.Document aa)
        {
            System.Collections.Generic.List<PELBEZA.Models.ViewTemplateRow> ab = new System.Collections.Generic.List<PELBEZA.Models.ViewTemplateRow>();
            if (aa == null) return ab;
            List<Autodesk.Revit.DB.View> ac = (from Autodesk.Revit.DB.View v in new FilteredElementCollector(aa).OfClass(typeof(Autodesk.Revit.DB.View))
                        select v).ToList();
            Dictionary<long, int> ad = new Dictionary<long, int>();
            Dictionary<long, List<int>> ae = new Dictionary<long, List<int>>();
            foreach (Autodesk.Revit.DB.View ag in ac)
            {
                try
                {
                    if (ag.IsTemplate) continue;
                    long ah = global::ElementPlacement.ElementSelection.ToIdValue(ag.ViewTemplateId);
                    // Non-positive ids are skipped, so views without a template are not counted.
                    if (ah <= 0) continue;
                    int ai;
                    // Counted before the scale check, so views without a readable scale still add
                    // to UsedBy.
                    ad[ah] = ad.TryGetValue(ah, out ai) ? ai + 1 : 1;
                    int aj = ViewTemplateService.GetScale(ag);
                    if (aj <= 0) continue;
                    List<int> ak;
                    if (!ae.TryGetValue(ah, out ak))
                    {
                        ak = new List<int>();
                        ae[ah] = ak;
                    }
                    ak.Add(aj);
                }
                catch { }
            }
            // Runs after the first loop, because every template row needs the complete usage
            // counts and scales.
            foreach (Autodesk.Revit.DB.View al in ac)
            {
                try
                {
                    if (!al.IsTemplate) continue;
                    long am = global::ElementPlacement.ElementSelection.ToIdValue(al.Id);
                    int an;
                    // Templates that no view uses keep the default count of 0.
                    ad.TryGetValue(am, out an);
                    string ao;
                    string ap;
                    ViewTemplateService.ResolveScale(al, am, ae, out ao, out ap);
                    ab.Add(new PELBEZA.Models.ViewTemplateRow
                    {
                        ViewId = al.Id,
                        Name = ((Element)al).Name,
                        OriginalName = ((Element)al).Name,
                        ViewTypeName = ViewTemplateService.GetViewTypeName(al),
                        UsedBy = an,
                        Scale = ao,
                        ScaleSource = ap,
                    });
                }
                catch { }
            }
            return ab.OrderBy((PELBEZA.Models.ViewTemplateRow r) => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string GetViewTypeName(Autodesk.Revit.DB.View aa)
        {
            try
            {
                return aa.ViewType.ToString();
            }
            catch
            {
                return "";
            }
        }

        private static int GetScale(Autodesk.Revit.DB.View aa)
        {
            try
            {
                return aa.Scale;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Prefers the template's own scale when it controls scale; otherwise uses the scales of
        /// the views assigned to it. For example, views at 100, 50 and 100 give an empty Scale and
        /// the source "mixed (1:50/1:100)".
        /// </summary>
        private static void ResolveScale(Autodesk.Revit.DB.View aa, long ab, Dictionary<long, List<int>> ac, out string ad, out string ae)
        {
            ad = "";
            ae = "";
            bool af = false;
            try
            {
                var ag = aa.GetNonControlledTemplateParameterIds();
                // Scale is taken from the template only when id -1005150 is absent from its
                // non-controlled list, or the list is null; an exception falls back to the views.
                af = (ag == null || !ag.Any((ElementId ah) => global::ElementPlacement.ElementSelection.ToIdValue(ah) == -1005150L));
            }
            catch
            {
                af = false;
            }
            if (af)
            {
                int ai = ViewTemplateService.GetScale(aa);
                if (ai > 0)
                {
                    ad = ViewTemplateService.FormatScale(ai);
                    ae = "View";
                    return;
                }
            }
            List<int> aj;
            if (!ac.TryGetValue(ab, out aj) || aj.Count == 0)
            {
                // Stays empty when the template controls scale but has no positive scale and no
                // views; otherwise reports "(no scale rule)".
                ae = af ? "" : "(no scale rule)";
                return;
            }
            List<int> ak = (from int r in aj.Distinct<int>()
                            select r).ToList();
            if (ak.Count == 1)
            {
                ad = ViewTemplateService.FormatScale(ak[0]);
                ae = "Views using this";
                return;
            }
            ae = "mixed (" + string.Join("/", (from int r in ak
                                              orderby r
                                              select r).Select(ViewTemplateService.FormatScale)) + ")";
        }

        private static string FormatScale(int aa)
        {
            if (aa > 0)
            {
                return "1:" + aa;
            }
            return "";
        }

        public static string MatchFirstCandidate(string aa, IEnumerable<string> ab)
        {
            if (string.IsNullOrWhiteSpace(aa) || ab == null)
            {
                return "";
            }
            foreach (string ad in ab)
            {
                // The candidate must be a whole token, bounded by the start or end of the name, an
                // underscore, a space or a hyphen, compared ignoring case. "A_FLOOR PLAN" matches
                // "floor" but "FLOORS" would not. The first match in order wins.
                if (!string.IsNullOrWhiteSpace(ad) && System.Text.RegularExpressions.Regex.IsMatch(aa, "(^|[_ \\-])" + System.Text.RegularExpressions.Regex.Escape(ad.Trim()) + "($|[_ \\-])", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    return ad.Trim();
                }
            }
            return "";
        }

        public System.ValueTuple<int, System.Collections.Generic.List<string>> RenameViews(Autodesk.Revit.DB.Document aa, System.Collections.Generic.List<System.ValueTuple<Autodesk.Revit.DB.ElementId, string>> changes)
        {
            int ab = 0;
            System.Collections.Generic.List<string> ac = new System.Collections.Generic.List<string>();
            if (aa == null || changes == null || changes.Count == 0) return new System.ValueTuple<int, System.Collections.Generic.List<string>>(0, ac);

            using (Autodesk.Revit.DB.Transaction ad = new Autodesk.Revit.DB.Transaction(aa, "PELBEZA.seal: rename view templates"))
            {
                ad.Start();
                System.Collections.Generic.List<System.ValueTuple<Autodesk.Revit.DB.View, string, string>> ae = new System.Collections.Generic.List<System.ValueTuple<Autodesk.Revit.DB.View, string, string>>();
                foreach (System.ValueTuple<Autodesk.Revit.DB.ElementId, string> ar in changes)
                {
                    Autodesk.Revit.DB.ElementId ah = ar.Item1;
                    string ai = ar.Item2;
                    Autodesk.Revit.DB.View aj = null;
                    try { aj = aa.GetElement(ah) as Autodesk.Revit.DB.View; } catch { }
                    if (aj == null)
                    {
                        // Covers both ids that no longer resolve and elements that are not views.
                        ac.Add("Skipped an element that is no longer a view template.");
                    }
                    else
                    {
                        string ak = ((Autodesk.Revit.DB.Element)aj).Name;
                        // Names that are already identical (case-sensitive) are neither renamed
                        // nor counted.
                        if (string.Equals(ak, ai, StringComparison.Ordinal))
                        {
                            continue;
                        }
                        try
                        {
                            ((Autodesk.Revit.DB.Element)aj).Name = ai;
                            ab++;
                        }
                        catch
                        {
                            ae.Add((aj, ai, ak));
                        }
                    }
                }
                // Renames that failed in the first pass are retried only after every other rename
                // has been applied, so a swap such as A to B and B to A can succeed once one name
                // is freed.
                List<System.ValueTuple<Autodesk.Revit.DB.View, string, string>> af = new List<System.ValueTuple<Autodesk.Revit.DB.View, string, string>>();
                foreach (System.ValueTuple<Autodesk.Revit.DB.View, string, string> am in ae)
                {
                    // Each failed view first takes a temporary name of "__PELBEZA_TMP_" plus 8 hex
                    // digits, which releases its old name for another entry in the same batch.
                    try
                    {
                        ((Autodesk.Revit.DB.Element)am.Item1).Name = "__PELBEZA_TMP_" + global::System.Guid.NewGuid().ToString("N").Substring(0, 8);
                        af.Add(am);
                    }
                    catch
                    {
                        ac.Add("Could not free the name '" + am.Item3 + "' (needed by another tie in this apply); '" + am.Item2 + "' was skipped.");
                    }
                }
                // If the final rename still fails, the old name is put back; if that also fails,
                // the report gives whatever name the view now has, which may be the temporary one.
                foreach (System.ValueTuple<Autodesk.Revit.DB.View, string, string> ao in af)
                {
                    try
                    {
                        ((Autodesk.Revit.DB.Element)ao.Item1).Name = ao.Item2;
                        ab++;
                    }
                    catch (System.Exception ap)
                    {
                        string aq;
                        try
                        {
                            ((Autodesk.Revit.DB.Element)ao.Item1).Name = ao.Item3;
                            aq = ao.Item3;
                        }
                        catch
                        {
                            aq = ((Autodesk.Revit.DB.Element)ao.Item1).Name;
                        }
                        ac.Add("'" + ao.Item3 + "' -> '" + ao.Item2 + "' could not be applied (" + ViewTemplateService.FirstLine(ap.Message) + "), restored to '" + aq + "'.");
                    }
                }
                // Commits even when entries were skipped, so applied renames are kept and skipped
                // ones only appear in the returned messages.
                ad.Commit();
            }
            return new System.ValueTuple<int, System.Collections.Generic.List<string>>(ab, ac);
        }

        private static string FirstLine(string aa)
        {
            if (string.IsNullOrEmpty(aa))
            {
                return "";
            }
            int ab = aa.IndexOfAny(new char[]
            {
                '\r',
                '\n'
            });
            return ((ab < 0) ? aa : aa.Substring(0, ab)).Trim();
        }
    }
}
