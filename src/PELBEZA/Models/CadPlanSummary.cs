using System.Collections.Generic;
using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>
    /// What the scan found, for the headline counts behind the review.
    /// </summary>
    public sealed class CadPlanSummary
    {
        public int PolylinesRead;
        public int SegmentsRead;
        public int PairsFound;
        public int RunsBuilt;
        /// <summary>
        /// A run can yield one row per segment, so RowsBuilt may exceed RunsBuilt.
        /// </summary>
        public int RowsBuilt;

        public int LabelsRead;
        public int LabelsIncomplete;
        public int LabelsNoWall;
        public int LabelsAmbiguous;
        public int RunsWithNoLabel;

        // Face-pairing problems - a single face with nothing within range, or walls whose faces did not line
        // up well enough to take side from geometry.
        public int UnpairedFaces;
        public int CenterlineOnlyRuns;

        public int CornersOpen;
        public int TooShort;
        public int DuplicateRowsDropped;
        public int BlockedRows;

        public double FitRmsMm;
        public double FitMaxMm;
        public int FitPairsUsed;
        public int FitPairsOffered;

        /// <summary>
        /// Plain counters and notes filled during the scan. Nothing here raises change
        /// notifications.
        /// </summary>
        public readonly List<string> Notes = new List<string>();

        public string HeadlineText
        {
            // For example, "12 wall(s) from 9 run(s)  ·  15 label(s) read".
            get { return RowsBuilt + " wall(s) from " + RunsBuilt + " run(s)  ·  " + LabelsRead + " label(s) read"; }
        }

        public override string ToString() { return HeadlineText; }
    }
}
