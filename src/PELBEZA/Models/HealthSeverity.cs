namespace PELBEZA.Models
{
    /// <summary>
    /// How serious a finding is, from least to most: callers take the greatest value as the worst.
    /// </summary>
    public enum HealthSeverity
    {
        Pass,
        Good,
        Info,
        Warning,
        Critical
    }
}
