// Stand-in for Revit's API (host not available here): a point as a geometry object.
namespace Autodesk.Revit.DB
{
    public class Point : GeometryObject
    {
        private Point(XYZ coord) { Coord = coord; }

        public static Point Create(XYZ coord) => new Point(coord);
        public static Point Create(XYZ coord, ElementId id) => new Point(coord) { GraphicsStyleId = id };

        public XYZ Coord { get; }
        public Reference Reference => null;
    }
}
