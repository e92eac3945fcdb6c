using System.Collections.Generic;
using PELBEZA.Models;

namespace CadWallImport
{
    /// <summary>
    /// The CAD-to-walls preview. When IsSummary is false only Label (the reason) is set.
    /// </summary>
    public sealed class ResultItem
    {
        public bool IsSummary;
        public string Label;
        /// <summary>How the layers were read from the link.</summary>
        public string Heading;
        /// <summary>The elevation datum, as text for the window.</summary>
        public string Footer;
        /// <summary>The anchor elevation in feet that label elevations are added to.</summary>
        public double Elevation;
        /// <summary>The fit of the drawing onto the link.</summary>
        public LengthValue Source;
        /// <summary>The levels to create or reuse, in CreateLevels mode; otherwise null.</summary>
        public LevelSet Level;
        public readonly List<CadWallRow> Rows = new List<CadWallRow>();
        public readonly CadPlanSummary Summary = new CadPlanSummary();
    }
}
