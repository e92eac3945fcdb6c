// Stand-in for Revit's API (host not available here): the base of rooms, areas and spaces.
namespace Autodesk.Revit.DB
{
    public class SpatialElement : Element
    {
        public double Area { get; set; }
        public double Perimeter { get; set; }
        public string Number { get; set; } = string.Empty;
        public Level Level => Document?.GetElement(LevelId) as Level;
    }
}
