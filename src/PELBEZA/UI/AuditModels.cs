/*
 * Declares enums for subscription state, the steps of a rehosting sequence and the actions the
 * audit interface can request.
 */
namespace PELBEZA.UI
{
    public enum SubscriptionState
    {
        Expired,
        NotActivated,
        Suspended,
        ToolLocked,
        Active
    }

    public enum RehostStepAction
    {
        None,
        StageFirst,
        VerifyThenStage,
        SkipThenStage,
        Finish
    }

    public enum AuditAction
    {
        Show,
        Isolate,
        ResetIsolation,
        ApplyFixes,
        SaveProjectRules,
        ClearProjectRules,
        RunPowerBiExport
    }
}
