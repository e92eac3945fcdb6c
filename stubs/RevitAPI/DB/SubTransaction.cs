// Stand-in for Revit's API (host not available here): a sub-transaction inside an open transaction; a rollback undoes what it added or deleted.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class SubTransaction : IDisposable
    {
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private Dictionary<long, Element> _snapshot;

        /// <summary>
        /// A null document is accepted here, and Start then skips the modifiable check and the
        /// snapshot, whereas Revit's constructor throws ArgumentNullException for a null document.
        /// </summary>
        public SubTransaction(Document document) { Document = document; }

        public Document Document { get; }
        public bool IsValidObject => true;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has already started.");
            if (Document != null && !Document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            _snapshot = Document?.TakeSnapshot();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not started.");
            _snapshot = null;
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not started.");
            if (_snapshot != null) Document.RestoreSnapshot(_snapshot);
            _snapshot = null;
            return _status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }
}
