using System;

namespace PELBEZA.Models
{
    /// <summary>
    /// One addressable tool: its name, panel and description, plus the
    /// compiled command type when it is known.
    /// </summary>
    public sealed class ToolEntry
    {
        public string Name { get; set; }
        public string PanelName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Compiled command type of the tool, or null when not known.
        /// </summary>
        public Type CommandType;

        public ToolEntry()
        {
            Name = string.Empty;
            PanelName = string.Empty;
            Description = string.Empty;
        }

        /// <summary>The list row text: "PANEL · Tool".</summary>
        public string DisplayText => PanelName + " · " + Name;

        /// <summary>
        /// Whitespace-separated, case-insensitive AND filter over the panel name,
        /// the tool name and the description.
        /// </summary>
        public bool Matches(string query)
        {
            // Null or empty shows every tool.
            if (string.IsNullOrEmpty(query))
                return true;
            // The fields are joined with spaces, so no single term can match across two fields.
            string haystack = (Name + " " + PanelName + " " + Description).ToLowerInvariant();
            // Splits on spaces and tabs only. A whitespace-only query gives no terms and matches
            // everything.
            string[] terms = query.ToLowerInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string term in terms)
            {
                if (haystack.IndexOf(term, StringComparison.Ordinal) < 0)
                    return false;
            }
            return true;
        }

        public override string ToString() => DisplayText;
    }
}
