// Stand-in for Revit's API (host not available here): the kind of a panel schedule.
namespace Autodesk.Revit.DB.Electrical
{
    public enum PanelScheduleType
    {
        Unknown = 0,
        Branch = 1,
        Switchboard = 2,
        Data = 3
    }
}
