namespace AuditChecks2
{
    public sealed partial class FamilyHostCheck
    {
        // The last run's counts, kept for Describe; iuc is true once a run got past its document
        // check.
        private bool iuc;
        private int iud;
        private int iue;
        private int iuf;
        private int iug;
        private int iuh;
        private int iui;
    }
}
