/*
 * Pairs a display name with a Revit category and a selection flag.
 */
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    public class BindableCategory
    {
        public string Name { get; set; }
        public Category Category { get; set; }
        public bool IsSelected { get; set; }
    }
}
