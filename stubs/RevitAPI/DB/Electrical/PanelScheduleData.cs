// Stand-in for Revit's API (host not available here): the layout data of a panel schedule (slot count, configuration, kind).
namespace Autodesk.Revit.DB.Electrical
{
    public class PanelScheduleData
    {
        public int NumberOfSlots { get; set; } = 42;
        public PanelConfiguration PanelConfiguration { get; set; } = PanelConfiguration.TwoColumnsCircuitsAcross;
        public PanelScheduleType ScheduleType { get; set; } = PanelScheduleType.Branch;
    }
}
