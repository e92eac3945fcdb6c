using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using CadWallImport;
using ElementPlacement;
using PELBEZA.Models;

namespace Alignment
{
    /// <summary>
    /// Aligns MEP system names in a document with the system names of placed content.
    ///
    /// What this module does:
    ///   (1) Baseline snapshot of pre-existing system ids in a document (these are never renamed).
    ///   (2) Mapping construction: visits the given element ids to extract CODE -> system name,
    ///       with conflict removal for codes that map to more than one name.
    ///   (3) Apply: each non-baseline MEPSystem is renamed to the majority target name of its
    ///       members, looked up through the mapping.
    /// </summary>
    public class SystemRenamer
    {
        /// <summary>
        /// Snapshot of all existing MEPSystem IDs in the document (used as a baseline that is
        /// excluded from renaming). Returns an empty set on failure.
        /// </summary>
        public static HashSet<ElementId> GetMepSystemIds(Document doc)
        {
            var result = new HashSet<ElementId>();
            if (doc == null) { return result; }
            try
            {
                // Every MEPSystem present now is recorded. RenameSystems filters these out, so
                // only systems created after this snapshot can be renamed.
                foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(MEPSystem)).ToElements())
                {
                    if (e != null) { result.Add(e.Id); }
                }
            }
            catch { }
            // If the loop throws partway, the ids gathered before the failure are still returned.
            return result;
        }

        /// <summary>
        /// Build a CODE -> system-name mapping by visiting the given IDs. Elements without a code or
        /// without an assigned system name are not counted; a code seen with two different system
        /// names is dropped from the mapping.
        ///
        /// Returns an empty dictionary (never throws) when input is null.
        /// </summary>
        public static Dictionary<string, string> BuildNameMap(Document doc, List<ElementId> visitIds, Transform transform)
        {
            // The comparers are ordinal, so two names that differ only in case count as a
            // conflict.
            var mapping = new Dictionary<string, string>(StringComparer.Ordinal);
            // A code removed for conflict stays blocked. Without this set, A->"X" then B->"Y"
            // would drop the code, and a third element C->"X" would put it back as if it were
            // unambiguous.
            var conflicted = new HashSet<string>(StringComparer.Ordinal);
            if (doc == null || visitIds == null) { return mapping; }

            // Each element has its own try, so a failing element drops only itself.
            foreach (var id in visitIds)
            {
                try
                {
                    var el = doc.GetElement(id);
                    if (el == null) { continue; }

                    // Keys here use the caller's transform, while RenameSystems keys hosts with
                    // Transform.Identity. A lookup only hits when both produce the same string.
                    string code = GeometryKeys.BuildGeometryKey(el, transform);
                    if (code == null || conflicted.Contains(code)) { continue; }

                    string sysName = GetAssignedSystemName(doc, el);
                    // Elements with no named system are ignored, so they can neither add a code
                    // nor cause a conflict.
                    if (string.IsNullOrEmpty(sysName)) { continue; }

                    string existing;
                    if (mapping.TryGetValue(code, out existing))
                    {
                        if (!string.Equals(existing, sysName, StringComparison.Ordinal))
                        {
                            mapping.Remove(code);
                            conflicted.Add(code);
                        }
                    }
                    else
                    {
                        mapping[code] = sysName;
                    }
                }
                catch { }
            }
            return mapping;
        }

        /// <summary>
        /// Name of the first system assigned to the element that has a non-empty Name. Returns null
        /// when there is none.
        /// </summary>
        private static string GetAssignedSystemName(Document doc, Element el)
        {
            // The first named system is taken in the order ConnectorHelpers yields them. An
            // element on several systems maps by that one only.
            foreach (var sysId in ConnectorHelpers.GetMepSystemIds(el))
            {
                try
                {
                    var sysEl = doc.GetElement(sysId);
                    if (sysEl != null && !string.IsNullOrEmpty(sysEl.Name))
                    {
                        return sysEl.Name;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Apply mapping to all MEPSystem elements (pipe systems / duct systems) in the document:
        /// each system whose members carry codes that hit the mapping is renamed to the majority
        /// target name (excluding baseline systems, skipping those already aligned, skipping names
        /// already taken in the document).
        ///
        /// All renames run in one transaction with warnings dismissed. If the transaction does not
        /// commit or anything throws, it is rolled back, the result rows are cleared and both counts
        /// are reset to zero.
        /// </summary>
        public List<SystemRenameRow> RenameSystems(Document doc,
            HashSet<ElementId> baselineSystemIds,
            List<ElementId> systemScopeIds,
            Dictionary<string, string> mapping,
            out int renamedCount,
            out int skippedCount)
        {
            var results = new List<SystemRenameRow>();
            renamedCount = 0;
            skippedCount = 0;
            if (doc == null || baselineSystemIds == null) { return results; }
            // With nothing to visit or nothing to look up, no transaction is opened and both
            // counts stay zero.
            if (systemScopeIds == null || systemScopeIds.Count == 0) { return results; }
            if (mapping == null || mapping.Count == 0) { return results; }

            var scopeSet = new HashSet<ElementId>(systemScopeIds);

            // Visit host candidates: compute each host's code -> target pairing and group the hosts
            // by the systems assigned to them.
            var hostTargetByHostId = new Dictionary<ElementId, string>();
            // This is keyed by system id and maps each system to the scope hosts that report it. A
            // system can gather voters this way even when its network enumeration misses them.
            var hostsByCode = new Dictionary<ElementId, List<ElementId>>();
            foreach (var id in systemScopeIds)
            {
                try
                {
                    var el = doc.GetElement(id);
                    if (el == null) { continue; }

                    string hostCode = GeometryKeys.BuildGeometryKey(el, Transform.Identity);
                    // Hosts whose code is not in the mapping are still grouped below. They add to
                    // a system's member count but cast no vote.
                    if (hostCode != null && mapping.TryGetValue(hostCode, out string target))
                    {
                        hostTargetByHostId[id] = target;
                    }

                    foreach (var sysId in ConnectorHelpers.GetMepSystemIds(el))
                    {
                        List<ElementId> hostList;
                        if (!hostsByCode.TryGetValue(sysId, out hostList))
                        {
                            hostList = new List<ElementId>();
                            hostsByCode[sysId] = hostList;
                        }
                        hostList.Add(id);
                    }
                }
                catch { }
            }
            // No host resolved to a target, so no system can win a vote.
            if (hostTargetByHostId.Count == 0) { return results; }

            List<Element> allSystems;
            try
            {
                // Baseline systems are removed here, so pre-existing systems are never evaluated
                // or reported.
                allSystems = new FilteredElementCollector(doc)
                    .OfClass(typeof(MEPSystem))
                    .ToElements()
                    .Where(e => e != null && !baselineSystemIds.Contains(e.Id))
                    .ToList();
            }
            catch
            {
                return results;
            }

            if (allSystems.Count == 0) { return results; }

            // The names are taken once and then extended with each new name, so two systems in the
            // batch cannot land on the same target.
            var existingNames = SnapshotExistingSystemNames(doc);

            // All rename attempts run inside one transaction: if it fails, every rename in the
            // batch is rolled back.
            using (var tx = new Transaction(doc, StringTable.GetCachedString2212()))
            {
                tx.Start();
                var handling = tx.GetFailureHandlingOptions();
                // Warnings are deleted so they do not hold up the commit. Errors are left to
                // normal handling.
                handling.SetFailuresPreprocessor(new WarningDismisser());
                tx.SetFailureHandlingOptions(handling);

                try
                {
                    foreach (var sys in allSystems)
                    {
                        List<ElementId> systemHosts;
                        hostsByCode.TryGetValue(sys.Id, out systemHosts);

                        var row = EvaluateAndRenameSystem(doc, sys, scopeSet, hostTargetByHostId, existingNames, systemHosts);
                        if (row != null)
                        {
                            results.Add(row);
                            if (row.Renamed)
                            {
                                renamedCount++;
                                // This reserves the new name for the rest of the loop.
                                existingNames.Add(row.FinalName);
                            }
                            else if (row.Reason == StringTable.GetCachedString2213())
                            {
                                skippedCount++;
                            }
                        }
                    }

                    // Any status other than Committed is treated as failure, because the rows and
                    // counts would otherwise describe renames that did not persist.
                    if (tx.Commit() != TransactionStatus.Committed)
                    {
                        renamedCount = 0;
                        skippedCount = 0;
                        results.Clear();
                    }
                }
                catch
                {
                    // Failures must not leave a half-renamed document behind.
                    try
                    {
                        // Rolling back a transaction that has already ended would throw inside the
                        // catch.
                        if (tx.HasStarted() && !tx.HasEnded())
                        {
                            tx.RollBack();
                        }
                    }
                    catch { }
                    renamedCount = 0;
                    skippedCount = 0;
                    results.Clear();
                }
            }

            return results;
        }

        /// <summary>
        /// Majority-rename a single MEP system by the target names of its members (network members
        /// plus hosts assigned to it). Skipped when a network member lies outside the scope, when no
        /// member has a target, when the top targets are tied, when the system already carries the
        /// target name, or when the target name is already taken in the document.
        /// </summary>
        private static SystemRenameRow EvaluateAndRenameSystem(Document doc,
            Element sys,
            HashSet<ElementId> scopeSet,
            Dictionary<ElementId, string> hostTargetByHostId,
            HashSet<string> existingNames,
            List<ElementId> hostsForCode)
        {
            // A null result means the element matched none of the types ExtractMemberIds reads,
            // which is different from an empty member list.
            List<ElementId> members = ExtractMemberIds(sys);
            var memberSet = new HashSet<ElementId>();
            bool hasMembers = members != null;
            if (hasMembers)
            {
                foreach (var m in members) { memberSet.Add(m); }
            }
            // Hosts that report this system are merged in. The set removes duplicates, so each
            // element votes at most once.
            if (hostsForCode != null)
            {
                foreach (var h in hostsForCode) { memberSet.Add(h); }
            }

            // The reason given for an empty system depends on whether its type could be read at
            // all.
            if (memberSet.Count == 0)
            {
                return new SystemRenameRow
                {
                    LinkName = StringTable.GetSharedString(),
                    Members = 0,
                    Renamed = false,
                    Reason = hasMembers ? StringTable.GetCachedString2214() : StringTable.GetCachedString2215()
                };
            }

            if (hasMembers)
            {
                // Only network members are checked against the scope. A single member outside it
                // rejects the whole system, and this is the only reason RenameSystems counts as
                // skipped.
                foreach (var m in members)
                {
                    if (!scopeSet.Contains(m))
                    {
                        return new SystemRenameRow
                        {
                            LinkName = StringTable.GetSharedString(),
                            Members = memberSet.Count,
                            Renamed = false,
                            Reason = StringTable.GetCachedString2213()
                        };
                    }
                }
            }

            var targetCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            // Each distinct member votes for its host's target, and members without a target do
            // not vote. For example, three members for "A", one for "B" and two without a target
            // give "A" the win, 3 to 1.
            foreach (var memberId in memberSet)
            {
                if (hostTargetByHostId.TryGetValue(memberId, out string target))
                {
                    int c;
                    targetCounts[target] = targetCounts.TryGetValue(target, out c) ? c + 1 : 1;
                }
            }

            if (targetCounts.Count == 0)
            {
                return new SystemRenameRow
                {
                    LinkName = StringTable.GetSharedString(),
                    Members = memberSet.Count,
                    Renamed = false,
                    Reason = StringTable.GetCachedString2216()
                };
            }

            var sorted = targetCounts.OrderByDescending(kv => kv.Value).ToList();
            if (sorted.Count > 1)
            {
                // Only the top two counts are compared, so 2-2-1 is a tie and 3-2-2 is not.
                if (sorted[0].Value == sorted[1].Value)
                {
                    return new SystemRenameRow
                    {
                        Members = memberSet.Count,
                        Renamed = false,
                        Reason = StringTable.GetCachedString2217()
                    };
                }
            }

            string finalName = sorted[0].Key;
            var row = new SystemRenameRow { LinkName = finalName, Members = memberSet.Count };

            string existingName = null;
            try { existingName = sys.Name; } catch { }
            // The comparison is ordinal. A system that already has the name still gets FinalName
            // set but is not counted as renamed.
            if (string.Equals(existingName, finalName, StringComparison.Ordinal))
            {
                row.Renamed = false;
                row.FinalName = finalName;
                row.Reason = StringTable.GetCachedString2218();
                return row;
            }

            // The name set is case-insensitive and includes this system's current name and the
            // names of baseline systems. A target that differs only in case from any of them is
            // treated as taken.
            if (existingNames.Contains(finalName))
            {
                row.Renamed = false;
                row.Reason = StringTable.GetCachedString2219();
                return row;
            }

            try
            {
                // The assignment can throw. Its message becomes the reason, and the loop continues
                // inside the same transaction.
                sys.Name = finalName;
                row.Renamed = true;
                row.FinalName = finalName;
            }
            catch (Exception ex)
            {
                row.Renamed = false;
                row.Reason = ex.Message;
            }

            return row;
        }

        /// <summary>
        /// This collects Elements plus the piping or duct network property. Each read has its own
        /// try, so one failing property does not discard the others, and the result is null only
        /// when none of the reads completed.
        /// </summary>
        private static List<ElementId> ExtractMemberIds(Element sys)
        {
            var members = new HashSet<ElementId>();
            bool typed = false;
            try
            {
                if (sys is MEPSystem mepsys)
                {
                    foreach (Element sub in mepsys.Elements)
                    {
                        if (sub != null) { members.Add(sub.Id); }
                    }
                    typed = true;
                }
            }
            catch { }
            try
            {
                if (sys is PipingSystem ps)
                {
                    foreach (Element sub in ps.PipingNetwork)
                    {
                        if (sub != null) { members.Add(sub.Id); }
                    }
                    typed = true;
                }
            }
            catch { }
            try
            {
                if (sys is MechanicalSystem ms)
                {
                    foreach (Element sub in ms.DuctNetwork)
                    {
                        if (sub != null) { members.Add(sub.Id); }
                    }
                    typed = true;
                }
            }
            catch { }
            if (!typed) { return null; }
            return members.ToList();
        }

        /// <summary>Snapshot the set of existing MEPSystem names; used to avoid landing on names already
        /// taken in this document during writes. Always returns a usable case-insensitive set.</summary>
        private static HashSet<string> SnapshotExistingSystemNames(Document doc)
        {
            // The set is case-insensitive, and because the collector is not filtered, baseline
            // names are included too.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(MEPSystem)).ToElements())
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(e?.Name)) { set.Add(e.Name); }
                    }
                    catch { }
                }
            }
            catch { }
            return set;
        }

        /// <summary>Deletes warning-level failures so they do not interrupt the rename transaction.</summary>
        private class WarningDismisser : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                foreach (FailureMessageAccessor message in failuresAccessor.GetFailureMessages())
                {
                    try
                    {
                        // Errors are left untouched, and Continue lets the transaction go on with
                        // the remaining failures.
                        if (message.GetSeverity() == FailureSeverity.Warning)
                        {
                            failuresAccessor.DeleteWarning(message);
                        }
                    }
                    catch { }
                }
                return FailureProcessingResult.Continue;
            }
        }
    }
}
