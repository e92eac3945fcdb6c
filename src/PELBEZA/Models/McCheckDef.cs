using System;

namespace PELBEZA.Models
{
    /// <summary>
    /// The definition of one model check: what it is called, how it is judged
    /// and how it collects its results.
    /// </summary>
    public sealed class McCheckDef
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Group { get; set; }
        public McRule Rule { get; set; }
        public bool ListsRows { get; set; }
        public double? Goal { get; set; }
        public string Describe { get; set; }
        public TimeSpan? Budget { get; set; }
        public Action<AuditContext, WallSplitting.AuditSectionWriter> Collect { get; set; }

        /// <summary>
        /// A shallow copy: Rule and the Collect delegate are the same references in the copy and
        /// the original.
        /// </summary>
        public McCheckDef Clone() => (McCheckDef)MemberwiseClone();

        /// <summary>
        /// Uses Key when Name is null, and "" when both are null.
        /// </summary>
        public override string ToString() => Name ?? Key ?? "";
    }
}
