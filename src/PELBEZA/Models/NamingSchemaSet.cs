using System;
using System.Collections.Generic;
using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>Everything read from one naming-standard workbook.</summary>
    public class NamingSchemaSet
    {
        public string SourceFile { get; set; }
        public DateTime ReadAt { get; set; } = DateTime.Now;
        public List<NamingSchema> Schemas { get; set; } = new List<NamingSchema>();
        public List<LookupTable> Lookups { get; set; } = new List<LookupTable>();
        public List<BrowserPlan> BrowserPlans { get; set; } = new List<BrowserPlan>();
        public List<string> Warnings { get; set; } = new List<string>();

        public List<NamingSchema> AllFor(SchemaTarget target)
        {
            return Schemas.Where(s => s.Target == target).ToList();
        }

        /// <summary>
        /// The schema bound to the target: one that lists the discipline, else one that lists none;
        /// without a discipline, one that lists none, else the first.
        /// </summary>
        public NamingSchema For(SchemaTarget target, string discipline = null)
        {
            var all = AllFor(target);
            NamingSchema general = all.FirstOrDefault(s => string.IsNullOrWhiteSpace(s.Disciplines));
            if (string.IsNullOrWhiteSpace(discipline)) return general ?? all.FirstOrDefault();
            string d = discipline.Trim();
            return all.FirstOrDefault(s => (s.Disciplines ?? "").Split(',')
                       .Any(x => string.Equals(x.Trim(), d, StringComparison.OrdinalIgnoreCase)))
                   ?? general;
        }

        /// <summary>The plan for the discipline, else one that names no discipline.</summary>
        public BrowserPlan BrowserPlanFor(string discipline)
        {
            string d = (discipline ?? "").Trim();
            return BrowserPlans.FirstOrDefault(p => d.Length > 0 && string.Equals((p.Discipline ?? "").Trim(), d, StringComparison.OrdinalIgnoreCase))
                   ?? BrowserPlans.FirstOrDefault(p => string.IsNullOrWhiteSpace(p.Discipline));
        }
    }
}
