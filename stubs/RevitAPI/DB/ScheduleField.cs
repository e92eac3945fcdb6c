// Stand-in for Revit's API (host not available here): a field (column) of a schedule.
namespace Autodesk.Revit.DB
{
    public class ScheduleField
    {
        internal ScheduleField(ScheduleDefinition definition, ScheduleFieldId fieldId, SchedulableField source)
        {
            Definition = definition;
            FieldId = fieldId;
            Source = source;
            ColumnHeading = source.GetName(definition.Document);
        }

        internal ScheduleDefinition Definition { get; }
        internal SchedulableField Source { get; }
        public ScheduleFieldId FieldId { get; }
        public string ColumnHeading { get; set; }
        public bool IsHidden { get; set; }
        public double GridColumnWidth { get; set; } = 1.0 / 12.0;
        public double SheetColumnWidth { get; set; } = 1.0 / 12.0;
        public ScheduleFieldType FieldType => Source.FieldType;
        public ElementId ParameterId => Source.ParameterId;
        public int FieldIndex => Definition.GetFieldOrder().IndexOf(FieldId);
        /// <summary>
        /// Always true in this stub, unlike Revit, where it turns false once the object has been
        /// deleted or is otherwise invalid.
        /// </summary>
        public bool IsValidObject => true;

        public string GetName() => Source.GetName(Definition.Document);
        public SchedulableField GetSchedulableField() => Source;
    }
}
