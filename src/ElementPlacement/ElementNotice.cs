using System.Collections.Generic;

namespace ElementPlacement
{
    /// <summary>
    /// Notice with a title, a label and a list of text pairs
    /// </summary>
    public class ElementNotice
    {
        public string Title { get; set; }

        public bool Visible { get; set; }

        public string Label { get; set; }

        /// <summary>
        /// Get-only and created empty, so callers add pairs instead of replacing the list.
        /// </summary>
        public List<(string, string)> Items { get; } = new List<(string, string)>();
    }
}
