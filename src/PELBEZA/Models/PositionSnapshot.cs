using System;
using System.Collections.Generic;

namespace PELBEZA.Models
{
    /// <summary>
    /// A position snapshot read back from its workbook: where it came from and its rows.
    /// </summary>
    public class PositionSnapshot
    {
        public string FileName { get; set; } = "";
        public string DocumentTitle { get; set; } = "";
        public string Label { get; set; } = "";
        public DateTime TakenAt { get; set; }
        public List<PositionRow> Rows { get; } = new List<PositionRow>();
    }
}
