// Stand-in for Revit's API (host not available here): what a failures preprocessor or processor tells the transaction to do next.
namespace Autodesk.Revit.DB
{
    public enum FailureProcessingResult
    {
        Continue = 0,
        ProceedWithRollBack = 1,
        ProceedWithCommit = 2,
        WaitForUserInput = 3
    }
}
