// Stand-in for Revit's API (host not available here): the states of a transaction.
namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }
}
