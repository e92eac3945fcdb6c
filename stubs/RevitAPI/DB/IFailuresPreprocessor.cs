// Stand-in for Revit's API (host not available here): handles a transaction's failures before Revit shows them.
namespace Autodesk.Revit.DB
{
    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }
}
