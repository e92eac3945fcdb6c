using System.Collections.Generic;
using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>
    /// One label parsed off the label layer - the whole callout from the pointer's tip
    /// out to a single wall face.
    /// </summary>
    public sealed class CadLabel
    {
        /// <summary>
        /// TopMetres and BottomMetres mean something only when HasTop and HasBottom are set.
        /// Otherwise they keep their default 0.
        /// </summary>
        public double TopMetres;
        public double BottomMetres;
        public bool HasTop;
        public bool HasBottom;

        public double ArrowX;          // pointer TIP - where the reader is indicating, on the wall line
        public double ArrowY;
        public double ShelfX;          // END of the horizontal shelf - the label bracket end
        public double ShelfY;
        /// <summary>
        /// HasArrow is not part of IsComplete, which needs only both elevations and at least one
        /// pointer point.
        /// </summary>
        public bool HasArrow;

        public CadLabelSource Source;

        /// <summary>The pointer's geometry, OUTWARD from arrow to the shelf end.</summary>
        public readonly List<CadLabelPoint> Points = new List<CadLabelPoint>();

        public string RawText = "";    // the exact per-line text, for the per-row validation message
        public string Handle = "";     // for a traceable report

        /// <summary>True when both elevations parsed and the pointer has geometry.</summary>
        public bool IsComplete { get { return HasTop && HasBottom && Points.Count > 0; } }

        /// <summary>
        /// Not guarded by the Has flags. Top 3.2 and bottom 0.15 give 3.05; a missing bottom leaves
        /// the top value unchanged.
        /// </summary>
        public double HeightMetres { get { return TopMetres - BottomMetres; } }

        public string DisplayText
        {
            get
            {
                // An unparsed elevation shows "?", e.g. "T.O.W 3.2 / B.O.W ?".
                return "T.O.W " + (HasTop ? TopMetres.ToString("0.##") : "?") +
                      " / B.O.W " + (HasBottom ? BottomMetres.ToString("0.##") : "?");
            }
        }

        public override string ToString() { return DisplayText; }
    }
}
