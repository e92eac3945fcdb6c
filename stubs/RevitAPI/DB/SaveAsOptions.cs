// Stand-in for Revit's API (host not available here): the options for saving a model under a new path, kept as given.
namespace Autodesk.Revit.DB
{
    public class SaveAsOptions
    {
        private WorksharingSaveAsOptions _worksharing;

        public bool OverwriteExistingFile { get; set; }
        public bool Compact { get; set; }
        public int MaximumBackups { get; set; } = 3;
        public ElementId PreviewViewId { get; set; } = ElementId.InvalidElementId;
        public bool IsValidObject => true;

        public void SetWorksharingOptions(WorksharingSaveAsOptions worksharingOptions) => _worksharing = worksharingOptions;
        public WorksharingSaveAsOptions GetWorksharingOptions() => _worksharing;
    }
}
