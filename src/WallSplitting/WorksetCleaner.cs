/*
 * Lists the user worksets of a workshared model that may be removed, and deletes the ones the user
 * selects. GetWorksetRows builds one OldWorksetRow per eligible workset. It takes element counts
 * from CountElementsByWorkset, checks the workset owner and asks Revit whether the workset can be
 * deleted, then sorts the rows. DeleteWorksets takes those same row objects back. It may switch
 * the active workset, then deletes each selected, deletable row in its own transaction inside one
 * transaction group. It writes each row's Status in place and returns the totals in a
 * DeletionSummary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using Resources = PELBEZA.Resources;

namespace WallSplitting
{
    /// <summary>
    /// Workset Cleanup — lists user worksets that may be removed and deletes the selected ones.
    /// Deleting a workset moves elements still assigned to it to the caller's leftovers workset; the whole
    /// operation runs in one Transaction Group.
    /// </summary>
    public static class WorksetCleaner
    {
        /// <summary>
        /// Worksets eligible for cleanup. Worksets whose trimmed name is in excludeNames are left out; the first
        /// of them serves as the reference workset for the deletability check.
        /// </summary>
        public static List<OldWorksetRow> GetWorksetRows(Document doc, System.Collections.Generic.ICollection<string>? excludeNames)
        {
            // A null or non-workshared document yields an empty list.
            var list = new List<OldWorksetRow>();
            if (doc == null || !doc.IsWorkshared)
            {
                return list;
            }

            // A null excludeNames counts as no exclusions. Matching ignores case and uses trimmed
            // names, so both " Shared" and "shared" match an entry "SHARED".
            var excluded = new HashSet<string>(excludeNames ?? new string[0], StringComparer.OrdinalIgnoreCase);
            // Keeps every user workset, excluded ones too, because the reference workset is picked
            // from the excluded ones further down.
            var worksets = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToList();
            // User worksets eligible for removal: everything except excluded names.
            var eligible = worksets.Where(w => !excluded.Contains((w.Name ?? Resources.Strings.Common_EmptyText).Trim())).ToList();
            // Returning here skips the element-counting pass over the whole document.
            if (eligible.Count == 0)
            {
                return list;
            }

            var counts = CountElementsByWorkset(doc);
            var user = Resources.Strings.Common_EmptyText;
            // If the username cannot be read, user keeps the Common_EmptyText fallback.
            try { user = doc.Application.Username ?? Resources.Strings.Common_EmptyText; } catch { /* ignore */ }
            // This is the first excluded workset in collector order. It is only the move target
            // for the deletability check. When no workset is excluded it is null, the check is
            // skipped, and only an owner check can block a row.
            var active = worksets.FirstOrDefault(w => excluded.Contains((w.Name ?? Resources.Strings.Common_EmptyText).Trim()));
            foreach (var ws in eligible)
            {
                var wsId = ws.Id.IntegerValue;
                // A workset with no counted elements leaves elementCount at 0.
                counts.TryGetValue(wsId, out var elementCount);
                var row = new OldWorksetRow { Name = ws.Name, IdValue = wsId, Elements = elementCount };

                var owner = Resources.Strings.Common_EmptyText;
                try { owner = ws.Owner ?? Resources.Strings.Common_EmptyText; } catch { /* ignore */ }
                // A workset owned by someone other than the current user, compared ignoring case,
                // is marked undeletable and its status names that owner.
                if (owner.Length > 0 && !string.Equals(owner, user, StringComparison.OrdinalIgnoreCase))
                {
                    row.CanDelete = false;
                    row.Status = Resources.Strings.Worksets_StatusCheckedOutBy + owner;
                }
                else if (active != null)
                {
                    // Ask Revit up front whether the workset can be deleted.
                    try
                    {
                        // The target here is the reference workset, not the id later passed to
                        // DeleteWorksets, so that method checks again against its own target.
                        var settings = new DeleteWorksetSettings(DeleteWorksetOption.MoveElementsToWorkset, active.Id);
                        if (!WorksetTable.CanDeleteWorkset(doc, ws.Id, settings))
                        {
                            row.CanDelete = false;
                            row.Status = Resources.Strings.Worksets_StatusCannotDelete;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure of the check blocks the row and shows the exception text as
                        // its status.
                        row.CanDelete = false;
                        row.Status = ex.Message;
                    }
                }

                if (row.CanDelete)
                {
                    // Rows still deletable get a count status, for example 12 elements gives "12"
                    // plus the suffix.
                    row.Status = elementCount == 0
                        ? Resources.Strings.Worksets_StatusEmpty
                        : elementCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + Resources.Strings.Worksets_StatusSuffixElements;
                    // Only empty worksets start selected, so by default a run deletes nothing that
                    // holds elements.
                    row.IsSelected = elementCount == 0;
                }

                list.Add(row);
            }

            // Fullest worksets come first, and ties sort by name ignoring case. For example, A(0),
            // b(5) and C(5) become b, C, A.
            return list.OrderByDescending(r => r.Elements).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns a map from WorksetId.IntegerValue to the number of elements on that workset.
        /// </summary>
        public static Dictionary<int, int> CountElementsByWorkset(Document doc)
        {
            var dict = new Dictionary<int, int>();
            // Both instances and element types are counted, since deleting a workset moves both
            // off it. A failing pass is skipped and leaves its counts out.
            foreach (var isType in new[] { false, true })
            {
                try
                {
                    var collector = new FilteredElementCollector(doc);
                    // The first pass counts instances and the second counts element types. Both
                    // add to the same dictionary.
                    foreach (var el in isType ? collector.WhereElementIsElementType() : collector.WhereElementIsNotElementType())
                    {
                        try
                        {
                            // An element whose workset id cannot be read is skipped and not
                            // counted.
                            var wid = el.WorksetId.IntegerValue;
                            dict[wid] = dict.TryGetValue(wid, out var c) ? c + 1 : 1;
                        }
                        catch { /* ignore element */ }
                    }
                }
                catch { /* ignore document */ }
            }

            return dict;
        }

        // ------------------------------------------------------------------------------------------ delete

        /// <summary>
        /// Deletes the rows marked for deletion, moving their elements to activeWorksetId. If the active workset
        /// is among them, activeWorksetId becomes the active workset first.
        /// </summary>
        public static DeletionSummary DeleteWorksets(Document doc, IList<OldWorksetRow> rows, int activeWorksetId)
        {
            var result = new DeletionSummary();
            // A null rows list counts as empty. A row must be both selected and deletable to be
            // processed.
            var sel = (rows ?? new List<OldWorksetRow>()).Where(r => r.IsSelected && r.CanDelete).ToList();
            if (sel.Count == 0)
            {
                return result;
            }

            var worksetTable = doc.GetWorksetTable();
            try
            {
                // If the current active workset is about to be deleted, activeWorksetId is made
                // active first, outside the transaction group. Any failure leaves the active
                // workset unchanged and ActiveWorksetChanged false.
                var active = worksetTable.GetActiveWorksetId().IntegerValue;
                if (sel.Any(r => r.IdValue == active))
                {
                    worksetTable.SetActiveWorksetId(new WorksetId(activeWorksetId));
                    result.ActiveWorksetChanged = true;
                }
            }
            catch { /* ignore */ }

            // The group wraps one transaction per workset so that they merge into a single undo
            // step through Assimilate.
            using (var tg = new TransactionGroup(doc, Resources.Strings.Worksets_TransactionGroup))
            {
                tg.Start();
                foreach (var row in sel)
                {
                    var wsId = new WorksetId(row.IdValue);
                    // Every deleted workset's elements move to activeWorksetId.
                    var settings = new DeleteWorksetSettings(DeleteWorksetOption.MoveElementsToWorkset, new WorksetId(activeWorksetId));
                    try
                    {
                        // A row Revit refuses is reported in Messages and left out of the totals,
                        // but the loop goes on.
                        if (!WorksetTable.CanDeleteWorkset(doc, wsId, settings))
                        {
                            row.Status = Resources.Strings.Worksets_StatusCannotDelete;
                            result.Messages.Add(row.Name + Resources.Strings.Worksets_WarnCannotDeleteSuffix);
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        row.Status = ex.Message;
                        result.Messages.Add(row.Name + Resources.Strings.Common_WarningSeparator + ex.Message);
                        continue;
                    }

                    // A fresh suppressor per transaction means FailureText describes only this
                    // deletion.
                    var steps = new FailureWarningSuppressor();
                    using (var t = new Transaction(doc, Resources.Strings.Worksets_TxDelete + row.Name))
                    {
                        var fho = t.GetFailureHandlingOptions();
                        fho.SetFailuresPreprocessor(steps);
                        // Failure messages are cleared after a rollback, so a failed deletion
                        // leaves no pending failures behind.
                        fho.SetClearAfterRollback(true);
                        t.SetFailureHandlingOptions(fho);
                        t.Start();
                        try
                        {
                            WorksetTable.DeleteWorkset(doc, wsId, settings);
                        }
                        catch (Exception ex)
                        {
                            // Rolls back the started transaction before continuing. The using
                            // block then disposes it.
                            try { t.RollBack(); } catch { /* ignore */ }
                            row.Status = ex.Message;
                            result.Messages.Add(row.Name + Resources.Strings.Common_WarningSeparator + ex.Message);
                            continue;
                        }

                        // Success needs both a committed transaction and the workset gone from the
                        // collector. Otherwise the first error text, or a generic warning, becomes
                        // the row status.
                        if (t.Commit() != TransactionStatus.Committed || WorksetStillExists(doc, row.IdValue))
                        {
                            var why = steps.FailureText ?? Resources.Strings.Worksets_WarningNotDeleted;
                            row.Status = why;
                            result.Messages.Add(row.Name + Resources.Strings.Common_WarningSeparator + why);
                            continue;
                        }
                    }

                    result.DeletedCount++;
                    // Adds the element count taken when the rows were listed, not a fresh count.
                    result.ElementCount += row.Elements;
                    row.Status = Resources.Strings.Worksets_StatusDeleted;
                }

                // If assimilation fails, the totals reset to zero, while row statuses and the
                // earlier messages stay as they were.
                if (tg.Assimilate() != TransactionStatus.Committed)
                {
                    result.Messages.Add(Resources.Strings.Worksets_WarningGroupFailed);
                    result.DeletedCount = 0;
                    result.ElementCount = 0;
                }
            }

            return result;
        }

        private static bool WorksetStillExists(Document doc, int worksetId)
        {
            try
            {
                // Only user worksets are searched. If the collector throws, the method reports
                // false, which the caller reads as deleted.
                return new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).Any(w => w.Id.IntegerValue == worksetId);
            }
            catch { return false; }
        }

        /// <summary>Result of a delete run.</summary>
        public sealed class DeletionSummary
        {
            /// <summary>
            /// Number of worksets whose deletion committed and that no longer exist.
            /// </summary>
            public int DeletedCount;
            /// <summary>
            /// Sum of the listed element counts of the deleted worksets.
            /// </summary>
            public int ElementCount;
            /// <summary>
            /// True when the active workset was switched to the move target before deleting.
            /// </summary>
            public bool ActiveWorksetChanged;
            /// <summary>
            /// One line per skipped or failed workset: the name, then the reason.
            /// </summary>
            public readonly List<string> Messages = new List<string>();
        }

        /// <summary>Swallows Revit warnings and remembers the first real error.</summary>
        private sealed class FailureWarningSuppressor : IFailuresPreprocessor
        {
            /// <summary>
            /// Description of the first non-warning failure seen. It stays null if there were only
            /// warnings or if reading the text failed.
            /// </summary>
            public string? FailureText;

            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                var hasErrors = false;
                // Warnings are deleted so they do not stop the commit. Any other severity counts
                // as an error.
                foreach (var fm in accessor.GetFailureMessages())
                {
                    if (fm.GetSeverity() == FailureSeverity.Warning)
                    {
                        accessor.DeleteWarning(fm);
                        continue;
                    }

                    hasErrors = true;
                    if (FailureText == null)
                    {
                        try { FailureText = fm.GetDescriptionText(); } catch { /* ignore */ }
                    }
                }

                // Any error rolls the whole transaction back. With only warnings, processing
                // continues and the commit can succeed.
                return hasErrors ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }
    }
}
