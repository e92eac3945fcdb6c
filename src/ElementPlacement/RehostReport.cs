/*
 * Holds the outcome of a rehost attempt and turns it into one explanatory sentence in Describe.
 * The report carries per-index counts in Indices, failure flags, too-far and back-face counters
 * and a RehostChoice. Describe tests its cases in a fixed order and returns the first match.
 * Earlier checks therefore hide later ones: any set flag wins over everything, and the counters
 * win over the choice's rejection details. All text is StringTable entries joined with the
 * report's numbers.
 */
using System.Linq;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using App.Resources;

namespace ElementPlacement
{
    public sealed class RehostReport
    {
        public int[]        Indices       { get; set; }
        public bool[]       Flags         { get; set; }
        public string       Reason        { get; set; }
        public RehostChoice Choice        { get; set; }
        public double       Distance      { get; set; }
        public string       Detail        { get; set; }
        public double       Offset        { get; set; }
        public bool         IsPending     { get; set; }
        public int          TooFarCount   { get; set; }
        public int          BackFaceCount { get; set; }
        public XYZ          Direction     { get; set; }
        public string       Comment       { get; set; }

        public RehostReport()
        {
            // Starting with empty arrays lets TotalCount return 0 and the flag check return false
            // on a new report instead of failing on null.
            Indices = new int[0];
            Flags = new bool[0];
        }

        /// <summary>
        /// Sum of all per-index counts; for Indices {2, 0, 3} it is 5, and int Sum throws
        /// OverflowException if the total exceeds int range.
        /// </summary>
        public int TotalCount => Indices.Sum();

        public string Describe(RehostMode mode, double tolerance)
        {
            // Only the enum's default value picks the first label; every other RehostMode value
            // gets the second.
            bool firstMode = mode == default(RehostMode);
            string modeLabel = firstMode ? StringTable.GetString2947() : StringTable.GetString2946();

            if (Flags.Any(flag => flag))
            {
                return StringTable.GetString2948() + (Reason ?? StringTable.GetString2949()) + StringTable.StringAt434();
            }

            // The counter messages need a Choice that reports failure; with a null Choice or Ok
            // true, control falls through to the checks below.
            if (TooFarCount > 0 && Choice != null && !Choice.Ok)
            {
                return TooFarCount.ToString() + StringTable.GetString2950();
            }

            if (BackFaceCount > 0 && Choice != null && !Choice.Ok)
            {
                return BackFaceCount.ToString() + StringTable.GetString2951() + modeLabel + StringTable.GetString2952();
            }

            // With nothing counted, each index is listed with its count, and index 0 gets a
            // different label from later indices in each mode; Indices {0, 0} yields two parts
            // joined by the separator.
            if (TotalCount == 0)
            {
                string picked = string.Join(StringTable.CachedString716(),
                    Indices.Select((count, index) =>
                        (firstMode
                            ? (index == 0 ? StringTable.GetCachedString4514() : StringTable.GetCachedString4513())
                            : (index == 0 ? StringTable.GetCachedString4512() : StringTable.GetCachedString4511()))
                        + StringTable.StringAt698() + count.ToString()));
                return StringTable.GetString2953() + picked + StringTable.GetString2954() + modeLabel + StringTable.GetString2955();
            }

            // A TotalCount of exactly 1 takes the EmptyText entry; any other count takes the
            // GetString2895 entry.
            string plural = TotalCount == 1 ? StringTable.EmptyText() : StringTable.GetString2895();

            // The tolerance-and-distance message needs too-far rejections and no back-face ones;
            // when both kinds occur, the back-face branch below handles it.
            if (Choice != null && Choice.RejectedTooFar > 0 && Choice.RejectedBackFace == 0 && !Choice.Ok)
            {
                return TotalCount.ToString() + StringTable.StringAt698() + modeLabel + plural
                    + StringTable.GetString2956() + tolerance.ToString(StringTable.CachedString955())
                    + StringTable.GetString2957() + Distance.ToString(StringTable.CachedString955())
                    + StringTable.StringAt644()
                    + (Detail != null ? StringTable.StringAt696() + Detail + StringTable.StringAt697() : StringTable.EmptyText())
                    + StringTable.StringAt434();
            }

            if (Choice != null && Choice.RejectedBackFace > 0 && !Choice.Ok)
            {
                return TotalCount.ToString() + StringTable.StringAt698() + modeLabel + plural
                    + StringTable.GetString2958() + Offset.ToString(StringTable.StringAt695())
                    + StringTable.GetString2959();
            }

            // The wrong-side message applies only in Walls mode; in other modes the remaining
            // checks continue.
            if (Choice != null && Choice.RejectedWrongSide > 0 && !Choice.Ok && mode == RehostMode.Walls)
            {
                return TotalCount.ToString() + StringTable.GetString2960();
            }

            // This applies even when Choice.Ok is true, as long as the bad-number rejections equal
            // the counted total.
            if (Choice != null && Choice.RejectedBadNumber == TotalCount && TotalCount > 0)
            {
                return TotalCount.ToString() + StringTable.GetString2961();
            }

            // Fallback when no specific cause matched, naming the mode and formatted tolerance.
            return StringTable.GetString2962() + modeLabel + StringTable.GetString2963()
                + tolerance.ToString(StringTable.CachedString955()) + StringTable.CachedString797();
        }
    }
}
