/*
 * Holds the fixed catalogue of model audit checks and looks them up. Definitions builds the list
 * in a set order. Each entry pairs a key, name, group, rule, row flag, goal and description with a
 * collector delegate from the audit classes, and per-check time budgets are set afterwards.
 * EnsureBuilt runs that once under a lock, indexes the list by key and rejects duplicate keys.
 * AllChecks, FindCheck and GoalByName each call it first, so callers never prepare the registry
 * themselves, and this class does not change the list or index once built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using PELBEZA.Models;
using WallSplitting;

namespace Audit.Checks
{
    /// <summary>
    /// Registry of the model audit checks. Each check names its group, rule, optional goal,
    /// description and the collector that fills its worksheet section.
    /// The list is built once, on first use.
    /// </summary>
    public static class CheckRegistry
    {
        /// <summary>All registered checks.</summary>
        public static System.Collections.Generic.IReadOnlyList<McCheckDef> AllChecks { get { EnsureBuilt(); return _all; } }

        /// <summary>Compatibility tag of the check set.</summary>
        public const string CompatibilityTag = "ModelChecker-compatible";

        /// <summary>Get a check by its definition <see cref="McCheckDef.Key"/> (null if unknown).</summary>
        public static McCheckDef FindCheck(string key)
        {
            // A null or empty key returns null before anything is built, so this early exit never
            // triggers the build or its duplicate-key exception.
            if (string.IsNullOrEmpty(key)) return null;
            // Building first guarantees _byKey is assigned before the lookup; a duplicate key
            // among the definitions surfaces here as InvalidOperationException.
            EnsureBuilt();
            // The index uses ordinal comparison, so keys match exactly and case-sensitively; an
            // unknown key yields null rather than throwing.
            return _byKey.TryGetValue(key, out var c) ? c : null;
        }

        /// <summary>
        /// Get the goal of the check with the given <paramref name="name"/>, or null when
        /// no check has that name or the check carries no goal.
        /// </summary>
        public static double? GoalByName(string name)
        {
            EnsureBuilt();
            // Names, unlike keys, are neither indexed nor checked for uniqueness, so this is a
            // linear scan in definition order and the first match wins. A null name matches only a
            // check whose Name is also null.
            var c = _all.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal));
            // Null covers both no matching name and a matching check without a goal. FailIfAny
            // checks defined without a goal return 0 here because Define fills that in: the
            // CountDuplicateInstances check yields 0, while the CountWarnings check yields its
            // given 10.
            return c?.Goal;
        }

        /// <summary>
        /// Guards the one-time build in EnsureBuilt; being static readonly, every caller locks the
        /// same object.
        /// </summary>
        private static readonly object _lock = new object();

        // Built once: definition list + key index (immutable for the run).
        private static List<McCheckDef> _all;
        /// <summary>
        /// Ordinal key index over the same McCheckDef objects held in _all, so an entry found here
        /// is the same instance as the one in the list.
        /// </summary>
        private static Dictionary<string, McCheckDef> _byKey;

        /// <summary>
        /// Double-checked build: the unlocked test skips the lock once the list exists, and the
        /// second test inside the lock stops a thread that waited on the lock from building again.
        /// </summary>
        private static void EnsureBuilt()
        {
            if (_all != null) return;
            lock (_lock)
            {
                if (_all != null) return;
                // The list and index are built into locals and published only after every key has
                // passed the duplicate test. A failed build therefore leaves both fields null, and
                // the next call tries again and throws the same exception.
                var all = Definitions();
                var byKey = new Dictionary<string, McCheckDef>(StringComparer.Ordinal);
                foreach (var c in all)
                {
                    // Keys must be unique; the first repeated key aborts the whole build, with
                    // that key appended to the table string in the message. A null key would
                    // instead throw ArgumentNullException from the dictionary.
                    if (byKey.ContainsKey(c.Key))
                        throw new InvalidOperationException(StringTable.GetTableString4048() + c.Key);
                    byKey[c.Key] = c;
                }
                // _byKey is assigned before _all because _all is the field the unlocked test
                // reads; setting it last means _all only becomes non-null after the index is in
                // place.
                _byKey = byKey;
                _all = all;
            }
        }

        /// <summary>
        /// Only normalises the goal and copies the arguments into a new McCheckDef; Budget is set
        /// later by the loop at the end of Definitions. Collect defaults to null, though every
        /// definition below passes one.
        /// </summary>
        private static McCheckDef Define(string key, string name, string group, McRule rule, bool listsRows,
            double? goal, string describe, Action<AuditContext, AuditSectionWriter> collect = null)
        {
            // FailIfAny checks without a goal default to a goal of 0.
            if (!goal.HasValue && rule == McRule.FailIfAny) goal = 0;
            // For a PassFailValue or Report check with no goal the goal stays null; a Report check
            // keeps whatever goal it is given, such as 4 for CountLevels or 29 for CountGrids.
            return new McCheckDef
            {
                Key = key, Name = name, Group = group, Rule = rule, ListsRows = listsRows, Goal = goal,
                Describe = describe, Collect = collect
            };
        }

        /// <summary>
        /// The order of additions here is the order of AllChecks and the order GoalByName searches.
        /// Keys are fetched from StringTable on each run and must all differ, or EnsureBuilt
        /// throws.
        /// </summary>
        private static List<McCheckDef> Definitions()
        {
            var m = new List<McCheckDef>();

            // The first block shares the GetString2908 group and uses the Report rule with no
            // goal. listsRows is false for ReportFileSize and ReportRevitVersion and true for
            // ReportProjectParameters and ReportBasePoints.
            m.Add(Define(StringTable.GetTableString4049(), StringTable.GetTableString4050(), StringTable.GetString2908(), McRule.Report, false, null, StringTable.GetTableString4051(), AuditChecks3.ReportFileSize));
            m.Add(Define(StringTable.GetTableString4052(), StringTable.GetTableString4053(), StringTable.GetString2908(), McRule.Report, false, null, StringTable.GetTableString4054(), AuditChecks3.ReportRevitVersion));
            m.Add(Define(StringTable.GetTableString4055(), StringTable.GetTableString4056(), StringTable.GetString2908(), McRule.Report, true, null, StringTable.GetTableString4057(), AuditChecks3.ReportProjectParameters));
            m.Add(Define(StringTable.GetTableString4058(), StringTable.GetTableString4059(), StringTable.GetString2908(), McRule.Report, true, null, StringTable.GetTableString4060(), AuditChecks3.ReportBasePoints));
            // Seven coordinate checks share the GetTableString4063 group and the PassFailValue
            // rule with no goal. Define leaves their goal null, so GoalByName returns null for
            // them.
            m.Add(Define(StringTable.GetTableString4061(), StringTable.GetTableString4062(), StringTable.GetTableString4063(), McRule.PassFailValue, false, null, StringTable.GetTableString4064(), AuditChecks3.ReportProjectBasePointNorth));
            m.Add(Define(StringTable.GetTableString4065(), StringTable.StringAt4066(), StringTable.GetTableString4063(), McRule.PassFailValue, false, null, StringTable.StringAt4067(), AuditChecks3.ReportProjectBasePointEast));
            m.Add(Define(StringTable.StringAt4068(), StringTable.StringAt4069(), StringTable.GetTableString4063(), McRule.PassFailValue, false, null, StringTable.StringAt4070(), AuditChecks3.ReportProjectBasePointElevation));
            m.Add(Define(StringTable.StringAt4071(), StringTable.StringAt4072(), StringTable.GetTableString4063(), McRule.PassFailValue, false, null, StringTable.StringAt4073(), AuditChecks3.ReportProjectBasePointAngle));
            m.Add(Define(StringTable.StringAt4074(), StringTable.StringAt4075(), StringTable.GetTableString4063(), McRule.PassFailValue, false, null, StringTable.StringAt4076(), AuditChecks3.ReportSurveyPointNorth));
            m.Add(Define(StringTable.StringAt4077(), StringTable.StringAt4078(), StringTable.GetTableString4063(), McRule.PassFailValue, false, null, StringTable.StringAt4079(), AuditChecks3.ReportSurveyPointEast));
            m.Add(Define(StringTable.StringAt4080(), StringTable.StringAt4081(), StringTable.GetTableString4063(), McRule.PassFailValue, false, null, StringTable.StringAt4082(), AuditChecks3.ReportSurveyPointElevation));
            m.Add(Define(StringTable.StringAt4083(), StringTable.GetStringAt1711(), StringTable.GetString2908(), McRule.Report, true, null, StringTable.StringAt4084(), AuditChecks3.ReportWorksetNames));
            m.Add(Define(StringTable.StringAt4085(), StringTable.StringAt4086(), StringTable.GetString2908(), McRule.Report, true, null, StringTable.StringAt4087(), AuditChecks3.ReportWorksetElementCounts));
            m.Add(Define(StringTable.StringAt4088(), StringTable.StringAt4089(), StringTable.StringAt4090(), McRule.Report, false, null, StringTable.StringAt4091(), AuditChecks3.CountModelElements));
            m.Add(Define(StringTable.StringAt4092(), StringTable.StringAt4093(), StringTable.StringAt4090(), McRule.Report, false, null, StringTable.StringAt4094(), AuditChecks3.CountAnnotationElements));
            // Report checks may carry goals: CountWarnings 10, CountUnusedElements 100,
            // CountCategories 10 and CountDistinctElements 30. Define keeps these unchanged
            // because it fills in only missing FailIfAny goals.
            m.Add(Define(StringTable.StringAt4095(), StringTable.GetString2506(), StringTable.StringAt4090(), McRule.Report, false, 10, StringTable.StringAt4096(), ModelAudits.CountWarnings));
            m.Add(Define(StringTable.StringAt4097(), StringTable.StringAt4098(), StringTable.StringAt4090(), McRule.Report, false, 100, StringTable.StringAt4099(), ModelAudits.CountUnusedElements));
            m.Add(Define(StringTable.StringAt4100(), StringTable.StringAt4101(), StringTable.StringAt4090(), McRule.Report, true, 10, StringTable.StringAt4102(), ModelAudits.CountCategories));
            m.Add(Define(StringTable.StringAt4103(), StringTable.StringAt4104(), StringTable.StringAt4090(), McRule.Report, false, null, StringTable.StringAt4105(), ModelAudits.CountCategoryElements));
            m.Add(Define(StringTable.StringAt4106(), StringTable.StringAt4107(), StringTable.StringAt4090(), McRule.Report, false, null, StringTable.StringAt4108(), ModelAudits.CountInPlaceFamilies));
            m.Add(Define(StringTable.StringAt4109(), StringTable.GetString3125(), StringTable.StringAt4090(), McRule.Report, true, 30, StringTable.StringAt4110(), ModelAudits.CountDistinctElements));
            // The goal passed is null, so Define sets it to 0 here and for every later FailIfAny
            // entry.
            m.Add(Define(StringTable.StringAt4111(), StringTable.StringAt4112(), StringTable.StringAt4090(), McRule.FailIfAny, true, null, StringTable.StringAt4113(), ModelAudits.CountDuplicateInstances));
            m.Add(Define(StringTable.StringAt4114(), StringTable.StringAt4115(), StringTable.StringAt4090(), McRule.FailIfAny, true, null, StringTable.StringAt4116(), ModelAudits.CountMirroredInstances));
            m.Add(Define(StringTable.StringAt4117(), StringTable.StringAt4118(), StringTable.StringAt4119(), McRule.Report, true, null, StringTable.StringAt4120(), LinkAndImageAudits.AuditImages));
            m.Add(Define(StringTable.StringAt4121(), StringTable.StringAt4122(), StringTable.StringAt4119(), McRule.Report, true, null, StringTable.StringAt4123(), LinkAndImageAudits.AuditUnlinkedImports));
            m.Add(Define(StringTable.StringAt4124(), StringTable.StringAt4125(), StringTable.StringAt4119(), McRule.Report, true, null, StringTable.StringAt4126(), LinkAndImageAudits.AuditLinkedImports));
            m.Add(Define(StringTable.StringAt4127(), StringTable.StringAt4128(), StringTable.StringAt4119(), McRule.Report, true, null, StringTable.StringAt4129(), LinkAndImageAudits.AuditLinkedNonViewSpecificImports));
            m.Add(Define(StringTable.StringAt4130(), StringTable.StringAt4131(), StringTable.StringAt4119(), McRule.FailIfAny, true, null, StringTable.StringAt4132(), LinkAndImageAudits.AuditLinkedUnpinnedImports));
            m.Add(Define(StringTable.StringAt4133(), StringTable.StringAt4134(), StringTable.StringAt4119(), McRule.Report, true, null, StringTable.StringAt4135(), LinkAndImageAudits.AuditRevitLinkTypes));
            m.Add(Define(StringTable.StringAt4136(), StringTable.StringAt4137(), StringTable.StringAt4119(), McRule.FailIfAny, true, null, StringTable.StringAt4138(), LinkAndImageAudits.AuditRevitLinkInstances));
            m.Add(Define(StringTable.StringAt4139(), StringTable.CachedString1844(), StringTable.StringAt4140(), McRule.Report, false, 4, StringTable.StringAt4141(), WorksetAudits.CountLevels));
            m.Add(Define(StringTable.StringAt4142(), StringTable.StringAt4143(), StringTable.StringAt4140(), McRule.Report, false, 29, StringTable.StringAt4144(), WorksetAudits.CountGrids));
            m.Add(Define(StringTable.StringAt4145(), StringTable.StringAt4146(), StringTable.StringAt4140(), McRule.Report, true, null, StringTable.StringAt4147(), WorksetAudits.CountElementsOnDatumWorkset));
            m.Add(Define(StringTable.StringAt4148(), StringTable.StringAt4149(), StringTable.StringAt4140(), McRule.FailIfAny, true, null, StringTable.StringAt4150(), WorksetAudits.CountLevelsGridsOffDatumWorkset));
            m.Add(Define(StringTable.StringAt4151(), StringTable.StringAt4152(), StringTable.StringAt4140(), McRule.Report, true, null, StringTable.StringAt4153(), WorksetAudits.CountCategoryElements));
            // StringAt4155 is passed as both name and group. That string is also the group of the
            // room, area and space checks that follow. GoalByName compares only Name, so the reuse
            // does not affect lookups by name.
            m.Add(Define(StringTable.StringAt4154(), StringTable.StringAt4155(), StringTable.StringAt4155(), McRule.Report, true, null, StringTable.StringAt4156(), RoomAudits.ReportAllRooms));
            m.Add(Define(StringTable.StringAt4157(), StringTable.StringAt4158(), StringTable.StringAt4155(), McRule.FailIfAny, true, null, StringTable.StringAt4159(), RoomAudits.ReportRoomsWithoutLocation));
            m.Add(Define(StringTable.StringAt4160(), StringTable.StringAt4161(), StringTable.StringAt4155(), McRule.FailIfAny, true, null, StringTable.StringAt4162(), RoomAudits.ReportRoomsWithZeroArea));
            m.Add(Define(StringTable.StringAt4163(), StringTable.StringAt4164(), StringTable.StringAt4155(), McRule.FailIfAny, true, null, StringTable.StringAt4165(), RoomAudits.ReportDuplicateRoomNumbers));
            m.Add(Define(StringTable.StringAt4166(), StringTable.StringAt4167(), StringTable.StringAt4155(), McRule.FailIfAny, true, null, StringTable.StringAt4168(), RoomAudits.ReportAreasWithoutLocation));
            m.Add(Define(StringTable.StringAt4169(), StringTable.StringAt4170(), StringTable.StringAt4155(), McRule.FailIfAny, true, null, StringTable.StringAt4171(), RoomAudits.ReportAreasWithZeroArea));
            m.Add(Define(StringTable.StringAt4172(), StringTable.StringAt4173(), StringTable.StringAt4155(), McRule.FailIfAny, true, null, StringTable.StringAt4174(), RoomAudits.ReportDuplicateAreaNumbers));
            m.Add(Define(StringTable.StringAt4175(), StringTable.StringAt4176(), StringTable.StringAt4155(), McRule.FailIfAny, true, null, StringTable.StringAt4177(), RoomAudits.ReportSpacesWithoutLocation));
            m.Add(Define(StringTable.StringAt4178(), StringTable.StringAt4179(), StringTable.CategoryChecksGroup(), McRule.FailIfAny, true, null, StringTable.StringAt4180(), ViewAudits.CheckPrimaryCategories));
            m.Add(Define(StringTable.StringAt4181(), StringTable.StringAt4182(), StringTable.CategoryChecksGroup(), McRule.FailIfAny, true, null, StringTable.StringAt4183(), ViewAudits.CheckSecondaryCategories));
            m.Add(Define(StringTable.StringAt4184(), StringTable.StringAt4185(), StringTable.CategoryChecksGroup(), McRule.FailIfAny, true, null, StringTable.StringAt4186(), ViewAudits.CheckEmptyParameterPairs));
            // StringAt4188 is passed as both name and group, and it is also the group of the view
            // checks that follow, down to CheckNavisworksViews.
            m.Add(Define(StringTable.StringAt4187(), StringTable.StringAt4188(), StringTable.StringAt4188(), McRule.Report, false, null, StringTable.StringAt4189(), ViewAudits.CountViews));
            m.Add(Define(StringTable.StringAt4190(), StringTable.ScheduleCountName(), StringTable.StringAt4188(), McRule.Report, false, null, StringTable.StringAt4191(), ViewAudits.CountSchedules));
            m.Add(Define(StringTable.StringAt4192(), StringTable.StringAt4193(), StringTable.StringAt4188(), McRule.Report, false, null, StringTable.StringAt4194(), ViewAudits.CountSheets));
            m.Add(Define(StringTable.StringAt4195(), StringTable.StringAt4196(), StringTable.StringAt4188(), McRule.Report, true, null, StringTable.StringAt4197(), ViewAudits.CountViewTemplates));
            m.Add(Define(StringTable.StringAt4198(), StringTable.StringAt4199(), StringTable.StringAt4188(), McRule.Report, true, null, StringTable.StringAt4200(), ViewAudits.ReportUntemplatedViews));
            m.Add(Define(StringTable.StringAt4201(), StringTable.StringAt4202(), StringTable.StringAt4188(), McRule.Report, true, null, StringTable.StringAt4203(), ViewAudits.ReportViewsNotInViewports));
            m.Add(Define(StringTable.StringAt4204(), StringTable.StringAt4205(), StringTable.StringAt4188(), McRule.Report, false, null, StringTable.StringAt4206(), ViewAudits.CountPlacedViews));
            // The only PassFailValue check outside the coordinate block; its goal also stays null.
            m.Add(Define(StringTable.StringAt4207(), StringTable.StringAt4208(), StringTable.StringAt4188(), McRule.PassFailValue, false, null, StringTable.StringAt4209(), ViewAudits.CheckNavisworksViews));
            // Its key, StringAt4210, is the one the budget loop matches to give a 30-minute
            // budget. Its group, StringAt4212, differs from the group of the parameter checks
            // below.
            m.Add(Define(StringTable.StringAt4210(), StringTable.StringAt4211(), StringTable.StringAt4212(), McRule.Report, true, null, StringTable.StringAt4213(), ParameterAudits.AuditFamilySizes));
            // This and the ten entries after it share group StringAt4216, which the budget loop
            // matches to give each of them a 10-minute budget.
            m.Add(Define(StringTable.StringAt4214(), StringTable.StringAt4215(), StringTable.StringAt4216(), McRule.Report, true, null, StringTable.StringAt4217(), ParameterAudits.ReportBoqCodeFilled));
            m.Add(Define(StringTable.StringAt4218(), StringTable.StringAt4219(), StringTable.StringAt4216(), McRule.Report, true, null, StringTable.StringAt4220(), ParameterAudits.ReportBoqCodeEmpty));
            m.Add(Define(StringTable.StringAt4221(), StringTable.StringAt4222(), StringTable.StringAt4216(), McRule.Report, true, null, StringTable.StringAt4223(), ParameterAudits.ReportActivityIdFilled));
            m.Add(Define(StringTable.StringAt4224(), StringTable.StringAt4225(), StringTable.StringAt4216(), McRule.Report, true, null, StringTable.StringAt4226(), ParameterAudits.ReportActivityIdEmpty));
            m.Add(Define(StringTable.StringAt4227(), StringTable.StringAt4228(), StringTable.StringAt4216(), McRule.Report, true, null, StringTable.StringAt4229(), ParameterAudits.ReportElementIdFilled));
            m.Add(Define(StringTable.StringAt4230(), StringTable.StringAt4231(), StringTable.StringAt4216(), McRule.Report, true, null, StringTable.StringAt4232(), ParameterAudits.ReportMaterialBoqFilled));
            m.Add(Define(StringTable.StringAt4233(), StringTable.StringAt4234(), StringTable.StringAt4216(), McRule.Report, true, null, StringTable.StringAt4235(), ParameterAudits.ReportMaterialBoqEmpty));
            m.Add(Define(StringTable.StringAt4236(), StringTable.StringAt4237(), StringTable.StringAt4216(), McRule.Report, true, null, StringTable.StringAt4238(), ParameterAudits.ReportExtraOverFilled));
            m.Add(Define(StringTable.StringAt4239(), StringTable.StringAt4240(), StringTable.StringAt4216(), McRule.Report, true, null, StringTable.StringAt4241(), ParameterAudits.ReportExtraOverEmpty));
            m.Add(Define(StringTable.StringAt4242(), StringTable.StringAt4243(), StringTable.StringAt4216(), McRule.Report, true, null, StringTable.StringAt4244(), ParameterAudits.ReportDescriptionFilled));
            m.Add(Define(StringTable.StringAt4245(), StringTable.StringAt4246(), StringTable.StringAt4216(), McRule.Report, true, null, StringTable.StringAt4247(), ParameterAudits.ReportDescriptionEmpty));

            // Per-check time budgets.
            foreach (var c in m)
            {
                // The key is tested before the group, so a key match wins if a check meets both
                // tests. Checks matching neither keep whatever Budget a new McCheckDef starts
                // with. String == compares values, so the freshly fetched table strings match the
                // stored ones.
                if (c.Key == StringTable.StringAt4210())
                    c.Budget = TimeSpan.FromMinutes(30d);
                else if (c.Group == StringTable.StringAt4216())
                    c.Budget = TimeSpan.FromMinutes(10d);
            }

            // EnsureBuilt is the only caller in this class; it indexes this list by key and then
            // stores it as _all.
            return m;
        }
    }
}
