/*
 * Changes the types of paired elements in a target Revit document so that each one takes the type
 * of its paired element in a source document. Each element's type is matched by a key built from
 * its family name and type name. SwapElementTypes resolves each pair and can limit the work to the
 * target ids in a filter set. It groups mismatched elements by the target type to apply, then
 * changes each group in its own transaction. A FailureHandler removes warnings and rolls back a
 * group on any more serious failure. The counts and capped, de-duplicated messages go into a
 * SwapReport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alignment;
using App.Resources;
using Autodesk.Revit.DB;

namespace ElementPlacement
{
    public class TypeSwapper
    {
        /// <summary>
        /// Pair keys are source element ids and values are target element ids. The result is always
        /// a report and is never null; exceptions end up as counts, messages or ErrorMessage
        /// instead of propagating.
        /// </summary>
        public SwapReport SwapElementTypes(Document targetDocument, Document sourceDocument, ElementPairBuffer pairs,
            ICollection<ElementId> filterIds)
        {
            var report = new SwapReport();
            // Null documents or an empty buffer give a report with every count at zero.
            if (targetDocument == null || sourceDocument == null || pairs == null || pairs.ElementPairs.Count == 0)
                return report;
            try
            {
                // Holds the filter as numeric id values. If filterIds is null or empty, or none of
                // its ids convert, the set stays empty and every pair is allowed. For example,
                // filterIds {5, 9} admits only target elements whose id value is 5 or 9.
                var allowedIds = new HashSet<long>();
                if (filterIds != null)
                {
                    foreach (var current in filterIds)
                    {
                        try
                        {
                            allowedIds.Add(ElementSelection.ToIdValue(current));
                        }
                        catch
                        {
                        }
                    }
                }

                // Built once from the target document, so each source type key is resolved against
                // types that already exist there.
                var typeLookup = BuildTypeLookup(targetDocument);
                // Grouping by the type to apply lets each target type be activated once and
                // swapped in one transaction.
                var candidatesByType =
                    new Dictionary<ElementId, List<SwapCandidate>>();
                foreach (var keyValuePair in pairs.ElementPairs)
                {
                    // Incremented before any lookup, so pairs that are later skipped are still
                    // counted as processed.
                    report.SetProcessedCount(report.ProcessedCount() + 1);
                    Element source;
                    try
                    {
                        source = sourceDocument.GetElement(keyValuePair.Key);
                    }
                    catch
                    {
                        continue;
                    }

                    Element target;
                    try
                    {
                        target = targetDocument.GetElement(keyValuePair.Value);
                    }
                    catch
                    {
                        continue;
                    }

                    if (source != null && target != null)
                    {
                        // An id that fails to convert is skipped only while a filter is active.
                        if (allowedIds.Count > 0)
                        {
                            long targetId;
                            try
                            {
                                targetId = ElementSelection.ToIdValue(target.Id);
                            }
                            catch
                            {
                                continue;
                            }

                            if (!allowedIds.Contains(targetId))
                                continue;
                        }

                        // Pairs with an empty key on either side are skipped without being counted
                        // as mismatches. The comparison is case-sensitive, but the type lookup
                        // below is not.
                        var sourceTypeKey = GetTypeKey(source);
                        var targetTypeKey = GetTypeKey(target);
                        if (!string.IsNullOrEmpty(sourceTypeKey) && !string.IsNullOrEmpty(targetTypeKey) &&
                            !string.Equals(sourceTypeKey, targetTypeKey, StringComparison.Ordinal))
                        {
                            report.SetMismatchCount(report.MismatchCount() + 1);
                            ElementId typeId;
                            // Missing means no element type in the target document has the
                            // source's family and type name.
                            if (!typeLookup.TryGetValue(sourceTypeKey, out typeId))
                            {
                                report.SetMissingTypeCount(report.MissingTypeCount() + 1);
                                AddMessage(report, StringTable.CachedString989() + sourceTypeKey + StringTable.GetString2407());
                            }
                            else
                            {
                                bool valid;
                                try
                                {
                                    // A type that the element cannot take, or a check that throws,
                                    // is only counted. No message is added.
                                    valid = target.IsValidType(typeId);
                                }
                                catch
                                {
                                    valid = false;
                                }

                                if (!valid)
                                {
                                    report.SetInvalidTypeCount(report.InvalidTypeCount() + 1);
                                }
                                else
                                {
                                    List<SwapCandidate> candidates;
                                    // Creates the candidate list the first time a type id is seen.
                                    if (!candidatesByType.TryGetValue(typeId, out candidates))
                                        candidatesByType[typeId] = candidates = new List<SwapCandidate>();
                                    candidates.Add(new SwapCandidate
                                    {
                                        TargetId = target.Id, CurrentTypeName = targetTypeKey, SourceTypeName = sourceTypeKey
                                    });
                                }
                            }
                        }
                    }
                }

                // Skips all transaction work when nothing qualified.
                if (candidatesByType.Count == 0)
                    return report;
                foreach (var current in candidatesByType)
                {
                    var candidates = current.Value;
                    if (candidates.Count != 0)
                    {
                        // The swap-count key and the messages use the names of the first candidate
                        // only, even if others in the group had different current types.
                        var first = candidates[0];
                        var sourceTypeName = first.SourceTypeName;
                        var currentTypeName = first.CurrentTypeName;
                        try
                        {
                            // An inactive FamilySymbol is activated in its own committed
                            // transaction before the swap. If activation fails, the failure is
                            // ignored and the swap is still attempted.
                            if (targetDocument.GetElement(current.Key) is FamilySymbol familySymbol && !familySymbol.IsActive)
                            {
                                using var transaction = new Transaction(targetDocument, StringTable.GetString2408());
                                transaction.Start();
                                familySymbol.Activate();
                                transaction.Commit();
                            }
                        }
                        catch
                        {
                        }

                        // A new handler per group means an error in one group does not mark the
                        // groups after it.
                        var queuedFailuresHandler = new FailureHandler();
                        using (var transaction = new Transaction(targetDocument, StringTable.GetString2409()))
                        {
                            transaction.Start();
                            var handlingOptions = transaction.GetFailureHandlingOptions();
                            handlingOptions.SetFailuresPreprocessor(queuedFailuresHandler);
                            // With this option the failures are cleared when the preprocessor
                            // forces a rollback.
                            handlingOptions.SetClearAfterRollback(true);
                            transaction.SetFailureHandlingOptions(handlingOptions);
                            var changed = 0;
                            try
                            {
                                foreach (var candidate in candidates)
                                {
                                    try
                                    {
                                        // The element is fetched again by id inside the
                                        // transaction. An element that is gone, or a ChangeTypeId
                                        // that throws, is simply left out of changed.
                                        var element = targetDocument.GetElement(candidate.TargetId);
                                        if (element != null)
                                        {
                                            element.ChangeTypeId(current.Key);
                                            ++changed;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }

                                // Regenerates the document so the type changes take effect before
                                // Commit runs the failure preprocessor.
                                targetDocument.Regenerate();
                                // Swaps count only if the commit succeeded and no error-severity
                                // failure was seen. changed counts only the elements whose
                                // ChangeTypeId did not throw.
                                if (transaction.Commit() == TransactionStatus.Committed &&
                                    !queuedFailuresHandler.HasErrors())
                                {
                                    report.SetSwappedCount(report.SwappedCount() + changed);
                                    // Accumulates per source/current name pair across groups. For
                                    // example, two groups with the same names that change 3 and 2
                                    // elements give a value of 5.
                                    var key = sourceTypeName + StringTable.GetString2410() + currentTypeName + StringTable.StringAt697();
                                    int swappedBefore;
                                    report.SwapCounts()[key] = report.SwapCounts().TryGetValue(key, out swappedBefore) ? swappedBefore + changed : changed;
                                }
                                else if (queuedFailuresHandler.HasErrors())
                                {
                                    // Counts the whole group as rolled back, including candidates
                                    // whose ChangeTypeId had already thrown.
                                    report.SetRolledBackCount(report.RolledBackCount() + candidates.Count);
                                    AddMessage(report,
                                        StringTable.CachedString989() + sourceTypeName + StringTable.GetString2411() +
                                        candidates.Count.ToString(StringTable.CachedString955()) +
                                        StringTable.GetString2412() + StringTable.GetString2413());
                                }
                                else
                                {
                                    // Reached when Commit returns a status other than Committed
                                    // and the handler saw no error.
                                    report.SetFailedCount(report.FailedCount() + candidates.Count);
                                    AddMessage(report,
                                        StringTable.CachedString989() + sourceTypeName + StringTable.GetString2414() +
                                        candidates.Count.ToString(StringTable.CachedString955()) +
                                        StringTable.CachedString1225());
                                }
                            }
                            catch (Exception ex)
                            {
                                // The rollback is attempted only if the transaction is still open.
                                // Errors from the rollback itself are ignored so that the group is
                                // still reported as failed.
                                try
                                {
                                    if (transaction.HasStarted() && !transaction.HasEnded())
                                        transaction.RollBack();
                                }
                                catch
                                {
                                }

                                report.SetFailedCount(report.FailedCount() + candidates.Count);
                                AddMessage(report, StringTable.CachedString989() + sourceTypeName + StringTable.GetStringAt1631() + ex.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception stops the remaining work, and the counts gathered so far
                // stay in the report.
                report.SetErrorMessage(ex.Message);
            }

            return report;
        }

        /// <summary>
        /// Maps every element type in the document to its id, using the same family and type name
        /// format that GetTypeKey produces. Matching ignores case, and a failure on one type only
        /// skips that type.
        /// </summary>
        private static Dictionary<string, ElementId> BuildTypeLookup(Document document)
        {
            var dictionary = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var collector = new FilteredElementCollector(document).WhereElementIsElementType();
                foreach (var elementType in collector.OfType<ElementType>())
                {
                    try
                    {
                        var key = elementType.FamilyName + StringTable.CachedString983() + elementType.Name;
                        // When two types produce the same key, the first one collected keeps its
                        // id.
                        if (!dictionary.ContainsKey(key))
                            dictionary[key] = elementType.Id;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return dictionary;
        }

        /// <summary>
        /// Returns StringTable.cv() whenever no key can be formed, including when an exception is
        /// thrown.
        /// </summary>
        private static string GetTypeKey(Element element)
        {
            try
            {
                // A family instance's symbol is used directly. Other elements are resolved through
                // their type id.
                if (element is FamilyInstance familyInstance && familyInstance.Symbol != null)
                    return familyInstance.Symbol.FamilyName + StringTable.CachedString983() + familyInstance.Symbol.Name;
                var elementType = element.Document.GetElement(element.GetTypeId()) as ElementType;
                if (elementType == null)
                    return StringTable.cv();
                var str = StringTable.cv();
                try
                {
                    // A FamilyName that throws or is null falls back to StringTable.cv(), and that
                    // blocks the key.
                    str = elementType.FamilyName ?? StringTable.cv();
                }
                catch
                {
                }

                // Without a family name no key is formed, so elements whose type has no family
                // name are never swapped.
                return string.IsNullOrEmpty(str) ? StringTable.cv() : str + StringTable.CachedString983() + elementType.Name;
            }
            catch
            {
                return StringTable.cv();
            }
        }


        /// <summary>
        /// Keeps the message list to at most 30 entries and drops exact duplicates, so a large run
        /// cannot flood the report.
        /// </summary>
        private static void AddMessage(SwapReport report, string message)
        {
            if (report.Messages().Count >= 30 || report.Messages().Contains(message))
                return;
            report.Messages().Add(message);
        }

        /// <summary>
        /// Holds mutable results that only SwapElementTypes fills in. Each count is read and
        /// written through getter and setter method pairs.
        /// </summary>
        public class SwapReport
        {
            /// <summary>
            /// Keys differing only in case share one entry.
            /// </summary>
            private readonly Dictionary<string, int> swapCounts =
                new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            private readonly List<string> messages = [];

            private int processedCount;

            private int mismatchCount;

            private int swappedCount;

            private int missingTypeCount;

            private int invalidTypeCount;

            private int rolledBackCount;

            private int failedCount;

            private string errorMessage;

            public int ProcessedCount() => processedCount;

            public void SetProcessedCount(int value) => processedCount = value;

            public int MismatchCount() => mismatchCount;

            public void SetMismatchCount(int value) => mismatchCount = value;

            public int SwappedCount() => swappedCount;

            public void SetSwappedCount(int value) => swappedCount = value;

            public int MissingTypeCount() => missingTypeCount;

            public void SetMissingTypeCount(int value) => missingTypeCount = value;

            public int InvalidTypeCount() => invalidTypeCount;

            public void SetInvalidTypeCount(int value) => invalidTypeCount = value;

            public int RolledBackCount() => rolledBackCount;

            public void SetRolledBackCount(int value) => rolledBackCount = value;

            public int FailedCount() => failedCount;

            public void SetFailedCount(int value) => failedCount = value;

            public Dictionary<string, int> SwapCounts() => swapCounts;

            public List<string> Messages() => messages;

            public string ErrorMessage() => errorMessage;

            public void SetErrorMessage(string value) => errorMessage = value;
        }

        /// <summary>
        /// One element waiting for a type change. The two names are used only for messages and
        /// swap-count keys.
        /// </summary>
        private class SwapCandidate
        {
            public string SourceTypeName = StringTable.cv();
            public string CurrentTypeName = StringTable.cv();
            public ElementId TargetId;
        }

        /// <summary>
        /// Handles the failures raised when a swap transaction commits. It deletes all warnings,
        /// and if any failure is not a warning, it records an error and asks for a rollback.
        /// </summary>
        private class FailureHandler : IFailuresPreprocessor
        {
            private bool hasErrors;

            public bool HasErrors() => hasErrors;

            private void SetHasErrors(bool value) => hasErrors = value;

            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                try
                {
                    var messageAccessors = failuresAccessor.GetFailureMessages();
                    // With no failures the processing continues unchanged.
                    if (messageAccessors == null || messageAccessors.Count == 0)
                        return FailureProcessingResult.Continue;
                    var flag = false;
                    foreach (var messageAccessor in messageAccessors)
                        try
                        {
                            // Anything that is not a warning counts as an error, so that severity
                            // has to be handled before commit.
                            if (messageAccessor.GetSeverity() == FailureSeverity.Warning)
                            {
                                failuresAccessor.DeleteWarning(messageAccessor);
                            }
                            else
                            {
                                flag = true;
                            }
                        }
                        catch
                        {
                        }

                    // Only warnings were present, and they have been deleted, so the commit goes
                    // ahead.
                    if (!flag) return FailureProcessingResult.ProceedWithCommit;
                    SetHasErrors(true);
                    return FailureProcessingResult.ProceedWithRollBack;
                }
                catch
                {
                    // If the accessor itself throws, processing continues and hasErrors is not
                    // set.
                    return FailureProcessingResult.Continue;
                }
            }
        }
    }
}
