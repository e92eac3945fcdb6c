/*
 * Compares routing preferences of the MEP curve types used by the given elements in project2
 * against the same-named types in project1. CompareDocuments tallies instances per type, indexes
 * project1's MEPCurveType elements by name, and builds one TypeComparison per used type, most-used
 * first. For each type, ReadRules collects part names per rule group, and when a name match
 * exists, FindDifferences records one warning per group whose parts differ. Failures on single
 * elements are swallowed, while an exception outside those handlers sets ErrorMessage and keeps
 * the entries already built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;

namespace WallSplitting
{
    public static class RoutingComparison
    {
        /// <summary>
        /// Represents one rule group's name with the distinct part names its rules reference, in
        /// rule order.
        /// </summary>
        public sealed class RoutingRuleGroup
        {
            public string GroupType = "";
            public List<string> PartNames = new List<string>();

            public string PartSummary
            {
                // Joins the names with " | ", or gives "None" when the list is empty.
                get { return PartNames.Count > 0 ? string.Join(" | ", PartNames) : "None"; }
            }
        }

        /// <summary>
        /// Each used type gets one row. IsMatched is set only when project1 has a type of the same
        /// name, and only then are TargetRules and Warnings filled. SourceRules always come from
        /// project2.
        /// </summary>
        public sealed class TypeComparison
        {
            public string TypeName = "";
            public string CategoryName = "";
            public int InstanceCount;
            public bool IsMatched;
            public List<RoutingRuleGroup> TargetRules = new List<RoutingRuleGroup>();
            public List<RoutingRuleGroup> SourceRules = new List<RoutingRuleGroup>();
            public List<string> Warnings = new List<string>();
            public bool HasWarnings { get { return Warnings.Count > 0; } }
        }

        public sealed class ComparisonResult
        {
            public List<TypeComparison> Entries = new List<TypeComparison>();
            public string ErrorMessage;
            /// <summary>
            /// MatchedCount counts matched rows with warnings, and UnmatchedCount counts matched
            /// rows without them. For example, rows A (matched, 1 warning), B (matched, none) and C
            /// (not matched) give 1, 1 and 1.
            /// </summary>
            public int MatchedCount { get { return Entries.Count(r => r.IsMatched && r.HasWarnings); } }
            public int UnmatchedCount { get { return Entries.Count(r => r.IsMatched && !r.HasWarnings); } }
            public int MismatchedCount { get { return Entries.Count(r => !r.IsMatched); } }
            /// <summary>
            /// Sums InstanceCount only over rows that are matched and have warnings, the same set
            /// MatchedCount counts.
            /// </summary>
            public int TotalInstances { get { return Entries.Where(r => r.IsMatched && r.HasWarnings).Sum(r => r.InstanceCount); } }
            public string Summary
            {
                get
                {
                    if (Entries.Count == 0) return "No used pipe or duct types found in Project 1.";
                    // Reached only when every entry is matched and none has warnings.
                    if (MatchedCount == 0 && MismatchedCount == 0) return "Project 1 used pipe/duct types are present and matched in Project 2.";
                    // The message is built from StringTable pieces around MatchedCount and
                    // TotalInstances, both formatted with the same format string.
                    string format = StringTable.CachedString955();
                    return MatchedCount.ToString(format) + StringTable.GetCachedString4517() + StringTable.GetCachedString4518()
                        + TotalInstances.ToString(format) + StringTable.GetCachedString4519() + StringTable.GetCachedString4520();
                }
            }
        }

        /// <summary>
        /// If either document is null, or the id collection is null or empty, this returns an empty
        /// result with ErrorMessage left null.
        /// </summary>
        public static ComparisonResult CompareDocuments(Document project1, Document project2, ICollection<ElementId> ignoredElementIds)
        {
            var result = new ComparisonResult();
            if (project1 == null || project2 == null || ignoredElementIds == null || ignoredElementIds.Count == 0) return result;

            try
            {
                // Counts instances per type id. For example, three pipes, two of type X and one of
                // type Y, give {X:2, Y:1}. Elements that are not MEPCurve or have no valid type
                // are skipped, and a failing element is ignored.
                var usedTypeCounts = new Dictionary<ElementId, int>();
                foreach (ElementId id in ignoredElementIds)
                {
                    try
                    {
                        var element = project2.GetElement(id);
                        if (!(element is MEPCurve)) continue;
                        var typeId = element.GetTypeId();
                        if (typeId == null || typeId == ElementId.InvalidElementId) continue;
                        int n;
                        usedTypeCounts[typeId] = usedTypeCounts.TryGetValue(typeId, out n) ? n + 1 : 1;
                    }
                    catch { }
                }

                // When no MEP curves were found, Entries stays empty, so Summary reports that no
                // used types were found.
                if (usedTypeCounts.Count == 0) return result;

                // Keys are project1 type names, compared ignoring case. When two types share a
                // name, the first one collected is kept.
                var project2TypesByName = new Dictionary<string, MEPCurveType>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (MEPCurveType t in new FilteredElementCollector(project1).OfClass(typeof(MEPCurveType)).Cast<MEPCurveType>())
                    {
                        try { if (!project2TypesByName.ContainsKey(t.Name)) project2TypesByName[t.Name] = t; }
                        catch { }
                    }
                }
                catch { }

                // Ordering by instance count descending puts the most-used types first in Entries.
                foreach (var usage in usedTypeCounts.OrderByDescending(kv => kv.Value))
                {
                    MEPCurveType type;
                    try { type = project2.GetElement(usage.Key) as MEPCurveType; } catch { continue; }
                    if (type == null) continue;

                    var row = new TypeComparison { InstanceCount = usage.Value };
                    // If reading Name throws, TypeName stays "", and the name lookup below then
                    // uses "".
                    try { row.TypeName = type.Name ?? "â€"; } catch { }
                    try { row.CategoryName = type.Category != null ? type.Category.Name : "â€"; } catch { }
                    row.SourceRules = ReadRules(type, project2);

                    MEPCurveType type1;
                    // Matching is by name only. Rows with no match keep empty TargetRules and no
                    // warnings, so Summary counts them as mismatched.
                    if (project2TypesByName.TryGetValue(row.TypeName, out type1))
                    {
                        row.IsMatched = true;
                        row.TargetRules = ReadRules(type1, project1);
                        FindDifferences(row);
                    }

                    result.Entries.Add(row);
                }
            }
            catch (Exception ex)
            {
                // Rows added before the exception remain in Entries alongside the message.
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Lists the eleven group types ReadRules reads, and ReadRules emits its groups in this
        /// order.
        /// </summary>
        private static readonly RoutingPreferenceRuleGroupType[] RuleGroups =
        {
            RoutingPreferenceRuleGroupType.Segments,
            RoutingPreferenceRuleGroupType.Elbows,
            RoutingPreferenceRuleGroupType.Junctions,
            RoutingPreferenceRuleGroupType.Crosses,
            RoutingPreferenceRuleGroupType.Transitions,
            RoutingPreferenceRuleGroupType.Unions,
            RoutingPreferenceRuleGroupType.MechanicalJoints,
            RoutingPreferenceRuleGroupType.TransitionsRectangularToRound,
            RoutingPreferenceRuleGroupType.TransitionsRectangularToOval,
            RoutingPreferenceRuleGroupType.TransitionsOvalToRound,
            RoutingPreferenceRuleGroupType.Caps
        };

        /// <summary>
        /// Returns an empty list if the type has no routing preference manager or reading it
        /// throws. A group is kept only if at least one part name resolved.
        /// </summary>
        private static List<RoutingRuleGroup> ReadRules(MEPCurveType type, Document doc)
        {
            var groups = new List<RoutingRuleGroup>();
            RoutingPreferenceManager manager;
            try { manager = type.RoutingPreferenceManager; } catch { return groups; }
            if (manager == null) return groups;

            foreach (var groupType in RuleGroups)
            {
                int n;
                try { n = manager.GetNumberOfRules(groupType); } catch { continue; }
                if (n <= 0) continue;
                var group = new RoutingRuleGroup { GroupType = groupType.ToString() };

                for (int i = 0; i < n; i++)
                {
                    try
                    {
                        var rule = manager.GetRule(groupType, i);
                        if (rule == null) continue;
                        var partId = rule.MEPPartId;
                        // Rules without a part, such as ones with an invalid id, add nothing to
                        // the group.
                        if (partId == null || partId == ElementId.InvalidElementId) continue;
                        string fam = GetFamilyName(doc, partId);
                        // Duplicate names within a group are dropped by an ordinal Contains, so
                        // each group lists a name at most once.
                        if (!string.IsNullOrEmpty(fam) && !group.PartNames.Contains(fam)) group.PartNames.Add(fam);
                    }
                    catch { }
                }

                if (group.PartNames.Count > 0) groups.Add(group);
            }

            return groups;
        }

        /// <summary>
        /// Walks every group name present on either side, treating a missing side as an empty list.
        /// Keys are unique because ReadRules adds each group type at most once.
        /// </summary>
        private static void FindDifferences(TypeComparison row)
        {
            var t1ByGroup = row.SourceRules.ToDictionary(g => g.GroupType, g => g, StringComparer.Ordinal);
            var t2ByGroup = row.TargetRules.ToDictionary(g => g.GroupType, g => g, StringComparer.Ordinal);
            foreach (var groupName in t1ByGroup.Keys.Union(t2ByGroup.Keys, StringComparer.Ordinal))
            {
                var fam1 = t1ByGroup.TryGetValue(groupName, out var a) ? a.PartNames : new List<string>();
                var fam2 = t2ByGroup.TryGetValue(groupName, out var b) ? b.PartNames : new List<string>();
                // Parts are the same when the counts are equal and every source name appears in
                // the target, ignoring case. For example, source Elbows ["A : 90"] against no
                // target group gives "Elbows: P2=A : 90 P1=none".
                bool same = fam1.Count == fam2.Count && !fam1.Except(fam2, StringComparer.OrdinalIgnoreCase).Any();
                if (!same)
                    row.Warnings.Add(groupName + ": P2=" + SchedUnion(fam1) + " P1=" + SchedUnion(fam2));
            }
        }

        private static string SchedUnion(List<string> f)
        {
            // Joins the names with " | ", or gives lowercase "none" for null or empty lists,
            // unlike PartSummary.
            return f != null && f.Count > 0 ? string.Join(" | ", f) : "none";
        }

        /// <summary>
        /// A FamilySymbol yields "family : type". Another ElementType yields the family prefix only
        /// when FamilyName is non-empty, and otherwise just its name. Any other element yields its
        /// Name, and a missing element or a thrown exception yields the fallback string.
        /// </summary>
        private static string GetFamilyName(Document doc, ElementId id)
        {
            try
            {
                var elem = doc.GetElement(id);
                if (elem == null) return "â€";
                var symbol = elem as FamilySymbol;
                if (symbol != null) return symbol.FamilyName + " : " + symbol.Name;
                var type = elem as ElementType;
                if (type != null)
                {
                    string fn = "";
                    try { fn = type.FamilyName ?? ""; } catch { }
                    return (!string.IsNullOrEmpty(fn) ? fn + " : " + type.Name : type.Name ?? "â€");
                }
                return elem.Name ?? "â€";
            }
            catch { return "â€"; }
        }
    }
}
