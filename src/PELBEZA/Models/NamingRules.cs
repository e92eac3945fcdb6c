/*
 * Switches for which kinds of names the naming checks cover; materials and view templates start
 * off, and every other kind starts on.
 */
namespace PELBEZA.Models
{
    /// <summary>Which kinds of names the naming checks look at.</summary>
    public class NamingRules
    {
        public bool CheckFamilies { get; set; } = true;
        public bool CheckTypes { get; set; } = true;
        public bool CheckViews { get; set; } = true;
        public bool CheckSheets { get; set; } = true;
        public bool CheckWorksets { get; set; } = true;
        public bool CheckLevels { get; set; } = true;
        public bool CheckMaterials { get; set; }
        public bool CheckViewTemplates { get; set; }
        public bool CheckDocumentName { get; set; } = true;

        /// <summary>
        /// All members are bools, so MemberwiseClone gives an independent copy.
        /// </summary>
        public NamingRules Clone() { return (NamingRules)MemberwiseClone(); }
    }
}
