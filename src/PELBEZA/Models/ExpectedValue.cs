/*
 * States what one project information parameter must hold, and Describe turns that into a readable
 * rule.
 */
namespace PELBEZA.Models
{
    /// <summary>What one project information parameter must hold.</summary>
    public class ExpectedValue
    {
        public string ParameterName { get; set; }
        public string Expected { get; set; }
        public bool MustNotBeEmpty { get; set; } = true;
        public bool ExactMatch { get; set; } = true;
        public bool MatchCase { get; set; }
        public AuditSeverity Severity { get; set; } = AuditSeverity.Warning;

        public string Describe()
        {
            // When Expected is blank, ExactMatch and MatchCase play no part in the text.
            if (string.IsNullOrWhiteSpace(Expected))
                return ParameterName + (MustNotBeEmpty ? " must not be empty" : " must exist");
            // Example: ParameterName "Client", Expected "ABC", ExactMatch off and MatchCase on
            // gives "Client must contain 'ABC' (case-sensitive)".
            return ParameterName + (ExactMatch ? " must be '" : " must contain '") + Expected + "'"
                + (MatchCase ? " (case-sensitive)" : "");
        }

        public ExpectedValue Clone() { return (ExpectedValue)MemberwiseClone(); }
    }
}
