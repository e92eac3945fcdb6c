namespace PELBEZA.Models
{
    /// <summary>
    /// Severity of a health finding. The order matters: a section reads as its greatest value,
    /// and Pass is the zero value.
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
