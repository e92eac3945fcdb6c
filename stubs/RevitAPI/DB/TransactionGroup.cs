// Stand-in for Revit's API (host not available here): a group of transactions that keeps its status; a rollback undoes what its transactions added or deleted.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Restores the elements held at Start on rollback or disposal, and leaves the document's
    /// open-transaction count alone. Assimilate is the same as Commit here, whereas Revit merges
    /// the group's transactions into one undo step.
    /// </summary>
    public class TransactionGroup : IDisposable
    {
        private string _name;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private Dictionary<long, Element> _snapshot;

        public TransactionGroup(Document document) { Document = document; }
        public TransactionGroup(Document document, string name) : this(document) { _name = name; }

        public Document Document { get; }
        public bool IsValidObject => true;
        public bool IsFailureHandlingForcedModal { get; set; }
        public string GetName() => _name;
        public void SetName(string name) => _name = name;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public TransactionStatus Start() => Start(_name);
        public TransactionStatus Start(string name)
        {
            if (_status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has already started.");
            _name = name;
            _snapshot = Document?.TakeSnapshot();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        public TransactionStatus Assimilate() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack()
        {
            if (_status == TransactionStatus.Started && _snapshot != null) Document.RestoreSnapshot(_snapshot);
            return End(TransactionStatus.RolledBack);
        }

        private TransactionStatus End(TransactionStatus status)
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not started.");
            _snapshot = null;
            return _status = status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }
}
