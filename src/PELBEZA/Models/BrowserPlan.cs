using System.Collections.Generic;

namespace PELBEZA.Models
{
    /// <summary>A project-browser organisation read from a plan sheet, with its abbreviations.</summary>
    public class BrowserPlan
    {
        public string SourceSheet { get; set; }
        public string Title { get; set; }
        public string Discipline { get; set; }
        public List<BrowserPlanRow> Rows { get; set; } = new List<BrowserPlanRow>();
        public List<SegmentValue> Abbreviations { get; set; } = new List<SegmentValue>();
    }
}
