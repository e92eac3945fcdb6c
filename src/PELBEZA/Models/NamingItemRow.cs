using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>One family, type or system type in the naming dashboard's item list.</summary>
    public class NamingItemRow
    {
        public ElementId ElementId { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public string Category { get; set; }
        public string ProposedName { get; set; }
        public string Status { get; set; }
    }
}
