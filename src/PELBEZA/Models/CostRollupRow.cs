using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>A line of the cost rollup - either a group heading or a leaf value.</summary>
    public class CostRollupRow
    {
        public bool IsGroup { get; set; }
        public string Label { get; set; } = "";
        public string Detail { get; set; } = "";      // system / fittings / size, secondary
        public int Elements { get; set; }
        public double LengthM { get; set; }
        /// <summary>
        /// Already in percent: 12.5 shows as "12.5%".
        /// </summary>
        public double Percent { get; set; }

        // Leaves carry the element ids so a click can select them all.
        public List<ElementId> ElementIds { get; } = new List<ElementId>();

        public string ElementsText  { get { return Elements.ToString("N0"); } }
        /// <summary>
        /// A length of 0.05 m or less leaves the cell blank rather than showing "0.0 m" or "0.1 m".
        /// </summary>
        public string LengthText    { get { return LengthM > 0.05 ? LengthM.ToString("N1") + " m" : ""; } }
        public string PercentText   { get { return Percent.ToString("N1") + "%"; } }

        // Indentation for the tree.
        public double IndentWidth   { get { return IsGroup ? 0 : 18; } }

        // For the proportion bar, kept as a plain width in DIPs.
        public double BarWidth      { get { return BarFraction <= 0 ? 0 : System.Math.Max(2, BarFraction * 120); } }
        /// <summary>
        /// Scaled to at most 120 DIPs, and any positive share gets at least 2, so 0.01 draws 2
        /// rather than 1.2.
        /// </summary>
        public double BarFraction   { get; set; }     // 0..1
    }
}
