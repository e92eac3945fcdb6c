using WallSplitting;

namespace PELBEZA.Models
{
    /// <summary>One audit check as AuditRunner runs it and the audit window lists it.</summary>
    public interface IAuditCheck
    {
        string Key { get; }
        string Title { get; }
        string Family { get; }

        string Describe(AuditRuleset rules);
        bool IsConfigured(AuditRuleset rules, out string why);
        void Run(AuditContext ctx, AuditSectionWriter sink);
        bool TryFix(AuditFixContext fix, AuditRow row, out string reason);
    }
}
