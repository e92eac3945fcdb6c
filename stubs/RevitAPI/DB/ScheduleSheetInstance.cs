// Stand-in for Revit's API (host not available here): a schedule placed on a sheet.
namespace Autodesk.Revit.DB
{
    public class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; set; } = ElementId.InvalidElementId;
        public bool IsTitleblockRevisionSchedule { get; set; }
    }
}
