// Stand-in for Revit's API (host not available here): the options for deleting a workset.
namespace Autodesk.Revit.DB
{
    public class DeleteWorksetSettings
    {
        public DeleteWorksetSettings() { }
        public DeleteWorksetSettings(DeleteWorksetOption deleteOption, WorksetId worksetId)
        {
            DeleteWorksetOption = deleteOption;
            WorksetId = worksetId;
        }

        public DeleteWorksetOption DeleteWorksetOption { get; set; } = DeleteWorksetOption.DeleteAllElements;
        public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;
        public bool IsValidObject => true;
    }
}
