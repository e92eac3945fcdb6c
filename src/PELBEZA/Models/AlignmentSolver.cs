namespace PELBEZA.Models
{
    using System;

    /// <summary>
    /// Works out how the linked model should be moved so that it lines up with the host.
    ///
    /// It is built from TWO pairs of crossing grids - one pair in the host, one pair in the link.
    /// The first grid of each pair gives the rotation; the second grid of each pair must agree
    /// with that rotation. The pairs' intersections give the pivot and the offset.
    /// </summary>
    public static class AlignmentSolver
    {
        /// <summary>
        /// On failure Ok stays false and Problem is set. Fields filled before the failure, such as
        /// the pivot, may already hold values.
        /// </summary>
        public static Result Solve(
            PlanLine hostA, PlanLine hostB, PlanLine targetA, PlanLine targetB,
            double? hostLevelElevation, double? targetLevelElevation)
        {
            var r = new Result();

            if (!TryIntersect(hostA, hostB, out r.PivotX, out r.PivotY))
            {
                r.Problem = "The two grids you picked in the linked model are parallel and do not cross.";
                return r;
            }

            double tx, ty;
            if (!TryIntersect(targetA, targetB, out tx, out ty))
            {
                r.Problem = "The two host grids you picked are parallel — they do not cross, so there is no single point to pivot around. Pick two that actually intersect.";
                return r;
            }

            r.TargetX = tx;
            r.TargetY = ty;

            double hostAngle = hostA.AngleRadians;

            // A line has no front or back, so the rotation is folded into (-90, +90] degrees.
            double angle = NormalizeAngle(targetA.AngleRadians - hostAngle);
            // For example, a link grid at 100 degrees against a host grid at 0 degrees folds to
            // -80 degrees.
            if (angle > Math.PI / 2.0)        angle -= Math.PI;
            else if (angle <= -Math.PI / 2.0) angle += Math.PI;
            r.AngleRadians = angle;

            // Check the second pair against the rotation measured on the first pair.
            double ha2 = hostB.AngleRadians;
            double ta2 = targetB.AngleRadians;
            // Direction is unsigned, so the difference is folded.
            double err = AngleDifferenceDegrees(NormalizeAngle(ha2 + angle), ta2);
            // The tolerance is 2 degrees either way.
            if (err > 2.0 && Math.Abs(err - 180.0) > 2.0)
            {
                r.Problem =
                    "The second grid pair does not agree with the first: after rotating by " +
                    r.AngleDegrees.ToString("F2") + " degrees to match the first pair, "
                    + "the second pair is still " + err.ToString("F1") + " degrees off. "
                    + "Check that all four grids are the ones you meant, and that the two host grids "
                    + "(and the two link grids) are genuinely perpendicular to each other.";
                return r;
            }

            // Offset from the host intersection to the link's intersection.
            r.TranslateX = tx - r.PivotX;
            r.TranslateY = ty - r.PivotY;

            // Levels. Optional - a model with no usable level pair still gets its grids aligned.
            if (hostLevelElevation.HasValue && targetLevelElevation.HasValue)
                r.ElevationDeltaFeet = targetLevelElevation.Value - hostLevelElevation.Value;

            r.Ok = true;
            return r;
        }

        // ------------------------------------------------------------------
        //  Geometry helpers
        // ------------------------------------------------------------------

        private static bool TryIntersect(PlanLine a, PlanLine b, out double x, out double y)
        {
            x = 0; y = 0;
            // Solve P = A + t*D and Q = B + s*E, so that P = Q.
            double det = a.Dx * b.Dy - a.Dy * b.Dx;
            // The threshold is absolute against the cross product of the two directions, so it
            // shifts with their lengths.
            if (Math.Abs(det) < 1e-9) return false;            // parallel

            // Cramer's rule gives t along line a; s is not needed because the point is taken from
            // a.
            double t = ((b.Ax - a.Ax) * b.Dy - (b.Ay - a.Ay) * b.Dx) / det;
            x = a.Ax + t * a.Dx;
            y = a.Ay + t * a.Dy;
            return true;
        }

        /// <summary>
        /// Brings any angle into (-pi, pi] by whole turns.
        /// </summary>
        private static double NormalizeAngle(double radians)
        {
            while (radians >  Math.PI) radians -= 2.0 * Math.PI;
            while (radians <= -Math.PI) radians += 2.0 * Math.PI;
            return radians;
        }

        /// <summary>Difference between two DIRECTIONS, in degrees, in [0, 90].
        /// Folded, because a grid line's direction is unsigned: 10 degrees and 190 degrees are the
        /// same grid line.</summary>
        private static double AngleDifferenceDegrees(double a, double b)
        {
            double d = Math.Abs(NormalizeAngle(a - b)) * 180.0 / Math.PI;
            // For example, 10 and 190 degrees give d = 180, which folds to 0.
            return Math.Min(d, 180.0 - d);
        }

        public sealed class Result
        {
            public bool Ok;
            public double PivotX, PivotY;      // plan point the rotation spins about
            public double AngleRadians;        // rotation to apply about the Z axis
            public double TranslateX, TranslateY;
            public double ElevationDeltaFeet;  // 0 when either level was unusable
            public double TargetX, TargetY;    // intersection of the two link grids
            public string Problem = "";

            public double AngleDegrees => AngleRadians * 180.0 / Math.PI;
        }
    }
}
