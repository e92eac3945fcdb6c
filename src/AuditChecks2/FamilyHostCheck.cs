/*
 * Audits the family instances in the audit scope for host problems and records counts that
 * Describe reports later. Run walks each scoped element. Nested instances are judged only by
 * whether their parent still exists. Other instances are judged by placement type and host: a
 * missing required host, a host the document no longer holds, or a host inside a linked model each
 * add a finding. Every finding row is built by BuildRow, given a text summary by BuildEvidence,
 * and added through AddRow. Run shares the counters and hasRun flag with Describe, so Describe's
 * numbers reflect the most recent Run.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using App.Resources;
using ElementPlacement;
using WallSplitting;
using PELBEZA.Models;

namespace AuditChecks2
{
    public sealed partial class FamilyHostCheck : PELBEZA.Models.AuditCheckBase
    {
        // =============================== Identity ================================
        public override string Key => StringTable.LoadString4810();
        public override string Title => StringTable.LoadString4811();
        public override string Family => StringTable.LoadString4812();

        // ================================ Config =================================
        public override bool IsConfigured(AuditRuleset ruleset, out string reason) { reason = null; return true; }

        public override string Describe(AuditRuleset ruleset)
        {
            // Until Run has passed its null checks, a fixed text is returned instead of a row of
            // zero counts.
            if (!hasRun)
            {
                return StringTable.LoadString4813();
            }
            // One number format string is used for every count so all six values render alike.
            string format = StringTable.CachedString955();
            // The counts come from the latest Run; a run stopped by cancellation or the time
            // budget leaves partial counts here.
            return StringTable.GetTableString3982() + instanceCount.ToString(format)
                 + StringTable.LoadString4814() + needsHostCount.ToString(format)
                 + StringTable.LoadString4815() + noHostCount.ToString(format)
                 + StringTable.LoadString4816() + deletedHostCount.ToString(format)
                 + StringTable.LoadString4817() + linkedHostCount.ToString(format)
                 + StringTable.LoadString4818() + orphanedNestedCount.ToString(format)
                 + StringTable.LoadString4819();
        }

        // ================================= Run ===================================
        public override void Run(AuditContext context, AuditSectionWriter sink)
        {
            // With no context or document the check is marked skipped and returns before hasRun or
            // any counter changes, so Describe keeps showing the previous run.
            if (context == null || context.Doc == null)
            {
                sink.MarkSkipped(StringTable.StringAt578());
                return;
            }

            // Set before the loop so that Describe reports counts even when this run is cancelled
            // or over budget.
            hasRun = true;
            // Reset on every run so repeated runs of the same check do not add up.
            instanceCount = needsHostCount = noHostCount = deletedHostCount = linkedHostCount = orphanedNestedCount = 0;

            var doc = context.Doc;
            var elements = ElementScope.CollectInScopeElements(doc, context.Scope, out AuditScopeStats stats);
            // Without a ruleset the severity falls back to Warning; this severity is used for
            // no-host, deleted-host and orphaned findings, while linked-host findings are always
            // Info.
            var severity = context.Rules != null
                ? context.Rules.SeverityFor(Key, AuditSeverity.Warning)
                : AuditSeverity.Warning;
            int total = elements.Count;
            int processed = 0;
            // other counts non-family elements and healthyNested counts nested instances with a
            // live parent; both appear only in notes, not in Describe.
            int other = 0;
            int healthyNested = 0;

            foreach (var element in elements)
            {
                // Cancellation is checked before each element and returns at once, skipping the
                // scope-stat and summary notes at the end.
                if (context.ShouldCancel != null && context.ShouldCancel())
                {
                    sink.MarkCancelled();
                    return;
                }

                processed++;
                // Progress and the time budget are checked only every 500 elements: with 1200
                // elements they run at 500 and 1000, and going over budget at 1000 reports 1000 of
                // 1200 processed.
                if (processed % 500 == 0)
                {
                    context.Progress(Title, 0, 0, processed, total);
                    if (context.OverBudget)
                    {
                        sink.MarkSkipped(StringTable.GetCachedString4580() + processed.ToString(StringTable.CachedString955()) + StringTable.StringAt661()
                                 + total.ToString(StringTable.CachedString955()) + StringTable.GetString3161());
                        sink.AddNote(StringTable.LoadString4820() + processed.ToString(StringTable.CachedString955()) + StringTable.LoadString4821());
                        return;
                    }
                }

                var fi = element as FamilyInstance;
                if (fi == null)
                {
                    other++;
                    continue;
                }

                instanceCount++;
                // Nesting is tested first, so a nested instance never reaches the host checks even
                // when its placement type needs a host.
                var parent = GetSuperComponent(fi);
                if (parent != null)
                {
                    if (!IsAlive(doc, parent))
                    {
                        orphanedNestedCount++;
                        AddOrphanedNestedFinding(sink, doc, fi, severity);
                    }
                    else
                    {
                        healthyNested++;
                    }
                    // Skips the host checks for nested instances whether or not the parent is
                    // alive.
                    continue;
                }

                FamilyPlacementType placement = GetPlacementType(fi);
                // Only WorkPlaneBased and OneLevelBasedHosted count as needing a host; an
                // unresolved family reads as Invalid and does not.
                bool needsHost = RequiresHost(placement);

                if (needsHost)
                {
                    needsHostCount++;
                }

                Element host = GetHost(fi);
                if (host == null)
                {
                    // A null host is reported only when the placement needs one; other unhosted
                    // instances are counted in instanceCount alone.
                    if (needsHost)
                    {
                        noHostCount++;
                        AddNoHostFinding(sink, doc, fi, placement, severity);
                    }
                    continue;
                }

                // A host that is set but no longer resolves counts as deleted, whatever the
                // placement type.
                if (!IsAlive(doc, host))
                {
                    deletedHostCount++;
                    AddHostDeletedFinding(sink, doc, fi, severity);
                    continue;
                }

                // Reached only for a live host; a host in a linked model is recorded as
                // informational rather than a defect.
                if (host is RevitLinkInstance link)
                {
                    linkedHostCount++;
                    AddLinkedHostFinding(sink, doc, fi, link);
                }
            }

            // Final progress call, so the count reaches the total even when it is not a multiple
            // of 500.
            context.Progress(Title, 0, 0, processed, total);

            foreach (var line in stats.Lines())
            {
                sink.AddNote(StringTable.LoadString4822() + line);
            }

            if (other > 0)
            {
                sink.AddNote(other.ToString(StringTable.CachedString955()) + StringTable.LoadString4823());
            }
            if (healthyNested > 0)
            {
                sink.AddNote(healthyNested.ToString(StringTable.CachedString955()) + StringTable.LoadString4824());
            }
            // A single closing note is added when any defect kind was found; linked-host findings
            // do not trigger it.
            if (noHostCount + deletedHostCount + orphanedNestedCount > 0)
            {
                sink.AddNote(StringTable.LoadString4825());
            }
        }

        // ============================ Finding builders ===========================
        // Each builder adds a finding through the sink; the row carries the
        // structured host evidence so it can be re-classified later.

        private void AddNoHostFinding(AuditSectionWriter sink, Document doc, FamilyInstance instance,
                                                  FamilyPlacementType placement, AuditSeverity severity)
        {
            // Every call asks the sink for the finding under the same fixed strings, so all
            // no-host instances target one key, and Detail is set again on each call.
            var finding = sink.GetOrAddFinding(StringTable.LoadString4826(), StringTable.LoadString4827(), SubjectKind.Element, severity);
            finding.Detail = StringTable.LoadString4828();
            var r = BuildRow(doc, instance);
            r.Severity = severity;
            // Empty marks a missing host, as opposed to Corrupt, which the deleted-host and
            // orphaned builders use.
            r.State = FindingState.Empty;
            r.FoundValue = StringTable.LoadString4829();
            r.ExpectedValue = StringTable.LoadString4830();
            r.Where = StringTable.GetTableString4038();
            r.Subject2 = StringTable.LoadString4829();
            r.Evidence = BuildEvidence(HostState.NoHost, placement, null, null);
            // The reason includes the placement enum name, for example WorkPlaneBased.
            r.Reason = StringTable.LoadString4831() + placement.ToString() + StringTable.LoadString4832();
            AddRow(sink, finding, r);
        }

        private void AddHostDeletedFinding(AuditSectionWriter sink, Document doc, FamilyInstance instance,
                                                  AuditSeverity severity)
        {
            var finding = sink.GetOrAddFinding(StringTable.LoadString4833(), StringTable.LoadString4834(), SubjectKind.Element, severity);
            finding.Detail = StringTable.LoadString4835();
            var r = BuildRow(doc, instance);
            r.Severity = severity;
            r.State = FindingState.Corrupt;
            // Unlike the no-host row, no ExpectedValue is set here.
            r.FoundValue = StringTable.LoadString4836();
            r.Where = StringTable.GetTableString4038();
            r.Subject2 = StringTable.LoadString4836();
            // The placement type is read again because Run does not pass its value to this
            // builder.
            r.Evidence = BuildEvidence(HostState.HostDeleted, GetPlacementType(instance), null, null);
            r.Reason = StringTable.LoadString4837();
            AddRow(sink, finding, r);
        }

        private void AddLinkedHostFinding(AuditSectionWriter sink, Document doc, FamilyInstance instance,
                                                  RevitLinkInstance link)
        {
            // Severity is fixed at Info here and ignores the ruleset.
            var finding = sink.GetOrAddFinding(StringTable.LoadString4838(), StringTable.LoadString4839(), SubjectKind.Element, AuditSeverity.Info);
            finding.Detail = StringTable.LoadString4840();
            // GetLinkName falls back to a fixed text when the link's name is blank or cannot be
            // read.
            string linkName = GetLinkName(link);
            var r = BuildRow(doc, instance);
            r.Severity = AuditSeverity.Info;
            r.State = FindingState.Ok;                  // intentional - not a defect
            r.FoundValue = linkName;
            r.Where = StringTable.LoadString4841() + linkName;
            r.Subject2 = linkName;
            // The link name is passed as both host description and link name, so the evidence
            // carries two segments with the same text.
            r.Evidence = BuildEvidence(HostState.HostInLink, GetPlacementType(instance), linkName, linkName);
            r.Reason = StringTable.LoadString4842() + linkName + StringTable.LoadString4843();
            AddRow(sink, finding, r);
        }

        private void AddOrphanedNestedFinding(AuditSectionWriter sink, Document doc, FamilyInstance instance,
                                                  AuditSeverity severity)
        {
            var finding = sink.GetOrAddFinding(StringTable.LoadString4844(), StringTable.LoadString4845(), SubjectKind.Element, severity);
            finding.Detail = StringTable.LoadString4846();
            var r = BuildRow(doc, instance);
            r.Severity = severity;
            r.State = FindingState.Corrupt;
            r.FoundValue = StringTable.LoadString4847();
            r.Where = StringTable.GetTableString4038();
            r.Subject2 = StringTable.LoadString4847();
            // The orphaned row records the instance's own placement type, even though Run never
            // read it for nested instances.
            r.Evidence = BuildEvidence(HostState.OrphanedNested, GetPlacementType(instance), null, null);
            r.Reason = StringTable.LoadString4848();
            AddRow(sink, finding, r);
        }

        /// <summary>
        /// Builds the positional columns for an element row. Every finding
        /// row needs these populated before it is handed to <see cref="AddRow"/>.
        /// </summary>
        private static AuditRow BuildRow(Document doc, FamilyInstance instance)
        {
            string lockedBy;
            // Reports whether the instance's workset can be edited, and through lockedBy who holds
            // it when it cannot.
            bool editable = ElementScope.CanEditWorkset(instance, out lockedBy);
            return new AuditRow
            {
                Subject = SubjectKind.Element,
                ElemIdValue = ElementSelection.ToIdValue(instance.Id),
                ElemIdText = ElementSelection.ToIdText(instance.Id),
                SubjectText = GetSubjectText(instance),
                CategoryName = GetCategoryName(instance),
                FamilyName = GetFamilyName(instance),
                TypeName = GetTypeName(instance),
                LevelName = GetLevelName(doc, instance),
                WorksetName = ElementScope.GetWorksetName(doc, instance),
                Confidence = MatchConfidence.Category,
                IsEditable = editable,
                LockedBy = lockedBy,
            };
        }

        /// <summary>
        /// Applies the default-inclusion rule and adds the row to the finding.
        /// </summary>
        private static void AddRow(AuditSectionWriter sink, AuditFinding finding, AuditRow row)
        {
            // Called only after the builder has set severity, state and evidence, so the inclusion
            // rule sees the fully populated row.
            row.ApplyDefaultInclusion();
            sink.AddRow(finding, row);
        }

        /// <summary>
        /// Builds the evidence summary for a fixed host state, recording the
        /// placement type the instance declares and, when given, the host
        /// description and link name.
        /// </summary>
        private static string BuildEvidence(HostState state, FamilyPlacementType placementType,
                                                  string hostDescription, string linkName)
        {
            // The verdict is built only to derive IsDefect from the state; its description and
            // link name are copied from the arguments.
            var verdict = new HostVerdict
            {
                State = state,
                HostDescription = hostDescription,
                LinkName = linkName,
            };
            // The evidence always has three parts: state name, placement type name and a defect
            // flag chosen by IsDefect.
            string evidence = StringTable.LoadString4849() + verdict.State.ToString()
                            + StringTable.LoadString4850() + placementType.ToString()
                            + StringTable.LoadString4851() + (verdict.IsDefect ? StringTable.CachedString1017() : StringTable.GetString2537());
            // Optional parts are appended only when non-empty, so the no-host, deleted and
            // orphaned rows, which pass null, stay at three parts.
            if (!string.IsNullOrEmpty(verdict.HostDescription))
            {
                evidence += StringTable.LoadString4852() + verdict.HostDescription;
            }
            if (!string.IsNullOrEmpty(verdict.LinkName))
            {
                evidence += StringTable.LoadString4853() + verdict.LinkName;
            }
            return evidence;
        }

        /// <summary>
        /// True when the family's placement type needs a host
        /// (<see cref="FamilyPlacementType.WorkPlaneBased"/> or
        /// <see cref="FamilyPlacementType.OneLevelBasedHosted"/>).
        /// </summary>
        private static bool RequiresHost(FamilyPlacementType placementType)
        {
            // Every other value, including Invalid, returns false.
            return placementType == FamilyPlacementType.WorkPlaneBased
                || placementType == FamilyPlacementType.OneLevelBasedHosted;
        }

        /// <summary>
        /// Reads the placement type from the instance's family, defaulting to
        /// <see cref="FamilyPlacementType.Invalid"/> when the family cannot be resolved.
        /// </summary>
        private static FamilyPlacementType GetPlacementType(FamilyInstance fi)
        {
            // Reading the symbol or family can throw, and any failure maps to Invalid, the same as
            // a missing symbol or family.
            try
            {
                return fi.Symbol?.Family?.FamilyPlacementType
                       ?? FamilyPlacementType.Invalid;
            }
            catch
            {
                return FamilyPlacementType.Invalid;
            }
        }

        private static Element GetHost(FamilyInstance inst)
        {
            // A host that cannot be read is treated as no host, which Run reports only for
            // placements that need one.
            try { return inst.Host; } catch { return null; }
        }

        /// <summary>
        /// Returns the <see cref="FamilyInstance.SuperComponent"/> of an instance
        /// nested inside another family instance, or null.
        /// </summary>
        private static Element GetSuperComponent(FamilyInstance inst)
        {
            // An exception is treated as not nested, so the instance goes on to the host checks.
            try { return inst.SuperComponent; } catch { return null; }
        }

        /// <summary>
        /// True when the element reference still resolves to a real element: it is
        /// valid and the document can return it by id. Returns false for null, an
        /// invalid element, or an element the document no longer holds.
        /// </summary>
        private static bool IsAlive(Document doc, Element e)
        {
            try
            {
                // A null parent or host is never alive, so callers never need their own null
                // check.
                if (e == null) return false;
                // A stale managed wrapper fails here before the document is asked.
                if (!e.IsValidObject) return false;
                // Even a valid object is dead if the document no longer returns anything for its
                // id.
                return doc.GetElement(e.Id) != null;
            }
            catch { return false; }
        }

        // ============================= Row helpers ===============================

        private static string GetSubjectText(FamilyInstance fi)
        {
            // Both names are read through helpers that catch exceptions and fall back to a fixed
            // text.
            string fam = GetFamilyName(fi);
            string typeName = GetTypeName(fi);
            // With both names present the subject is family name, separator, type name; with only
            // one, that one is used.
            if (!string.IsNullOrEmpty(fam) && !string.IsNullOrEmpty(typeName)) return fam + StringTable.CachedString983() + typeName;
            if (!string.IsNullOrEmpty(typeName)) return typeName;
            if (!string.IsNullOrEmpty(fam)) return fam;
            // The id-based text is reached only when both names are empty.
            return StringTable.GetString2418() + ElementSelection.ToIdText(fi.Id);
        }

        private static string GetCategoryName(Element e)
        {
            // A missing category or a failed read both give the same fallback text.
            try { return e.Category == null ? StringTable.cv() : e.Category.Name; }
            catch { return StringTable.cv(); }
        }

        private static string GetFamilyName(FamilyInstance fi)
        {
            // A missing symbol or a failed read gives the fallback instead of a family name.
            try { return fi.Symbol == null ? StringTable.cv() : fi.Symbol.FamilyName; }
            catch { return StringTable.cv(); }
        }

        private static string GetTypeName(FamilyInstance fi)
        {
            try { return fi.Symbol == null ? StringTable.cv() : fi.Symbol.Name; }
            catch { return StringTable.cv(); }
        }

        private static string GetLevelName(Document doc, Element element)
        {
            try
            {
                var levelId = element.LevelId;
                // Elements with no level, or the invalid id, get the fallback text.
                if (levelId == null || levelId == ElementId.InvalidElementId) return StringTable.cv();
                // An id that resolves to something other than a Level also gives the fallback.
                var lv = doc.GetElement(levelId) as Level;
                return lv == null ? StringTable.cv() : lv.Name;
            }
            catch { return StringTable.cv(); }
        }

        private static string GetLinkName(RevitLinkInstance link)
        {
            try
            {
                string n = link == null ? null : link.Name;
                // Blank or whitespace-only link names are replaced by a fixed text so the row's
                // Where and Reason always name something.
                return string.IsNullOrWhiteSpace(n) ? StringTable.LoadString4854() : n;
            }
            catch { return StringTable.LoadString4854(); }
        }
    }
}
