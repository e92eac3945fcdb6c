// Stand-in for Revit's API (host not available here): a schedule view: its definition (fields, filters, sorting) and the table worked out from the document's elements.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Builds its table lazily from the definition and keeps schedule names unique. Unlike Revit,
    /// IsValidCategoryForSchedule accepts any non-null id, and the area-scheme argument of
    /// CreateSchedule is ignored.
    /// </summary>
    public class ViewSchedule : View
    {
        private TableData _table;
        private ScheduleDefinition _definition;

        public ScheduleDefinition Definition => _definition ??= new ScheduleDefinition(Document, ElementId.InvalidElementId);
        public bool IsTitleblockRevisionSchedule { get; set; }
        public bool IsInternalKeynoteSchedule { get; set; }
        public bool IsInTabularView => true;
        public ElementId KeyScheduleParameterId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Schedule names are unique among the document's schedules.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && new FilteredElementCollector(Document).OfClass(typeof(ViewSchedule))
                        .Any(v => v != this && string.Equals(v.Name, value, StringComparison.Ordinal)))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already used by another schedule.");
                base.Name = value;
            }
        }

        public TableData GetTableData() => _table ??= new TableData(Definition, () => Name);
        public string GetCellText(SectionType sectionType, int row, int column) => GetTableData().GetSectionData(sectionType).GetCellText(row, column);

        /// <summary>Adds an empty schedule of the category (InvalidElementId: every model category) to the document.</summary>
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The document is null.");
            categoryId = categoryId ?? ElementId.InvalidElementId;
            var baseName = categoryId == ElementId.InvalidElementId ? "Multi-Category Schedule" : (Category.GetCategory(document, categoryId)?.Name ?? "Schedule") + " Schedule";
            var name = baseName;
            for (int n = 2; new FilteredElementCollector(document).OfClass(typeof(ViewSchedule)).Any(v => v.Name == name); n++) name = baseName + " " + n;
            var schedule = new ViewSchedule { ViewType = ViewType.Schedule };
            schedule._definition = new ScheduleDefinition(document, categoryId);
            document.AddElement(schedule);
            schedule.Name = name;
            return schedule;
        }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId, ElementId areaSchemeId) => CreateSchedule(document, categoryId);
        public static bool IsValidCategoryForSchedule(ElementId categoryId) => categoryId != null;
    }
}
