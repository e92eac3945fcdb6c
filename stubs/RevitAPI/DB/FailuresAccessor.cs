// Stand-in for Revit's API (host not available here): the pending failures of a transaction, held in memory: warnings can be deleted and failures resolved.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _pending;
        private readonly Dictionary<FailureMessage, List<FailureResolutionType>> _attempted = new Dictionary<FailureMessage, List<FailureResolutionType>>();
        private readonly List<FailureMessageAccessor> _resolved = new List<FailureMessageAccessor>();
        private FailureHandlingOptions _options = new FailureHandlingOptions();

        /// <summary>Stand-in only: the failures a transaction has posted, handed to a preprocessor by a test.</summary>
        public FailuresAccessor(Document document, IEnumerable<FailureMessage> messages, string transactionName = "")
        {
            Document = document;
            TransactionName = transactionName ?? string.Empty;
            _pending = (messages ?? Enumerable.Empty<FailureMessage>()).Select(m => new FailureMessageAccessor(m)).ToList();
        }

        internal Document Document { get; }
        internal string TransactionName { get; }
        public bool IsValidObject => true;
        /// <summary>
        /// IsActive and IsValidObject always return true here, while Revit reports false once
        /// failure processing for the transaction has ended.
        /// </summary>
        public bool IsActive() => true;

        /// <summary>Stand-in only: the failures resolved so far.</summary>
        public IList<FailureMessageAccessor> ResolvedFailures => _resolved.ToList();
        /// <summary>Stand-in only: set when RollBackPendingTransaction was called.</summary>
        public bool RolledBack { get; private set; }

        public Document GetDocument() => Document;
        public string GetTransactionName() => TransactionName;
        public IList<FailureMessageAccessor> GetFailureMessages() => _pending.ToList();
        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => _pending.Where(m => m.GetSeverity() == severity).ToList();

        public FailureSeverity GetSeverity() =>
            _pending.Count == 0 ? FailureSeverity.None : _pending.Max(m => m.GetSeverity());

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure == null || failure.GetSeverity() != FailureSeverity.Warning)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Only a warning can be deleted.");
            _pending.Remove(failure);
        }

        public void DeleteAllWarnings() => _pending.RemoveAll(m => m.GetSeverity() == FailureSeverity.Warning);

        public void ResolveFailure(FailureMessageAccessor failure)
        {
            if (failure == null || !failure.HasResolutions())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The failure has no resolution.");
            if (!_attempted.TryGetValue(failure.Message, out var types)) _attempted[failure.Message] = types = new List<FailureResolutionType>();
            types.Add(failure.GetCurrentResolutionType());
            if (_pending.Remove(failure)) _resolved.Add(failure);
        }

        public void ResolveFailures(IList<FailureMessageAccessor> failures)
        {
            foreach (var failure in failures.ToList()) ResolveFailure(failure);
        }

        public IList<FailureResolutionType> GetAttemptedResolutionTypes(FailureMessageAccessor failure) =>
            failure != null && _attempted.TryGetValue(failure.Message, out var types) ? types.ToList() : new List<FailureResolutionType>();

        /// <summary>
        /// This overload always returns true and checks nothing, while Revit answers from the real
        /// state of failure processing.
        /// </summary>
        public bool IsFailureResolutionPermitted() => true;
        public bool IsFailureResolutionPermitted(FailureMessageAccessor failure) => failure != null && failure.HasResolutions();
        public bool IsFailureResolutionPermitted(FailureMessageAccessor failure, FailureResolutionType resolutionType) =>
            failure != null && failure.HasResolutionOfType(resolutionType) && !GetAttemptedResolutionTypes(failure).Contains(resolutionType);

        /// <summary>
        /// Both overloads always return true and ignore the ids, while Revit refuses deletions that
        /// failure processing does not allow.
        /// </summary>
        public bool IsElementsDeletionPermitted() => true;
        public bool IsElementsDeletionPermitted(IList<ElementId> idsToDelete) => true;
        /// <summary>
        /// This always returns true, even though a transaction can also be rolled back; Revit
        /// returns false in that case.
        /// </summary>
        public bool IsTransactionBeingCommitted() => true;
        public bool IsPending() => _pending.Count > 0;
        /// <summary>
        /// This always returns true, while Revit can report that the pending transaction cannot be
        /// rolled back.
        /// </summary>
        public bool CanRollBackPendingTransaction() => true;
        public TransactionStatus RollBackPendingTransaction() { RolledBack = true; return TransactionStatus.RolledBack; }
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options ?? new FailureHandlingOptions();
    }
}
