/*
 * Gathers, for one level of a Revit document, the ids of elements tied to it, the views placed on
 * it and the inserts hosted in its walls, and turns them into a text report. Collect makes one
 * pass over every non-type element. It tests two parameter lists through ElementMatchesLevel and
 * tallies category names with AddToCount. It then scans the non-template views, and finally asks
 * each queued host wall for its inserts. All ids land in an ElementGroupResult, whose TotalCount,
 * GetAllIds and ToReport read the lists afterwards. The two static parameter arrays are read-only
 * lookup tables shared by every call.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Resources;
using ElementPlacement;

namespace Alignment
{
    /// <summary>
    /// Recapituleaza elementele, view-urile si inserturile asociate unui level.
    ///
    /// Pe Wall-urile gasite apelam FindInserts(true,false,true,true) si
    /// adaugam usi/ferestre/panouri prinse de perete.
    /// </summary>
    public sealed class ElementGrouper
    {
        // Parametrii prin care un element host-owned isi indica level-ul.
        private static readonly BuiltInParameter[] levelParamsHostOwned = new[]
        {
            BuiltInParameter.WALL_BASE_CONSTRAINT,
            BuiltInParameter.FLOOR_HOST_LEVELID,
            BuiltInParameter.ROOF_CONSTRAINT_LEVEL_PARAM,
            BuiltInParameter.CEILING_CONSTRAINT_LEVEL_PARAM,
            BuiltInParameter.STAIRS_BASE_LEVEL_PARAM,
            BuiltInParameter.RAILING_BASE_LEVEL_PARAM,
            BuiltInParameter.RAILING_TOP_LEVEL_PARAM,
            BuiltInParameter.RUNNING_STAIR_BASE_LEVEL_PARAM,
        };

        // Pentru elementele non-host (generic) folosim PARAM ca schedule-level.
        private static readonly BuiltInParameter[] levelParamsGeneric = new[]
        {
            BuiltInParameter.SCHEDULE_LEVEL_PARAM,
            BuiltInParameter.FAMILY_LEVEL_PARAM,
        };

        public sealed class ElementGroupResult
        {
            /// <summary>
            /// Collect always overwrites this default through its object initializer, using
            /// levelName or a fallback string when that is null or empty.
            /// </summary>
            public string Title = StringTable.cv();
            /// <summary>Elementele host-owned cu level-ul acesta.</summary>
            public readonly List<ElementId> Walls = new List<ElementId>();
            /// <summary>Elementele generic cu level-ul acesta.</summary>
            public readonly List<ElementId> Floors = new List<ElementId>();
            /// <summary>Viewurile asociate levelului.</summary>
            public readonly List<ElementId> Views = new List<ElementId>();
            /// <summary>Inserturile (usi/ferestre/panouri) prinse in walls host-owned.</summary>
            public readonly List<ElementId> Inserts = new List<ElementId>();

            /// <summary>
            /// Counts elements in Walls per Category.Name, so the values here sum to Walls.Count;
            /// an empty name is counted under a fallback key.
            /// </summary>
            public readonly Dictionary<string, int> WallCategories =
                new Dictionary<string, int>();

            /// <summary>
            /// Same tally for the elements in Floors, filled in the same step as that list.
            /// </summary>
            public readonly Dictionary<string, int> FloorCategories =
                new Dictionary<string, int>();

            public int TotalCount
            {
                // Inserts never share an id with Walls or Floors, because step 3 skips those ids.
                get { return Walls.Count + Floors.Count + Views.Count + Inserts.Count; }
            }

            /// <summary>
            /// Returns a new list in the order Walls, Floors, Views, Inserts, so changing it does
            /// not touch the result's own lists.
            /// </summary>
            public List<ElementId> GetAllIds()
            {
                var all = new List<ElementId>();
                all.AddRange(Walls);
                all.AddRange(Floors);
                all.AddRange(Views);
                all.AddRange(Inserts);
                return all;
            }

            public string ToReport()
            {
                var sb = new System.Text.StringBuilder();

                // With nothing collected, the report is only a heading with the title and one
                // message line, and no sections follow.
                if (TotalCount == 0)
                {
                    sb.AppendLine(StringTable.GetCachedString4449() + Title + StringTable.StringAt434());
                    sb.AppendLine();
                    sb.AppendLine(StringTable.GetCachedString4450());
                    return sb.ToString().TrimEnd();
                }

                sb.AppendLine(TotalCount + StringTable.GetCachedString4451() + Title + StringTable.StringAt434());
                sb.AppendLine();

                if (Walls.Count > 0)
                {
                    sb.AppendLine(StringTable.GetCachedString4452() + Walls.Count);
                    // Prints at most the 12 largest categories, biggest count first; ties keep the
                    // dictionary's enumeration order because OrderByDescending is stable.
                    foreach (var kv in WallCategories.OrderByDescending(kv => kv.Value).Take(12))
                        sb.AppendLine(StringTable.CachedString1176() + kv.Value + StringTable.CachedString784() + kv.Key);

                    // For example, 15 wall categories print 12 category lines and then one line
                    // reporting the remaining 3.
                    if (WallCategories.Count > 12)
                        sb.AppendLine(StringTable.GetCachedString4453() + (WallCategories.Count - 12) + StringTable.GetCachedString4454());

                    sb.AppendLine(StringTable.GetCachedString4455());
                    sb.AppendLine();
                }

                if (Floors.Count > 0)
                {
                    sb.AppendLine(StringTable.GetCachedString4456() + Floors.Count);
                    // The floor section uses the same 12-line cap but has no line for the
                    // categories left out.
                    foreach (var kv in FloorCategories.OrderByDescending(kv => kv.Value).Take(12))
                        sb.AppendLine(StringTable.CachedString1176() + kv.Value + StringTable.CachedString784() + kv.Key);
                    sb.AppendLine(StringTable.GetCachedString4457());
                    sb.AppendLine(StringTable.GetCachedString4458());
                    sb.AppendLine(StringTable.GetCachedString4459());
                    sb.AppendLine();
                }

                if (Views.Count > 0)
                {
                    sb.AppendLine(StringTable.GetCachedString4460() + Views.Count);
                    sb.AppendLine(StringTable.GetCachedString4461());
                    sb.AppendLine();
                }

                if (Inserts.Count > 0)
                {
                    sb.AppendLine(StringTable.GetCachedString4462() + Inserts.Count);
                    sb.AppendLine(StringTable.GetCachedString4463());
                    sb.AppendLine();
                }

                sb.AppendLine(StringTable.GetCachedString4464());
                // TrimEnd drops the trailing newline, so the text ends on the closing line.
                return sb.ToString().TrimEnd();
            }
        }

        public ElementGroupResult Collect(Document doc, ElementId levelId, string levelName)
        {
            var result = new ElementGroupResult
            {
                Title = string.IsNullOrEmpty(levelName) ? StringTable.CachedString1878() : levelName
            };

            // With no document or no valid level, the result keeps only its title and TotalCount
            // is 0, so ToReport prints the empty-level message.
            if (doc == null || levelId == null || levelId == ElementId.InvalidElementId)
                return result;

            // Ids are compared as the long values returned by ElementSelection.ToIdValue, not as
            // ElementId objects.
            long levelIdValue = ElementSelection.ToIdValue(levelId);
            // Collects the hosts that step 3 will ask for inserts; it is filled only from the
            // Walls branch.
            var wallsForInserts = new List<ElementId>();

            // 1) Colectam toate elementele host-owned si generic-model
            // a caror base constraint / host level / schedule level = levelId
            var all = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType();

            foreach (var el in all)
            {
                // Link instances are left out even when their parameters would match the level.
                if (el == null || el is RevitLinkInstance)
                    continue;

                string cat;
                // Elements without a category, or whose category throws on access, are skipped
                // before any level test and are never counted.
                try
                {
                    if (el.Category == null)
                        continue;
                    cat = el.Category.Name;
                }
                catch
                {
                    continue;
                }

                // The host-owned list holds none of the generic parameters, so an element that
                // names its level only through them lands in Floors.
                bool isHostOwned = ElementMatchesLevel(el, levelParamsHostOwned, levelIdValue);

                if (isHostOwned)
                {
                    result.Walls.Add(el.Id);
                    AddToCount(result.WallCategories, cat);

                    // Only these host classes are queued for the insert lookup; other elements in
                    // the Walls list, such as stairs or railings, are not.
                    if (el is Wall || el is Floor || el is Ceiling || el is RoofBase)
                    {
                        wallsForInserts.Add(el.Id);
                    }
                }
                else if (ElementMatchesLevel(el, levelParamsGeneric, levelIdValue))
                {
                    result.Floors.Add(el.Id);
                    AddToCount(result.FloorCategories, cat);
                }
            }

            // 2) Viewurile levelului
            foreach (var el in new FilteredElementCollector(doc).OfClass(typeof(View)))
            {
                var v = el as View;
                // View templates are excluded before their LevelId is read.
                if (v == null || v.IsTemplate)
                    continue;

                try
                {
                    // A view whose LevelId or id conversion throws is skipped silently by the
                    // empty catch.
                    if (v.LevelId != null && ElementSelection.ToIdValue(v.LevelId) == levelIdValue)
                        result.Views.Add(v.Id);
                }
                catch { }
            }

            // 3) Inserturile prinse de host-owned walls (usi/ferestre/panouri)
            var seen = new HashSet<long>(result.Walls.Concat(result.Floors).Select(ElementSelection.ToIdValue));

            // The set is seeded with the Walls and Floors ids, so an insert already counted there
            // is not added again. Inserts shared by several walls are added only once.
            foreach (var wid in wallsForInserts)
            {
                // Because of the as Wall cast, only queued ids that are walls get searched; any
                // other queued host is passed over.
                var wall = doc.GetElement(wid) as Wall;
                if (wall == null)
                    continue;

                ICollection<ElementId> inserts;
                try
                {
                    // Per the Revit API, the flags request rectangular openings, no shadows,
                    // embedded walls and shared embedded inserts; a wall that throws here
                    // contributes nothing.
                    inserts = wall.FindInserts(true, false, true, true);
                }
                catch
                {
                    continue;
                }

                if (inserts == null) continue;
                foreach (var iid in inserts)
                    if (seen.Add(ElementSelection.ToIdValue(iid)))
                        result.Inserts.Add(iid);
            }

            return result;
        }

        /// <summary>
        /// Verifica daca elementiul are un parametru cu ElementId care coincide cu levelId-ul.
        /// </summary>
        private static bool ElementMatchesLevel(Element el,
                                                BuiltInParameter[] params_,
                                                long levelIdValue)
        {
            // Checks the parameters in array order and returns true on the first ElementId-valued
            // one equal to the level. A missing, non-ElementId or throwing parameter just moves on
            // to the next.
            foreach (var param in params_)
            {
                try
                {
                    Parameter p = el.get_Parameter(param);
                    if (p == null)
                        continue;

                    if (p.StorageType != StorageType.ElementId)
                        continue;

                    ElementId v = p.AsElementId();
                    if (v != null && ElementSelection.ToIdValue(v) == levelIdValue)
                        return true;
                }
                catch
                {
                    // silent – skip
                }
            }
            // Returns false when no listed parameter matches, which includes an empty array.
            return false;
        }

        private static void AddToCount(Dictionary<string, int> dict, string cat)
        {
            // Null or empty category names all share one fallback key.
            if (string.IsNullOrEmpty(cat))
                cat = StringTable.CachedString1879();

            int cur;
            // For example, the first Doors element stores 1, and a second one raises it to 2.
            dict[cat] = dict.TryGetValue(cat, out cur) ? cur + 1 : 1;
        }
    }
}
