namespace PELBEZA.Models
{
    /// <summary>
    /// The level-reassignment pass's per-element decisions, kept free of Revit so the
    /// decisions themselves are directly checkable.
    /// </summary>
    public static class LevelReassignMath
    {
        /// <summary>
        /// The level a Z elevation belongs to, from an ascending list of level elevations.
        ///
        /// Returns the highest level whose elevation is at or below the point, because an
        /// element sitting above level 02 is on level 02, not level 01. Returns -1 when there
        /// are no levels.
        /// </summary>
        /// <param name="tol">Small length allowed above the point, so an element placed exactly
        /// on a level datum is counted on that level and not the one below.</param>
        public static int SuggestIndex(double z, double[] elevationsAscending, double tol)
        {
            // Expects ascending order: the loop keeps the last index that qualifies.
            if (elevationsAscending == null || elevationsAscending.Length == 0) return -1;
            // A point below every level still gets index 0, the lowest level, not -1.
            int best = 0;
            // For example, elevations {0, 3, 6} with z = 2.999 and tol = 0.01 give index 1.
            for (int i = 0; i < elevationsAscending.Length; i++)
                if (elevationsAscending[i] <= z + tol) best = i;
            return best;
        }

        /// <summary>
        /// The offset that keeps an element's absolute Z fixed when it is put on another level.
        ///
        /// An element's Z is levelElevation + levelOffset, so setting the level alone would move
        /// it by the level difference. Solved for the offset: levelB + offsetB = levelA + offsetA, so
        ///   offsetB = levelA + offsetA - levelB
        /// </summary>
        public static double CompensatedOffset(double oldOffset, double oldLevelElevation, double newLevelElevation)
            => oldLevelElevation + oldOffset - newLevelElevation;
    }
}
