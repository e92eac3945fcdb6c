// Stand-in for Revit's API (host not available here): a point found by a projection or an intersection, with its parameters.
namespace Autodesk.Revit.DB
{
    public class IntersectionResult
    {
        public IntersectionResult() { }
        public XYZ XYZPoint { get; set; }
        public UV UVPoint { get; set; }
        public double Parameter { get; set; }
        public double Distance { get; set; }
        public bool IsValidObject => true;
    }
}
