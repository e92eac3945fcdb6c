// Stand-in for Revit's API (host not available here): a parameter a schedule could show (found on the elements it lists).
using System;

namespace Autodesk.Revit.DB
{
    public class SchedulableField
    {
        /// <summary>The id Revit gives its Category parameter (ELEM_CATEGORY_PARAM).</summary>
        internal static readonly ElementId CategoryParameterId = new ElementId(-1140362L);

        public SchedulableField() : this(ScheduleFieldType.Instance, ElementId.InvalidElementId) { }
        public SchedulableField(ScheduleFieldType fieldType) : this(fieldType, ElementId.InvalidElementId) { }
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId)
        {
            FieldType = fieldType;
            ParameterId = parameterId ?? ElementId.InvalidElementId;
        }

        internal SchedulableField(ScheduleFieldType fieldType, ElementId parameterId, string name) : this(fieldType, parameterId) { Name = name; }

        internal string Name { get; set; }
        public ScheduleFieldType FieldType { get; set; }
        public ElementId ParameterId { get; set; }
        /// <summary>
        /// Always true in this stub, whereas Revit's property turns false once the object has been
        /// disposed.
        /// </summary>
        public bool IsValidObject => true;

        public string GetName(Document document) =>
            Name ?? (ParameterId == CategoryParameterId ? "Category" : (Enum.IsDefined(typeof(BuiltInParameter), (int)ParameterId.Value) ? ((BuiltInParameter)(int)ParameterId.Value).ToString() : document?.GetElement(ParameterId)?.Name ?? string.Empty));

        public override bool Equals(object obj) =>
            obj is SchedulableField other && other.FieldType == FieldType && other.ParameterId == ParameterId && (ParameterId != ElementId.InvalidElementId || other.Name == Name);
        public override int GetHashCode() => ParameterId.GetHashCode() ^ (Name ?? string.Empty).GetHashCode();
    }
}
