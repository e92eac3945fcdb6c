// Stand-in for Revit's API (host not available here): where a schedule field takes its value from.
namespace Autodesk.Revit.DB
{
    public enum ScheduleFieldType
    {
        Instance = 0,
        ElementType = 1,
        Count = 2,
        ViewBased = 3,
        Formula = 4,
        Percentage = 5
    }
}
