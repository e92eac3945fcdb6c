/*
 * Holds an expected shared-coordinate position and angle together with their tolerances; Enabled
 * starts false.
 */
namespace PELBEZA.Models
{
    /// <summary>Where the model's shared coordinates are expected to put it.</summary>
    public class ExpectedCoordinateRule
    {
        public bool Enabled { get; set; }
        public double EastWestMm { get; set; }
        public double NorthSouthMm { get; set; }
        public double ElevationMm { get; set; }
        public double AngleToTrueNorthDeg { get; set; }
        public double PositionToleranceMm { get; set; } = 10.0;
        public double AngleToleranceDeg { get; set; } = 0.1;

        /// <summary>
        /// Every member is a bool or a double, so MemberwiseClone already gives an independent
        /// copy.
        /// </summary>
        public ExpectedCoordinateRule Clone() { return (ExpectedCoordinateRule)MemberwiseClone(); }
    }
}
