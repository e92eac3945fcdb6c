using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>
    /// One Discipline -> Category -> Code row from the export mapping.
    /// </summary>
    public class CategoryMapping
    {
        public string Discipline { get; set; }
        public string CategoryName { get; set; }
        public string Code { get; set; }
        public string DisplayText
        {
            get
            {
                // Discipline is left out, so entries that share a category and code read the same
                // across disciplines.
                return CategoryName + " — " + Code;
            }
        }

        public override string ToString()
        {
            return DisplayText;
        }
    }
}
