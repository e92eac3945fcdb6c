/*
 * Base for audit checks. Subclasses supply the key, title, family, description and a Run that
 * writes to a section sink. The defaults here report no categories, treat every check as
 * configured, and make TryFix decline with a reason.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    public abstract class AuditCheckBase : IAuditCheck
    {
        /// <summary>
        /// One shared empty array serves as the default category list for every check.
        /// </summary>
        private static readonly BuiltInCategory[] None = new BuiltInCategory[0];

        public abstract string Key { get; }
        public abstract string Title { get; }
        public abstract string Family { get; }

        public abstract string Describe(AuditRuleset rules);
        public abstract void Run(AuditContext ctx, WallSplitting.AuditSectionWriter sink);

        public virtual IReadOnlyList<BuiltInCategory> DefaultCategories
        {
            get { return None; }
        }

        public virtual bool IsConfigured(AuditRuleset rules, out string why)
        {
            why = null;
            return true;
        }

        public virtual bool TryFix(AuditFixContext fix, AuditRow row, out string reason)
        {
            reason = "This check does not offer a fix.";
            return false;
        }
    }
}
