// Stand-in for Revit's API (host not available here): a sorting/grouping level of a schedule.
namespace Autodesk.Revit.DB
{
    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField() { }
        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder) { FieldId = fieldId; SortOrder = sortOrder; }

        public ScheduleFieldId FieldId { get; set; }
        public ScheduleSortOrder SortOrder { get; set; } = ScheduleSortOrder.Ascending;
        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowFooterTitle { get; set; }
        public bool ShowFooterCount { get; set; }
        public bool ShowBlankLine { get; set; }
        /// <summary>
        /// Always true in this stub, whereas Revit reports false once the object is no longer
        /// valid.
        /// </summary>
        public bool IsValidObject => true;
    }
}
