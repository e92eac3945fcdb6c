/*
 * Records how the effective audit rules were put together: which sources were found, which layer
 * each block came from and any warnings. Headline condenses all of that into one line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>How the effective audit ruleset was merged from defaults, company file and project.</summary>
    public class MergeReport
    {
        public bool CompanyFileFound { get; set; }
        public string CompanyPath { get; set; }
        public bool ProjectRulesFound { get; set; }
        public Dictionary<string, RuleBlockSource> Blocks { get; } = new Dictionary<string, RuleBlockSource>(StringComparer.OrdinalIgnoreCase);
        public List<string> Warnings { get; } = new List<string>();

        public string Headline
        {
            get
            {
                // Only blocks marked Project or Company are counted, and any other source is left
                // out of both numbers.
                int project = Blocks.Values.Count(v => v == RuleBlockSource.Project);
                int company = Blocks.Values.Count(v => v == RuleBlockSource.Company);
                string text;
                if (ProjectRulesFound && CompanyFileFound) text = "Project rules over company rules";
                else if (ProjectRulesFound) text = "Project rules over defaults";
                else if (CompanyFileFound) text = "Company rules";
                else text = "Default rules";
                text += " (" + project + " block(s) from the project, " + company + " from the company file)";
                // Only the first warning joins the headline. Example: with both sources found, 3
                // project blocks, 2 company blocks and one warning W, the result is "Project rules
                // over company rules (3 block(s) from the project, 2 from the company file); W".
                if (Warnings.Count > 0) text += "; " + Warnings[0];
                return text;
            }
        }
    }
}
