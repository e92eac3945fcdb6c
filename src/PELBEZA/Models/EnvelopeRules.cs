namespace PELBEZA.Models
{
    /// <summary>How the model envelope is built and how far outside it an element may sit.</summary>
    public class EnvelopeRules
    {
        public double ToleranceMm { get; set; } = 10000.0;
        public bool UseGrids { get; set; } = true;
        public bool UseLevels { get; set; } = true;
        public bool UseBasePoint { get; set; } = true;
        public double TrimFraction { get; set; } = 0.02;
        public bool CheckLevelBands { get; set; }
        public double LevelBandToleranceMm { get; set; } = 1000.0;

        public EnvelopeRules Clone() { return (EnvelopeRules)MemberwiseClone(); }
    }
}
