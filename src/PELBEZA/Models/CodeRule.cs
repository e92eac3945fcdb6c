/*
 * Describes one code rule and decides whether it can run. NotConfiguredReason checks that the rule
 * is switched on, names a parameter and has a format with sections, and IsConfigured is true only
 * when no reason comes back. Clone copies the parameter, format and categories so the copy can be
 * edited on its own.
 */
using System.Collections.Generic;
using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>A code standard: which parameter carries the code, its format and where it applies.</summary>
    public class CodeRule
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public bool Enabled { get; set; }
        public AuditSeverity Severity { get; set; } = AuditSeverity.Warning;
        public ParameterRef Parameter { get; set; } = new ParameterRef();
        public CodeFormat Format { get; set; } = new CodeFormat();
        public List<CategoryScope> Categories { get; set; } = new List<CategoryScope>();

        public bool IsConfigured { get { return NotConfiguredReason == null; } }

        /// <summary>Why the rule cannot run yet, or null when it can.</summary>
        public string NotConfiguredReason
        {
            get
            {
                // Title is preferred in messages; for example, a disabled rule with Title null and
                // Key "K" gives "K is switched off."
                string name = Title ?? Key;
                if (!Enabled) return name + " is switched off.";
                if (Parameter == null || !Parameter.IsSet) return name + " names no parameter.";
                if (Format == null || Format.SectionCount == 0) return name + " has no code format.";
                return null;
            }
        }

        public CodeRule Clone()
        {
            var c = (CodeRule)MemberwiseClone();
            c.Parameter = Parameter == null ? new ParameterRef() : Parameter.Clone();
            var f = Format ?? new CodeFormat();
            // Format is rebuilt field by field and its Sections go into a new list, so adding or
            // removing sections on the copy leaves the source's list alone.
            c.Format = new CodeFormat { Key = f.Key, Title = f.Title, Separator = f.Separator, Example = f.Example,
                Sections = new List<CodeSection>(f.Sections ?? new List<CodeSection>()) };
            c.Categories = (Categories ?? new List<CategoryScope>())
                .Select(x => new CategoryScope { BuiltInCategory = x.BuiltInCategory, Display = x.Display }).ToList();
            return c;
        }

        public override string ToString() { return Title ?? Key ?? ""; }
    }
}
