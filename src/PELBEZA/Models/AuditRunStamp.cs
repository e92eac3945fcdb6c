using System;

namespace PELBEZA.Models
{
    /// <summary>Which model an audit ran on, and when.</summary>
    public class AuditRunStamp
    {
        public string DocumentTitle { get; set; }
        public string PathName { get; set; }
        public string ProjectInfoUniqueId { get; set; }
        public string RevitVersion { get; set; }
        public DateTime RunAtLocal { get; set; }
    }
}
