using System.Collections.Generic;

namespace PELBEZA.Models
{
    /// <summary>A shared vocabulary read from a lookup sheet; Groups runs parallel to Values.</summary>
    public class LookupTable
    {
        public string Name { get; set; }
        public string SourceSheet { get; set; }
        public string CodeHeader { get; set; }
        public string MeaningHeader { get; set; }
        public string GroupHeader { get; set; }
        public List<SegmentValue> Values { get; set; } = new List<SegmentValue>();
        public List<string> Groups { get; set; } = new List<string>();

        public int Count => Values.Count;
    }
}
