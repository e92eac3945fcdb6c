// Stand-in for Revit's API (host not available here): a transaction that keeps its name and status.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Snapshots the document's elements on Start and restores them on rollback, or on disposal
    /// while started, and keeps count of open transactions on the document. Unlike Revit, Start
    /// accepts a null or empty name, Commit always reports Committed without running failure
    /// processing, and the failure handling options are only stored.
    /// </summary>
    public class Transaction : IDisposable
    {
        private string _name;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        private System.Collections.Generic.Dictionary<long, Element> _snapshot;

        /// <summary>Ends the transaction; a rollback puts back the elements the document held at Start (added ones go, deleted ones return).</summary>
        private void Close(bool rollBack)
        {
            if (Document == null) return;
            if (rollBack && _snapshot != null) Document.RestoreSnapshot(_snapshot);
            _snapshot = null;
            if (Document.OpenTransactionCount > 0) Document.OpenTransactionCount--;
        }

        public Transaction(Document document) { Document = document; }
        public Transaction(Document document, string name) : this(document) { _name = name; }

        public Document Document { get; }
        public string GetName() => _name;
        public void SetName(string name) => _name = name;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public TransactionStatus Start() => Start(_name);
        public TransactionStatus Start(string name)
        {
            if (_status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already started.");
            _name = name;
            if (Document != null) { _snapshot = Document.TakeSnapshot(); Document.OpenTransactionCount++; }
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not started.");
            Close(false);
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not started.");
            Close(true);
            return _status = TransactionStatus.RolledBack;
        }

        public bool IsValidObject => true;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) { Close(true); _status = TransactionStatus.RolledBack; }
        }
        private FailureHandlingOptions _failureHandlingOptions = new FailureHandlingOptions();
        public FailureHandlingOptions GetFailureHandlingOptions() => _failureHandlingOptions.Copy();
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureHandlingOptions = (options ?? new FailureHandlingOptions()).Copy();
    }
}
