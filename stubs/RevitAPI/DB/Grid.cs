// Stand-in for Revit's API (host not available here): a grid line.
namespace Autodesk.Revit.DB
{
    public class Grid : Element
    {
        public bool IsCurved { get; set; }
        public Curve Curve { get; set; }
    }
}
