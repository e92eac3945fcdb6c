namespace PELBEZA.Models
{
    /// <summary>Switches one check on or off and sets the severity its findings take.</summary>
    public class CheckToggle
    {
        public string Key { get; set; }
        public bool Enabled { get; set; } = true;
        public AuditSeverity Severity { get; set; } = AuditSeverity.Warning;
    }
}
