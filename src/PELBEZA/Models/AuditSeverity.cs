namespace PELBEZA.Models
{
    /// <summary>Ordered from none to most severe, so a higher value is a worse finding.</summary>
    public enum AuditSeverity
    {
        None,
        Pass,
        Info,
        Warning,
        Error,
        Critical
    }
}
