/*
 * Builds, applies and exchanges a workset map for a workshared Revit model. Read walks the model's
 * non-type elements and groups the ones whose workset can be set into rows keyed by a kind and key
 * from ClassifyElement, then merges in targets saved earlier. Plan matches each row's target name
 * against the user worksets, collects the element and target pairs that differ, and writes a
 * status onto each row. Apply moves those pairs inside one transaction group, halving any batch
 * that fails until single elements can be blamed. Save and Definitions keep the map in the model's
 * stored ruleset, and Export and Import carry the Kind, Key and Target columns through an Excel
 * workbook.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Elements;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using awa;
using ClosedXML.Excel;
using ElementPlacement;
using PELBEZA.Models;

namespace Updater
{
    // Workset map: groups the model's editable elements, records a target
    // workset per group in the model, moves the elements there and exchanges
    // the map through an Excel workbook.
    public static class WorksetMapService
    {
        /// <summary>
        /// Returns user worksets sorted by name, and an empty list if the collector throws, so
        /// callers get a list either way.
        /// </summary>
        public static List<Autodesk.Revit.DB.Workset> Worksets(Document doc)
        {
            try
            {
                return new FilteredWorksetCollector(doc)
                    .OfKind(WorksetKind.UserWorkset)
                    .OrderBy(w => w.Name)
                    .ToList();
            }
            catch
            {
                return new List<Autodesk.Revit.DB.Workset>();
            }
        }

        // Every editable, non-view-specific element grouped by kind and key,
        // each with the worksets those elements are actually on today.
        public static List<WorksetMapRow> Read(Document doc, IList<WorksetMapEntry> savedMap, out string notice)
        {
            // The notice stays null unless the document is unusable or some elements were skipped
            // as not movable.
            notice = null;
            Dictionary<string, WorksetMapRow> rows = new Dictionary<string, WorksetMapRow>(
                System.StringComparer.OrdinalIgnoreCase);
            // With no document or no worksharing, the method returns at once with a notice and no
            // rows, before any collector runs.
            if (doc == null || !doc.IsWorkshared)
            {
                notice = LicenseStrings.qj();
                return new List<WorksetMapRow>();
            }

            List<Autodesk.Revit.DB.Workset> userWorksets = Worksets(doc);
            // Only user worksets are keys here, so the ContainsKey test below drops elements on
            // any other kind of workset without counting them.
            var wsById = userWorksets.ToDictionary(
                w => w.Id.IntegerValue, w => w.Name);
            // This is kept alongside rows under the same row id and collects the distinct category
            // names seen in each group, for the Category column.
            var categoryNames = new Dictionary<string, HashSet<string>>(
                System.StringComparer.OrdinalIgnoreCase);
            // This counts elements that are skipped because their workset cannot be set directly:
            // a missing or read-only workset parameter, or a nested family instance. The count
            // becomes the notice at the end.
            int workshared = 0;
            foreach (Element element in new FilteredElementCollector(doc)
                         .WhereElementIsNotElementType())
            {
                try
                {
                    Category elementCategory = element.Category;
                    if (elementCategory == null || element.ViewSpecific)
                    {
                        continue;
                    }
                    int worksetId = element.WorksetId.IntegerValue;
                    if (!wsById.ContainsKey(worksetId))
                    {
                        continue;
                    }
                    Parameter wp = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    if (wp == null || wp.IsReadOnly)
                    {
                        workshared++;
                        continue;
                    }
                    FamilyInstance fi = element as FamilyInstance;
                    // A family instance with a SuperComponent is nested in another instance, so it
                    // is counted as skipped rather than grouped on its own.
                    if (fi != null && fi.SuperComponent != null)
                    {
                        workshared++;
                        continue;
                    }
                    ClassifyElement(doc, element, elementCategory, out string kind, out string key);
                    // The row id joins kind and key through WorksetMapEntry.Id, and the dictionary
                    // ignores case, so keys that differ only by case share a row.
                    string id = WorksetMapEntry.Id(kind, key);
                    if (!rows.TryGetValue(id, out WorksetMapRow row))
                    {
                        row = new WorksetMapRow { Kind = kind, Key = key };
                        rows[id] = row;
                        categoryNames[id] = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    }
                    // ElementIds and CurrentWorksets are appended together for every element,
                    // which is the index alignment that Plan relies on.
                    row.ElementIds.Add(ElementSelection.ToIdValue(element.Id));
                    row.CurrentWorksets.Add(worksetId);
                    categoryNames[id].Add(elementCategory.Name);
                }
                catch
                {
                    // One unreadable element must not abandon the audit.
                }
            }

            // Saved targets are keyed by the same identity as rows. Entries with a blank key are
            // ignored, a later duplicate overwrites an earlier one, and a null Target becomes
            // LicenseStrings.cv().
            Dictionary<string, string> targetByIdentity =
                new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (WorksetMapEntry s in savedMap
                ?? new List<WorksetMapEntry>())
            {
                if (s != null && !string.IsNullOrWhiteSpace(s.Key))
                {
                    targetByIdentity[WorksetMapEntry.Id(s.Kind, s.Key)] =
                        s.Target ?? LicenseStrings.cv();
                }
            }
            List<string> orderedNames = userWorksets
                .Select(w => w.Name)
                .ToList();
            foreach (var kv in rows)
            {
                WorksetMapRow r = kv.Value;
                // Category names are sorted before they are joined. For example, four categories
                // A, B, C, D give A, the gu separator and B, followed by ajg and the remaining
                // count of 2.
                var cats = categoryNames[kv.Key].OrderBy(n => n).ToList();
                // Keep the category list compact: two names and a count of the rest.
                r.Category = cats.Count <= 2
                    ? string.Join(LicenseStrings.gu(), cats)
                    : string.Join(LicenseStrings.gu(), cats.Take(2))
                      + LicenseStrings.ajg() + (cats.Count - 2);
                // Rank by element count, not set membership: a majority of 49
                // on its own workset is the answer, the 50th straggler on
                // another is the problem.
                r.NowOn = string.Join(LicenseStrings.gu(),
                    r.CurrentWorksets.GroupBy(w => w)
                        .OrderByDescending(g => g.Count())
                        .Take(2)
                        .Select(g => wsById[g.Key] + LicenseStrings.gk()
                            + g.Count().ToString(LicenseStrings.JK())
                            + LicenseStrings.gL()));
                // Only the two largest groups are written out. With counts of 40, 8 and 2 on three
                // worksets, the ajH marker is appended so the hidden third workset is still
                // signalled.
                if (r.CurrentWorksets.Distinct().Count() > 2)
                {
                    r.NowOn += LicenseStrings.ajH();
                }
                // The suggestion comes from the key and the workset names alone, and is set
                // whether or not a saved target exists.
                r.Suggested = WorksetNameMatcher.Suggest(r.Key, orderedNames);
                // A saved target is restored even when that workset no longer
                // exists, so the user can see it.
                if (targetByIdentity.TryGetValue(kv.Key, out string savedTarget))
                {
                    r.Target = savedTarget;
                }
            }

            if (workshared > 0)
            {
                // The skipped count is formatted with JK and followed by ajh. When nothing was
                // skipped, the notice stays null.
                notice = workshared.ToString(LicenseStrings.JK()) + LicenseStrings.ajh();
            }

            // Rows are ordered by Elements descending, so the largest groups come first, and rows
            // with equal Elements are ordered by Key.
            return rows.Values
                .OrderByDescending(r => r.Elements)
                .ThenBy(r => r.Key)
                .ToList();
        }

        /// <summary>
        /// The tests run in a fixed order: link instances, then CAD imports, then the category id
        /// list, then loadable family instances grouped by family name. Anything else falls back to
        /// the category name as key, with kind hk. Because the category test comes before the
        /// family test, a family instance in a listed category is grouped by its system-type label,
        /// not by its family.
        /// </summary>
        private static void ClassifyElement(Document doc, Element element,
            Category category, out string kind, out string key)
        {
            if (element is RevitLinkInstance)
            {
                kind = LicenseStrings.hk();
                string typeName = LicenseStrings.cv();
                try
                {
                    // If the type cannot be read, the default type name stays in place, so a link
                    // always gets a key.
                    Element type = doc.GetElement(element.GetTypeId());
                    if (type != null)
                    {
                        typeName = type.Name;
                    }
                }
                catch
                {
                }
                key = LicenseStrings.ajI() + typeName;
                return;
            }
            if (element is ImportInstance cad)
            {
                kind = LicenseStrings.hk();
                // CAD imports are split only into linked and not linked, each under a fixed key.
                key = cad.IsLinked ? LicenseStrings.ajJ() : LicenseStrings.aji();
                return;
            }
            if (System.Array.IndexOf(ModelCategories, ElementSelection.ToIdValue(category.Id)) >= 0)
            {
                string typeName = ResolveElementLabel(doc, element);
                // When no label resolves, the element falls back to kind hk with the category name
                // plus ajK as key, so unlabelled elements of each listed category form one group.
                kind = string.IsNullOrEmpty(typeName) ? LicenseStrings.hk() : LicenseStrings.ajj();
                key = string.IsNullOrEmpty(typeName)
                    ? category.Name + LicenseStrings.ajK() : typeName;
                return;
            }
            if (element is FamilyInstance)
            {
                try
                {
                    Family owner = ((FamilyInstance)element).Symbol.Family;
                    // In-place families, and any exception while reading the symbol, fall through
                    // to the category-name grouping below.
                    if (owner != null && !owner.IsInPlace)
                    {
                        kind = LicenseStrings.iR();
                        key = owner.Name;
                        return;
                    }
                }
                catch
                {
                }
            }
            kind = LicenseStrings.hk();
            key = category.Name;
        }

        /// <summary>
        /// Insulation and lining elements are read through their host, so they share the host's
        /// label. The result is the name of the first non-blank element referenced by the duct
        /// system type parameter, then by the piping system type parameter; if neither gives one,
        /// LicenseStrings.cv() is returned.
        /// </summary>
        public static string ResolveElementLabel(Document doc, Element element)
        {
            Element returnableElement = element;
            try
            {
                if (element is InsulationLiningBase insulation)
                {
                    Element host = doc.GetElement(insulation.HostElementId);
                    if (host != null)
                    {
                        returnableElement = host;
                    }
                }
            }
            catch
            {
            }
            foreach (BuiltInParameter builtIn in new[]
            {
                BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM,
                BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM
            })
            {
                try
                {
                    Parameter parameter = returnableElement.get_Parameter(builtIn);
                    if (parameter == null)
                    {
                        continue;
                    }
                    ElementId id = parameter.AsElementId();
                    // An unset reference is skipped so the second parameter still gets a chance.
                    if (id == null || id == ElementId.InvalidElementId)
                    {
                        continue;
                    }
                    Element named = doc.GetElement(id);
                    if (named != null && !string.IsNullOrWhiteSpace(named.Name))
                    {
                        return named.Name;
                    }
                }
                catch
                {
                }
            }
            return LicenseStrings.cv();
        }

        /// <summary>
        /// These are category id values compared through ElementSelection.ToIdValue in
        /// ClassifyElement. Elements in these categories are grouped by system-type label instead
        /// of by family.
        /// </summary>
        private static readonly long[] ModelCategories = new long[]
        {
            -2008044L,
            -2008049L,
            -2008055L,
            -2008050L,
            -2008122L,
            -2008000L,
            -2008010L,
            -2008016L,
            -2008020L,
            -2008123L,
            -2008124L
        };

        /// <summary>
        /// These are the column headings in the order written by Export.
        /// Import finds the first, second and fourth by name, so changing those
        /// breaks import of earlier workbooks.
        /// </summary>
        private static readonly string[] WorkbookHeaders = new[]
        {
            LicenseStrings.ajs(), LicenseStrings.EM(), LicenseStrings.hk(), LicenseStrings.ajT(),
            LicenseStrings.jg(), LicenseStrings.ajU(), LicenseStrings.aju()
        };

        /// <summary>
        /// All counts are in elements, not rows, and Plan fills them in a single pass over the
        /// rows.
        /// </summary>
        public sealed class WorksetPlan
        {
            // Elements that will be moved to their target.
            public int Movable;
            // Already where the map places them; never touched.
            public int AlreadyRight;

            // Elements in rows the map leaves blank.
            public int Unmapped;
            // Elements in rows whose target names no workset in this file.
            public int UnknownTargets;

            // Element id and target workset id, in row order.
            public readonly List<KeyValuePair<long, int>> ByTarget =
                new List<KeyValuePair<long, int>>();

            // Distinct target names with no matching workset in this file.
            public readonly List<string> UnknownWorksets =
                new List<string>();
        }

        /// <summary>
        /// Moved counts the elements in chunks that committed. Each RecordFailure adds one id and
        /// raises its reason's tally, so NotMoved equals the number of refusals.
        /// </summary>
        public sealed class MoveResult
        {
            public int Moved;
            public bool RolledBack;

            public int NotMoved()
            {
                return RefusedIds.Count;
            }

            public void RecordFailure(string reason, long elementId)
            {
                int count;
                // Two failures with the same reason text leave that reason at 2 and add two ids.
                Refused[reason] = Refused.TryGetValue(reason, out count) ? count + 1 : 1;
                RefusedIds.Add(elementId);
            }

            /// <summary>
            /// The ordinal comparer keeps reasons that differ only in case, such as holder names,
            /// as separate entries.
            /// </summary>
            public readonly Dictionary<string, int> Refused =
                new Dictionary<string, int>(
                    System.StringComparer.Ordinal);

            public readonly List<long> RefusedIds = new List<long>();
        }

        public static WorksetPlan Plan(
            IList<WorksetMapRow> rows, IList<Autodesk.Revit.DB.Workset> userWorksets)
        {
            WorksetPlan plan = new WorksetPlan();
            Dictionary<string, int> worksetIdByName =
                new Dictionary<string, int>(
                    System.StringComparer.OrdinalIgnoreCase);
            // Workset names are trimmed and matched without regard to case; if two names collide
            // after trimming, the later workset id wins.
            foreach (Autodesk.Revit.DB.Workset w in userWorksets)
            {
                worksetIdByName[w.Name.Trim()] = w.Id.IntegerValue;
            }
            foreach (WorksetMapRow row in rows)
            {
                // This writes Status onto the caller's rows, so the plan's findings show up in the
                // inventory itself.
                if (!row.IsMapped)
                {
                    plan.Unmapped += row.Elements;
                    // Say why, at the row, while the inventory is on screen.
                    row.Status = LicenseStrings.ajk();
                    continue;
                }
                int targetId;
                // The target is trimmed before the lookup, so a target of " walls " finds a
                // workset named Walls.
                if (!worksetIdByName.TryGetValue(row.Target.Trim(), out targetId))
                {
                    plan.UnknownTargets += row.Elements;
                    // The unknown-name list uses List.Contains on the target as typed, so it is
                    // deduplicated by exact text.
                    if (!plan.UnknownWorksets.Contains(row.Target))
                    {
                        plan.UnknownWorksets.Add(row.Target);
                    }
                    row.Status = LicenseStrings.ajL();
                    continue;
                }
                int wrong = 0;
                // ElementIds and CurrentWorksets are filled together in Read, so the
                // same index refers to the same element in both lists.
                for (int i = 0; i < row.ElementIds.Count; i++)
                {
                    // With target id 7 and elements on worksets 7, 7 and 3, AlreadyRight goes up
                    // by 2, one pair is queued, and the status becomes 1 followed by ajl.
                    if (row.CurrentWorksets[i] == targetId)
                    {
                        plan.AlreadyRight++;
                        continue;
                    }
                    plan.ByTarget.Add(new KeyValuePair<long, int>(
                        row.ElementIds[i], targetId));
                    wrong++;
                }
                plan.Movable += wrong;
                // State the finding where the user is already looking, rather
                // than requiring them to open a second window to learn it.
                row.Status = wrong == 0
                    ? LicenseStrings.ajM()
                    : wrong.ToString(LicenseStrings.JK()) + LicenseStrings.ajl();
            }
            return plan;
        }

        public static MoveResult Apply(Document doc,
            IList<KeyValuePair<long, int>> workable,
            System.Action<int, int> progress = null)
        {
            MoveResult stats = new MoveResult();
            // A null or empty list returns a zero result without opening any transaction.
            if (workable == null || workable.Count == 0)
            {
                return stats;
            }

            // Elements held by another user are recorded with the holder's
            // name and skipped.
            List<KeyValuePair<long, int>> toMove =
                new List<KeyValuePair<long, int>>();
            foreach (KeyValuePair<long, int> pair in workable)
            {
                try
                {
                    // If the checkout check throws, the element is kept for moving, and the write
                    // itself decides whether it can move.
                    if (WorksharingUtils.GetCheckoutStatus(
                        doc, ElementSelection.ToElementId(pair.Key), out string holder)
                            == CheckoutStatus.OwnedByOtherUser)
                    {
                        stats.RecordFailure(LicenseStrings.ajb()
                            + holder, pair.Key);
                        continue;
                    }
                }
                catch
                {
                }
                toMove.Add(pair);
            }

            using (TransactionGroup tg = new TransactionGroup(doc,
                LicenseStrings.ajm()))
            {
                tg.Start();

                // Transactions of at most 500 elements inside one group.
                for (int off = 0; off < toMove.Count; off += 500)
                {
                    // Each chunk is its own transaction, so 1,234 pairs run as chunks of 500, 500
                    // and 234, with progress reported as 500, 1000 and 1234 out of 1234.
                    MoveChunk(doc, toMove.GetRange(off,
                        System.Math.Min(500, toMove.Count - off)), stats);
                    if (progress != null)
                    {
                        progress(System.Math.Min(off + 500,
                            toMove.Count), toMove.Count);
                    }
                }

                // Assimilate merges the chunk transactions into one undo step. If the group does
                // not commit, RolledBack is set and Moved is reset below, while the recorded
                // refusals are kept.
                if (tg.Assimilate() != TransactionStatus.Committed)
                {
                    stats.RolledBack = true;
                }
            }

            if (stats.RolledBack)
            {
                // Nothing landed: report zero placed.
                stats.Moved = 0;
            }
            return stats;
        }

        /// <summary>
        /// This splits a failing batch in halves. A good half commits in its own transaction even
        /// when its sibling fails, so one bad element among 500 is isolated after about nine
        /// halvings while the rest still move.
        /// </summary>
        private static void MoveChunk(Document doc,
            List<KeyValuePair<long, int>> chunk,
            MoveResult stats)
        {
            if (chunk.Count == 0)
            {
                return;
            }
            string failure;
            if (WriteElements(doc, chunk, out failure))
            {
                stats.Moved += chunk.Count;
                return;
            }
            // The failure text of the last attempt is recorded against that single element, with
            // ajN used when there was no text.
            if (chunk.Count == 1)
            {
                // A single element that cannot be placed IS the reason,
                // with the element named so it can be checked by hand.
                stats.RecordFailure(failure ?? LicenseStrings.ajN(), chunk[0].Key);
                return;
            }
            int half = chunk.Count / 2;
            MoveChunk(doc, chunk.GetRange(0, half), stats);
            MoveChunk(doc, chunk.GetRange(half,
                chunk.Count - half), stats);
        }

        /// <summary>
        /// The write is all-or-nothing per chunk. Any exception or a failed commit rolls back every
        /// change in the chunk and returns false with a reason for MoveChunk.
        /// </summary>
        private static bool WriteElements(Document doc,
            List<KeyValuePair<long, int>> chunk, out string failure)
        {
            failure = null;
            FailureCollector collector = new FailureCollector();
            using (Transaction tx = new Transaction(doc, LicenseStrings.ajn()))
            {
                FailureHandlingOptions failureOptions =
                    tx.GetFailureHandlingOptions();
                // The collector has to be installed before Start so that it sees the failures
                // raised at commit. Clearing after rollback keeps those failures from being
                // carried into the next chunk's transaction.
                failureOptions.SetFailuresPreprocessor(collector);
                failureOptions.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(failureOptions);
                tx.Start();
                try
                {
                    foreach (KeyValuePair<long, int> pair in chunk)
                    {
                        Element e = doc.GetElement(ElementSelection.ToElementId(pair.Key));
                        if (e == null)
                        {
                            // An element that no longer exists is passed over, and the rest of the
                            // chunk is still written.
                            continue;
                        }
                        Parameter wp = e.get_Parameter(
                            BuiltInParameter.ELEM_PARTITION_PARAM);
                        if (wp == null || wp.IsReadOnly)
                        {
                            // A read-only workset parameter throws, so the whole chunk rolls back
                            // and the halving in MoveChunk isolates the element.
                            throw new System.InvalidOperationException(
                                LicenseStrings.ajO());
                        }
                        // The workset is changed by setting the parameter to the target workset's
                        // integer id.
                        if (!wp.Set(pair.Value))
                        {
                            throw new System.InvalidOperationException(
                                LicenseStrings.ajo());
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // The exception message becomes the refusal reason recorded for a
                    // single-element chunk.
                    failure = ex.Message;
                    try
                    {
                        tx.RollBack();
                    }
                    catch
                    {
                        // Never mask the failure that caused the rollback.
                    }
                    return false;
                }
                // Commit fails when the collector asks for a rollback, and the reason is then the
                // first error's text, or ajP if no text was read.
                if (tx.Commit() == TransactionStatus.Committed)
                {
                    return true;
                }
                failure = collector.FirstFailureText ?? LicenseStrings.ajP();
                return false;
            }
        }

        // Drop everything but errors. Warnings are deleted and the commit
        // proceeds; errors are left in place so the commit fails and the
        // transaction rolls back whole.
        private sealed class FailureCollector : IFailuresPreprocessor
        {
            /// <summary>
            /// Only the first readable error text is kept. A new collector is made for each
            /// transaction, so the text never leaks between chunks.
            /// </summary>
            public string FirstFailureText;

            public FailureProcessingResult PreprocessFailures(
                FailuresAccessor failures)
            {
                bool hadError = false;
                foreach (FailureMessageAccessor fma in
                    failures.GetFailureMessages())
                {
                    if (fma.GetSeverity() == FailureSeverity.Warning)
                    {
                        failures.DeleteWarning(fma);
                        continue;
                    }
                    hadError = true;
                    if (FirstFailureText == null)
                    {
                        try
                        {
                            FirstFailureText = fma.GetDescriptionText();
                        }
                        catch
                        {
                            // A message with no readable text is still an error.
                        }
                    }
                }
                // Returning ProceedWithRollBack on any error makes Commit report a non-committed
                // status rather than throw.
                return hadError
                    ? FailureProcessingResult.ProceedWithRollBack
                    : FailureProcessingResult.Continue;
            }
        }

        // Stores the mapped rows in the model's ruleset: mapped rows replace
        // their entry, unmapped rows drop it.
        public static bool Save(Document doc,
            IList<WorksetMapRow> rows,
            out string notice)
        {
            // The stored JSON is used when it can be read and parsed; otherwise a ruleset is built
            // through AuditRulesetCache so there is always one to update.
            notice = null;
            string storedJson = CadWallImport.RulesetStorage.ReadRuleset(doc, out string readNotice);
            AuditRuleset ruleset = null;
            if (!string.IsNullOrEmpty(storedJson))
            {
                ruleset = CadWallImport.RulesetSerializer.Deserialize(storedJson, out string parseNotice);
            }
            if (ruleset == null)
            {
                ruleset = CadWallImport.AuditRulesetCache.BuildAuditRuleset(doc, out MergeReport report);
            }
            // Entries are keyed by the same case-insensitive identity as rows, so a row replaces
            // its saved entry even if the case differs.
            Dictionary<string, WorksetMapEntry> entries =
                (ruleset.WorksetMap ?? new List<WorksetMapEntry>())
                .ToDictionary(e => WorksetMapEntry.Id(e.Kind, e.Key), e => e,
                    System.StringComparer.OrdinalIgnoreCase);
            foreach (WorksetMapRow row in rows)
            {
                // Each row only touches its own identity, so saved entries for keys not among the
                // rows are kept as they are.
                string id = WorksetMapEntry.Id(row.Kind, row.Key);
                if (row.IsMapped)
                {
                    entries[id] = new WorksetMapEntry
                    {
                        Kind = row.Kind,
                        Key = row.Key,
                        Target = row.Target.Trim()
                    };
                }
                else
                {
                    entries.Remove(id);
                }
            }
            // Sorting by Kind and then Key gives the stored map a stable order from one save to
            // the next.
            ruleset.WorksetMap = entries.Values
                .OrderBy(e => e.Kind)
                .ThenBy(e => e.Key)
                .ToList();
            // Writing the ruleset changes the document, so it runs in its own transaction, which
            // is rolled back with WriteRuleset's notice when the write fails. The timestamp is
            // UTC, formatted with EY.
            using (Transaction tx = new Transaction(doc, LicenseStrings.ajp()))
            {
                tx.Start();
                if (!CadWallImport.RulesetStorage.WriteRuleset(doc, CadWallImport.RulesetSerializer.Serialize(ruleset),
                    System.DateTime.UtcNow.ToString(LicenseStrings.EY()), out notice))
                {
                    tx.RollBack();
                    return false;
                }
                return tx.Commit() == TransactionStatus.Committed;
            }
        }

        // The map saved in this model; empty when none can be read.
        public static List<WorksetMapEntry> Definitions(Document doc)
        {
            try
            {
                // This reads through BuildAuditRuleset rather than the raw stored ruleset. An
                // exception or a null map gives an empty list.
                return CadWallImport.AuditRulesetCache.BuildAuditRuleset(doc, out MergeReport report).WorksetMap
                    ?? new List<WorksetMapEntry>();
            }
            catch
            {
                return new List<WorksetMapEntry>();
            }
        }

        public static void Export(IList<WorksetMapRow> rows,
            IList<string> worksetNames, string path)
        {
            using (XLWorkbook workbook = new XLWorkbook())
            {
                IXLWorksheet ws = workbook.Worksheets.Add(LicenseStrings.ajQ());
                // Headers go in row 1 in WorkbookHeaders order, and each data row below writes the
                // same seven fields in that order, starting at row 2.
                for (int i = 0; i < WorkbookHeaders.Length; i++)
                {
                    ws.Cell(1, i + 1).Value = WorkbookHeaders[i];
                }
                int line = 2;
                foreach (WorksetMapRow r in rows)
                {
                    ws.Cell(line, 1).Value = r.Kind;
                    ws.Cell(line, 2).Value = r.Key;
                    ws.Cell(line, 3).Value = r.Category;
                    ws.Cell(line, 4).Value = r.Target;
                    ws.Cell(line, 5).Value = r.Elements;
                    ws.Cell(line, 6).Value = r.NowOn;
                    ws.Cell(line, 7).Value = r.Suggested;
                    line++;
                }
                ws.Row(1).Style.Font.Bold = true;
                // Column widths are measured only from row 1 to row 200 at most; with 1,000 rows,
                // rows beyond 200 do not affect the widths.
                ws.Columns().AdjustToContents(1, System.Math.Min(line, 200));

                // The browsable list, on its own sheet, to copy targets from.
                IXLWorksheet names = workbook.Worksheets.Add(LicenseStrings.Qz());
                names.Cell(1, 1).Value = LicenseStrings.ajq();
                // Workset names are listed under a heading in row 1, starting at row 2, in the
                // order the caller passes them.
                for (int i = 0; i < worksetNames.Count; i++)
                {
                    names.Cell(i + 2, 1).Value = worksetNames[i];
                }

                // A third sheet holds three guide lines, after which the workbook is written to
                // the given path.
                IXLWorksheet guide = workbook.Worksheets.Add(LicenseStrings.hu());
                guide.Cell(1, 1).Value = LicenseStrings.ajR();
                guide.Cell(2, 1).Value = LicenseStrings.ajr();
                guide.Cell(3, 1).Value = LicenseStrings.ajS();
                workbook.SaveAs(path);
            }
        }

        public static List<WorksetMapEntry> Import(string path)
        {
            List<WorksetMapEntry> entries = new List<WorksetMapEntry>();
            using (XLWorkbook workbook = new XLWorkbook(path))
            {
                // The map sheet is found by its name, ignoring case, and otherwise the first sheet
                // is used.
                IXLWorksheet ws = workbook.Worksheets
                    .FirstOrDefault(s => string.Equals(s.Name,
                        LicenseStrings.ajQ(),
                        System.StringComparison.OrdinalIgnoreCase))
                    ?? workbook.Worksheet(1);

                // Resolve columns by header, so a reordered sheet still reads.
                var headers = new Dictionary<string, int>(
                    System.StringComparer.OrdinalIgnoreCase);
                IXLColumn used = ws.LastColumnUsed();
                // Headers are trimmed and looked up without regard to case. If a heading repeats,
                // the later column wins.
                for (int c = 1; c <= (used == null ? 0 : used.ColumnNumber()); c++)
                {
                    headers[ws.Cell(1, c).GetString().Trim()] = c;
                }
                int kindCol;
                int keyCol;
                int wsCol;
                // A sheet missing any of the kind, key or target headers throws
                // InvalidDataException, and no entries are returned.
                if (!headers.TryGetValue(LicenseStrings.ajs(), out kindCol) ||
                    !headers.TryGetValue(LicenseStrings.EM(), out keyCol) ||
                    !headers.TryGetValue(LicenseStrings.ajT(), out wsCol))
                {
                    throw new System.IO.InvalidDataException(
                        LicenseStrings.ajt());
                }

                IXLRow last = ws.LastRowUsed();
                // A sheet with no used rows yields an empty list. Rows with a blank key are
                // skipped, and the remaining columns such as Category and Elements are not read.
                for (int row = 2; last != null && row <= last.RowNumber(); row++)
                {
                    string key = ws.Cell(row, keyCol).GetString().Trim();
                    if (key.Length == 0)
                    {
                        continue;
                    }
                    entries.Add(new WorksetMapEntry
                    {
                        Kind = ws.Cell(row, kindCol).GetString().Trim(),
                        Key = key,
                        Target = ws.Cell(row, wsCol).GetString().Trim()
                    });
                }
            }
            return entries;
        }
    }
}
