/*
 * Holds the tolerances and flags that the coordinate and link checks read, with the expected
 * shared-coordinate position kept as a nested rule.
 */
namespace PELBEZA.Models
{
    /// <summary>Tolerances and flags for the coordinate and link checks.</summary>
    public class CoordinateRules
    {
        public double LinkPositionToleranceMm { get; set; } = 25.0;
        public double LinkRotationToleranceDeg { get; set; } = 0.5;
        public double LinkElevationToleranceMm { get; set; } = 10.0;
        public bool RequireSharedCoordinates { get; set; } = true;
        public bool FlagUnloadedLinks { get; set; } = true;
        public bool FlagNestedLinks { get; set; }
        public bool FlagUnpinnedLinks { get; set; } = true;
        public ExpectedCoordinateRule Expected { get; set; } = new ExpectedCoordinateRule();

        public CoordinateRules Clone()
        {
            var c = (CoordinateRules)MemberwiseClone();
            // Expected is cloned too, and a null one becomes a default rule, so the copy's
            // tolerances can change without touching this instance.
            c.Expected = (Expected ?? new ExpectedCoordinateRule()).Clone();
            return c;
        }
    }
}
