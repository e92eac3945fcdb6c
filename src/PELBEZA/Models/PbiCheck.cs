/*
 * A flat row of the Power BI check export with no behaviour; Count always has a value, while Goal
 * and Checked are nullable and may be left empty.
 */
namespace PELBEZA.Models
{
    /// <summary>One check row of the Power BI export.</summary>
    public class PbiCheck
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Result { get; set; }
        public string FailureMessage { get; set; }
        public string ResultMessage { get; set; }
        public string Error { get; set; }
        public double Count { get; set; }
        public double? Goal { get; set; }
        public double? Checked { get; set; }
        public string Source { get; set; }
        public string Group { get; set; }
    }
}
