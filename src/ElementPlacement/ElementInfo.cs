/*
 * Plain data holder pairing a Revit ElementId with display strings, a category, a kind and a
 * hidden flag; it has no behavior.
 */
using Autodesk.Revit.DB;

namespace ElementPlacement
{
    public sealed class ElementInfo
    {
        public ElementId ElementId { get; set; }
        public string    Name      { get; set; }
        public string    Label     { get; set; }
        public string    Category  { get; set; }
        public string    Kind      { get; set; }
        public bool      IsHidden  { get; set; }
    }
}
