// Stand-in for Revit's API (host not available here): the options for opening a model, kept as given.
namespace Autodesk.Revit.DB
{
    public class OpenOptions
    {
        private WorksetConfiguration _worksets = new WorksetConfiguration();

        public bool Audit { get; set; }
        public bool AllowOpeningLocalByWrongUser { get; set; }
        public bool IgnoreExtensibleStorageSchemaConflict { get; set; }
        public OpenForeignOption OpenForeignOption { get; set; } = OpenForeignOption.Prompt;
        public DetachFromCentralOption DetachFromCentralOption { get; set; } = DetachFromCentralOption.DoNotDetach;
        public bool IsValidObject => true;

        public void SetOpenWorksetsConfiguration(WorksetConfiguration config) => _worksets = config ?? new WorksetConfiguration();
        public WorksetConfiguration GetOpenWorksetsConfiguration() => _worksets;
    }
}
