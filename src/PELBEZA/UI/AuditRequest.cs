using System;
using System.Collections.Generic;
using PELBEZA.Models;

namespace PELBEZA.UI
{
    /// <summary>One model action the audit window asks AuditEventHandler to carry out.</summary>
    public sealed class AuditRequest
    {
        public AuditAction Action { get; set; }
        /// <summary>Element ids to select or isolate.</summary>
        public List<long> IdValues { get; set; }
        /// <summary>Rows whose fixes are applied.</summary>
        public List<AuditRow> Rows { get; set; }
        /// <summary>The checks by key, so each row's own check applies its fix.</summary>
        public Dictionary<string, IAuditCheck> Checks { get; set; }
        public AuditRuleset Rules { get; set; }
        /// <summary>The serialised rules to keep in the model.</summary>
        public string RulesJson { get; set; }
        public string PbiFolder { get; set; }
        public string RulesetTitle { get; set; }
        public string AddinVersion { get; set; }
        public Action<AuditProgress> OnProgress { get; set; }
    }
}
