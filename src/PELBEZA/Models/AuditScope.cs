/*
 * Sets which elements an audit covers: phase, demolished elements, design options, links,
 * categories and excluded worksets. By default it leaves out demolished elements and links and
 * covers every category. Clone gives an editable copy, and Describe turns the settings into one
 * readable line.
 */
using System.Collections.Generic;
using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>Which elements an audit looks at.</summary>
    public class AuditScope
    {
        public PhaseMode Phase { get; set; } = PhaseMode.AllPhases;
        public long PhaseIdValue { get; set; }
        public bool ExcludeDemolished { get; set; } = true;
        public DesignOptionMode Options { get; set; } = DesignOptionMode.MainModelAndPrimary;
        public bool ExcludeLinks { get; set; } = true;
        public List<CategoryScope> Categories { get; set; } = new List<CategoryScope>();
        public List<string> ExcludeWorksets { get; set; } = new List<string>();

        /// <summary>No category listed means every category.</summary>
        public bool AllCategories { get { return Categories == null || Categories.Count == 0; } }

        public AuditScope Clone()
        {
            var c = (AuditScope)MemberwiseClone();
            // Categories are copied entry by entry, so editing one on the copy leaves the source
            // alone, and a null list becomes empty.
            c.Categories = (Categories ?? new List<CategoryScope>())
                .Select(x => new CategoryScope { BuiltInCategory = x.BuiltInCategory, Display = x.Display }).ToList();
            c.ExcludeWorksets = new List<string>(ExcludeWorksets ?? new List<string>());
            return c;
        }

        public string Describe()
        {
            var parts = new List<string>();
            // Example: with one category, OnePhase, ExcludeDemolished on, MainModelOnly,
            // ExcludeLinks on and no worksets, the result is "1 category, one phase, demolished
            // left out, main model only, links left out".
            parts.Add(AllCategories ? "All categories" : Categories.Count + " categor" + (Categories.Count == 1 ? "y" : "ies"));
            parts.Add(Phase == PhaseMode.AllPhases ? "all phases" : "one phase");
            if (ExcludeDemolished) parts.Add("demolished left out");
            // Any mode other than Everything and MainModelOnly reads as main model and primary
            // options.
            parts.Add(Options == DesignOptionMode.Everything ? "all design options"
                : Options == DesignOptionMode.MainModelOnly ? "main model only" : "main model and primary options");
            if (ExcludeLinks) parts.Add("links left out");
            if (ExcludeWorksets != null && ExcludeWorksets.Count > 0) parts.Add(ExcludeWorksets.Count + " workset(s) left out");
            return string.Join(", ", parts);
        }
    }
}
