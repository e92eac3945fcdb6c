// Stand-in for Revit's API (host not available here): replaces Revit's failure dialogs for the whole session.
namespace Autodesk.Revit.DB
{
    public interface IFailuresProcessor
    {
        void Dismiss(Document document);
        FailureProcessingResult ProcessFailures(FailuresAccessor failuresAccessor);
    }
}
