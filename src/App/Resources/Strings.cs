// Stand-in for the resource strings WorksetCleaner reads (values not in this repo):
// every member the code uses returns its own name.
namespace PELBEZA.Resources
{
    /// <summary>
    /// Read-only text properties: each getter returns the compile-time name of its own member
    /// through nameof, so the text is fixed when compiled and renaming a member also changes what
    /// it returns.
    /// </summary>
    public static class Strings
    {
        public static string Common_EmptyText => nameof(Common_EmptyText);
        /// <summary>
        /// The separator and suffix members carry no spaces or punctuation of their own; the
        /// returned text is only the member name.
        /// </summary>
        public static string Common_WarningSeparator => nameof(Common_WarningSeparator);
        public static string Worksets_StatusCannotDelete => nameof(Worksets_StatusCannotDelete);
        public static string Worksets_StatusCheckedOutBy => nameof(Worksets_StatusCheckedOutBy);
        public static string Worksets_StatusDeleted => nameof(Worksets_StatusDeleted);
        public static string Worksets_StatusEmpty => nameof(Worksets_StatusEmpty);
        public static string Worksets_StatusSuffixElements => nameof(Worksets_StatusSuffixElements);
        public static string Worksets_TransactionGroup => nameof(Worksets_TransactionGroup);
        public static string Worksets_TxDelete => nameof(Worksets_TxDelete);
        public static string Worksets_WarnCannotDeleteSuffix => nameof(Worksets_WarnCannotDeleteSuffix);
        public static string Worksets_WarningGroupFailed => nameof(Worksets_WarningGroupFailed);
        public static string Worksets_WarningNotDeleted => nameof(Worksets_WarningNotDeleted);
    }
}
