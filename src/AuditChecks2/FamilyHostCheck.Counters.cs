namespace AuditChecks2
{
    public sealed partial class FamilyHostCheck
    {
        // The last run's counts, kept for Describe; hasRun is true once a run got past its document
        // check.
        private bool hasRun;
        private int instanceCount;
        private int needsHostCount;
        private int noHostCount;
        private int deletedHostCount;
        private int linkedHostCount;
        private int orphanedNestedCount;
    }
}
