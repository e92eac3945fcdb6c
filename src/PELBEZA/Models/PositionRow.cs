using System.Globalization;

namespace PELBEZA.Models
{
    /// <summary>
    /// One element's recorded placement in a position snapshot. Coordinates are in metres;
    /// X2..Z2 hold the end of a curve and stay 0 for point elements.
    /// </summary>
    public class PositionRow
    {
        public long   ElementIdValue { get; set; }
        public string UniqueId { get; set; } = "";
        public string Category { get; set; } = "";
        public string Family { get; set; } = "";
        public string TypeName { get; set; } = "";
        public string Level { get; set; } = "";
        public string Workset { get; set; } = "";
        public bool   IsCurve { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double Z2 { get; set; }
        public double Rotation { get; set; }

        /// <summary>The element id as plain digits, which is what the snapshot workbook stores.</summary>
        public string IdText { get { return ElementIdValue.ToString(CultureInfo.InvariantCulture); } }
    }
}
