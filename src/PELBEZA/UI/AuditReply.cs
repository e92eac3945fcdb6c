using System.Collections.Generic;

namespace PELBEZA.UI
{
    /// <summary>What came back from an audit model action.</summary>
    public sealed class AuditReply
    {
        public AuditAction Action { get; set; }
        /// <summary>The line to show when the action worked.</summary>
        public string Line { get; set; }
        public List<string> Notes { get; } = new List<string>();
        /// <summary>Why the action failed, or null.</summary>
        public string Error { get; set; }
        /// <summary>Rows fixed by ApplyFixes.</summary>
        public int Fixed_ { get; set; }
        /// <summary>The workbook written by RunPowerBiExport.</summary>
        public string Path { get; set; }
    }
}
