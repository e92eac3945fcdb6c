// Stand-in for Revit's API (host not available here): a filter of a schedule (field, comparison and value).
namespace Autodesk.Revit.DB
{
    public class ScheduleFilter
    {
        private object _value;

        public ScheduleFilter() { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) { FieldId = fieldId; FilterType = filterType; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType) { _value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType) { _value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, int value) : this(fieldId, filterType) { _value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, ElementId value) : this(fieldId, filterType) { _value = value; }

        public ScheduleFieldId FieldId { get; set; }
        public ScheduleFilterType FilterType { get; set; }
        public bool IsValidObject => true;
        public bool IsNullValue => _value == null;
        public bool IsStringValue => _value is string;
        public bool IsDoubleValue => _value is double;
        public bool IsIntegerValue => _value is int;
        public bool IsElementIdValue => _value is ElementId;

        /// <summary>
        /// When the value is of another kind, these getters give null, 0, 0 or InvalidElementId in
        /// this stub, whereas Revit throws an InvalidOperationException.
        /// </summary>
        public string GetStringValue() => _value as string;
        public double GetDoubleValue() => _value is double d ? d : 0.0;
        public int GetIntegerValue() => _value is int i ? i : 0;
        public ElementId GetElementIdValue() => _value as ElementId ?? ElementId.InvalidElementId;
        public void SetValue(string value) => _value = value;
        public void SetValue(double value) => _value = value;
        public void SetValue(int value) => _value = value;
        public void SetValue(ElementId value) => _value = value;
        public void SetNullValue() => _value = null;

        internal object Value => _value;
    }
}
