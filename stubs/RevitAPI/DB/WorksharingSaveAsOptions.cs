// Stand-in for Revit's API (host not available here): the worksharing part of the options for saving a model.
namespace Autodesk.Revit.DB
{
    public class WorksharingSaveAsOptions
    {
        public bool SaveAsCentral { get; set; }
        public bool ClearTransmitted { get; set; }
        public SimpleWorksetConfiguration OpenWorksetsDefault { get; set; } = SimpleWorksetConfiguration.AskUserToSpecify;
        public bool IsValidObject => true;
    }
}
