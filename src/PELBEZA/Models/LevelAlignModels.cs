namespace PELBEZA.Models
{
    using System;
    using Autodesk.Revit.DB;

    /// <summary>
    /// One straight grid line, flattened to 2-D (Z is ignored).
    ///
    /// Stored as a point on the line plus a direction, so it works for any angle, not just
    /// 0, 90, 180.
    /// </summary>
    public struct PlanLine
    {
        /// <summary>
        /// The direction need not be unit length. Its length does scale the parallel test in
        /// AlignmentSolver.
        /// </summary>
        public double Ax, Ay;   // a point on the line
        public double Dx, Dy;   // direction

        public PlanLine(double ax, double ay, double dx, double dy)
        {
            Ax = ax; Ay = ay; Dx = dx; Dy = dy;
        }

        /// <summary>Direction angle in radians, in (-pi, pi].</summary>
        public double AngleRadians => Math.Atan2(Dy, Dx);
    }

    /// <summary>One grid line as shown to, or chosen by, the coordinator.</summary>
    public sealed class GridInfo
    {
        public string Name = "";
        public string IdText = "";
        public bool IsUsable = true;
        public string UnusableReason = "";
        public PlanLine Line;

        /// <summary>
        /// Returns Name, so lists and combo boxes show the grid name.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>One level. Elevation is in model feet as Revit stores it.</summary>
    public sealed class LevelInfo
    {
        public string Name = "";
        public string IdText = "";
        public double ElevationFeet;
        public bool Pinned;

        /// <summary>
        /// Returns Name, so lists and combo boxes show the level name.
        /// </summary>
        public override string ToString() => Name;
    }
}
