/*
 * Adapts the shared code check in CodeCheckHelpers to the activity id rule. Every IAuditCheck
 * member forwards to a helper, passing one rule key from the string table together with this
 * check's title and subject strings. The same runState object goes to both Run and Describe, so a
 * description asked for after a run can report on that run.
 */
using App.Resources;
using Autodesk.Revit.DB;
using WallSplitting;
using PELBEZA.Models;
using System.Collections.Generic;

#nullable enable
namespace AuditChecks;

/// <summary>
///     Checks the activity id carried by each element in scope against the ruleset's code format. It shares its
///     reporting with <see cref="CostCodeCheck" /> through <see cref="IAuditCheck" />.
/// </summary>
public sealed class ActivityIdCheck : IAuditCheck
{
    /// <summary>
    /// Key names the check. The ruleset lookups in the methods below use the string-table key
    /// instead of this constant.
    /// </summary>
    internal const string ActivityIdRuleKey = "activityId";
    public string Key => ActivityIdRuleKey;
    public string Title => this.FindingTitle;
    public string Family => "Codes";
    /// <summary>
    /// Run resets and then fills this object, and Describe only reads it. The description text
    /// therefore changes once a run has completed.
    /// </summary>
    private readonly RunState runState = new RunState();

    public string FindingTitle
    {
        get { return StringTable.StringAt4267(); }
    }

    public string ParameterSubject
    {
        get { return StringTable.StringAt4280(); }
    }

    public string Description
    {
        get { return StringTable.StringAt4216(); }
    }

    public IReadOnlyList<BuiltInCategory> ApplicableCategories
    {
        get { return CodeCheckHelpers.NoCategories; }
    }

    public string Describe(AuditRuleset ruleset)
    {
        return CodeCheckHelpers.DescribeRule(StringTable.GetCachedString4564(), ruleset, this.runState);
    }

    public bool IsConfigured(AuditRuleset ruleset, out string reason)
    {
        return CodeCheckHelpers.TryValidateCode(StringTable.GetCachedString4564(), this.ParameterSubject, ruleset, out reason);
    }

    public void Run(AuditContext context, AuditSectionWriter writer)
    {
        CodeCheckHelpers.RunCodeCheck(StringTable.GetCachedString4564(), this.FindingTitle, this.ParameterSubject, context, writer, this.runState);
    }

    public bool TryFix(AuditFixContext context, AuditRow row, out string message)
    {
        return CodeCheckHelpers.TryFixCode(StringTable.GetCachedString4564(), context, row, out message);
    }
}
