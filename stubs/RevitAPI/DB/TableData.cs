// Stand-in for Revit's API (host not available here): the table of a schedule: its header, body, summary and footer sections.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class TableData
    {
        private readonly Dictionary<SectionType, TableSectionData> _sections = new Dictionary<SectionType, TableSectionData>();

        internal TableData(ScheduleDefinition definition, Func<string> title)
        {
            Definition = definition;
            Title = title;
            foreach (SectionType type in new[] { SectionType.Header, SectionType.Body, SectionType.Summary, SectionType.Footer })
                _sections[type] = new TableSectionData(this, type);
        }

        internal ScheduleDefinition Definition { get; }
        internal Func<string> Title { get; }
        public int NumberOfSections => _sections.Count;
        /// <summary>
        /// Always true in this stub, unlike Revit, where it turns false once the object is invalid.
        /// </summary>
        public bool IsValidObject => true;
        public double Width { get; set; }

        public TableSectionData GetSectionData(SectionType sectionType) => _sections.TryGetValue(sectionType, out var section) ? section : null;
        public TableSectionData GetSectionData(int section) => GetSectionData((SectionType)section);
        public bool IsValidZoomLevel(int zoomLevel) => zoomLevel >= 1 && zoomLevel <= 8;
    }
}
