/*
 * A flat row of the Power BI element export with no behaviour; ElementId is a long, and every text
 * column may be null because nothing here sets them.
 */
namespace PELBEZA.Models
{
    /// <summary>One element row of the Power BI export.</summary>
    public class PbiElement
    {
        public string CheckKey { get; set; }
        public long ElementId { get; set; }
        public string Category { get; set; }
        public string Family { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public int Count { get; set; }
        public string UniqueId { get; set; }
        public string Level { get; set; }
        public string Workset { get; set; }
        public string Found { get; set; }
        public string Expected { get; set; }
    }
}
