using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>What one table row will turn into: pieces only, no element.</summary>
    public sealed class SkirtingWallPlan
    {
        public SkirtingHost Host;
        public List<SkirtingPiece> Pieces = new List<SkirtingPiece>();

        /// <summary>True when the sweep had no solid and the height and
        /// thickness came out of the profile family.</summary>
        public bool FromProfileEstimate;

        public string Problem;

        /// <summary>Filled in by the writer with the walls it made.</summary>
        public List<ElementId> CreatedIds = new List<ElementId>();

        /// <summary>
        /// A null host, a problem on the host or on the plan, or an empty piece list each make the
        /// plan unbuildable.
        /// </summary>
        public bool Buildable => Host != null && Host.Problem == null && Problem == null && Pieces.Count > 0;

        /// <summary>
        /// A missing host prints as "no host" rather than throwing.
        /// </summary>
        public override string ToString()
            => (Host != null ? Host.ToString() : "no host") + ": " + Pieces.Count + " piece(s)"
               + (Problem != null ? " (" + Problem + ")" : "");
    }
}
