using App.Resources;
using Autodesk.Revit.DB;
using WallSplitting;
using PELBEZA.Models;
using System.Collections.Generic;

#nullable enable
namespace AuditChecks;

/// <summary>
///     Checks the cost code carried by each element in scope against the ruleset's code format: the code is
///     missing, its parameter is not bound, or its value does not match the format. Every such element is reported.
/// </summary>
public sealed class CostCodeCheck : IAuditCheck
{
    /// <summary>
    /// Kept per instance so Describe can report the outcome of this check's last Run.
    /// </summary>
    private readonly RunState runState = new RunState();
    internal const string CostCodeRuleKey = "costCode";

    public string Key => CostCodeRuleKey;
    public string Title => this.FindingTitle;
    public string Family => "Codes";

    public string FindingTitle
    {
        get { return StringTable.StringAt4266(); }
    }

    public string ParameterSubject
    {
        get { return StringTable.GetStringAt1451(); }
    }

    public string Description
    {
        get { return StringTable.StringAt4216(); }
    }

    /// <summary>
    /// No fixed categories. Any category limit comes from the rule's own Categories when the check
    /// runs.
    /// </summary>
    public IReadOnlyList<BuiltInCategory> ApplicableCategories
    {
        get { return CodeCheckHelpers.NoCategories; }
    }

    public string Describe(AuditRuleset ruleset)
    {
        // Every member passes the same table string as the rule key, so Describe, IsConfigured,
        // Run and TryFix all read one rule.
        return CodeCheckHelpers.DescribeRule(StringTable.GetTableString3911(), ruleset, this.runState);
    }

    public bool IsConfigured(AuditRuleset ruleset, out string reason)
    {
        return CodeCheckHelpers.TryValidateCode(StringTable.GetTableString3911(), this.ParameterSubject, ruleset, out reason);
    }

    public void Run(AuditContext context, AuditSectionWriter writer)
    {
        CodeCheckHelpers.RunCodeCheck(StringTable.GetTableString3911(), this.FindingTitle, this.ParameterSubject, context, writer, this.runState);
    }

    public bool TryFix(AuditFixContext context, AuditRow row, out string message)
    {
        return CodeCheckHelpers.TryFixCode(StringTable.GetTableString3911(), context, row, out message);
    }
}
