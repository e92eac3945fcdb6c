using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>One element with open ends, and where to find it.</summary>
    public class DisconnectedItem
    {
        public ElementId Id { get; set; }
        public string Category { get; set; }
        public string Name { get; set; }
        public string TypeName { get; set; }
        public int OpenEnds { get; set; }
        public string Level { get; set; }

        // Ascending = most concerning first
        public string Severity { get; set; }
        /// <summary>
        /// Sort on this rather than on Severity, whose text would order alphabetically.
        /// </summary>
        public int    SeverityRank { get; set; }
    }
}
