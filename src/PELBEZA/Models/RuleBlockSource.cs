namespace PELBEZA.Models
{
    /// <summary>Which layer a rule block came from in the merged ruleset.</summary>
    public enum RuleBlockSource
    {
        Default,
        Company,
        Project
    }
}
