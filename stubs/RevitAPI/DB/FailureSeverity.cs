// Stand-in for Revit's API (host not available here): how serious a failure is.
namespace Autodesk.Revit.DB
{
    public enum FailureSeverity
    {
        None = 0,
        Warning = 1,
        Error = 2,
        DocumentCorruption = 3
    }
}
