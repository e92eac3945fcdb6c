namespace PELBEZA.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// What the level/grid alignment tool intends to do, worked out in full BEFORE anything is
    /// changed, so the coordinator can read it and say no.
    /// </summary>
    public sealed class AlignmentPlan
    {
        // What will happen, in the coordinator's units (model feet, degrees).
        public double AngleDegrees;
        public double TranslateXFeet;
        public double TranslateYFeet;
        public double ElevationDeltaFeet;

        /// <summary>Every blocker, plain language. Empty means the plan is safe to run.</summary>
        public readonly List<string> Problems = new List<string>();

        // Which elements are involved - for the coordinator's sign-off sheet.
        public string HostGridA = "", HostGridB = "";
        public string TargetGridA = "", TargetGridB = "";
        public string HostLevel = "";
        public string TargetLevel = "";

        public readonly List<string> GridIdsToMove = new List<string>();
        public readonly List<string> LevelIdsToShift = new List<string>();

        /// <summary>
        /// Comes only from Problems. The lists are readonly references, but their contents can
        /// still be added to.
        /// </summary>
        public bool Ok => Problems.Count == 0;
    }

    /// <summary>What actually happened, for the coordinator's sign-off sheet.</summary>
    public sealed class AlignmentResult
    {
        public int GridsMoved;
        public int LevelsShifted;
        public bool RolledBack;

        public readonly List<string> Failures = new List<string>();
        public readonly List<string> Warnings = new List<string>();

        public string Summary()
        {
            // A rollback takes precedence over all counts.
            if (RolledBack) return "Nothing was changed — the run was rolled back.";
            // For example, 1 grid, 2 levels and 1 failure give "1 grid moved, 2 levels shifted, 1
            // problem(s)." The grid count always shows, even at 0; the level count only when above
            // 0.
            string line = $"{GridsMoved} grid{(GridsMoved == 1 ? "" : "s")} moved";
            if (LevelsShifted > 0) line += $", {LevelsShifted} level{(LevelsShifted == 1 ? "" : "s")} shifted";
            if (Failures.Count > 0) line += $", {Failures.Count} problem(s)";
            return line + ".";
        }
    }
}
