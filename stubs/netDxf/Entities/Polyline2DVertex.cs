// Stand-in for the netDxf library (not served here): a vertex of a 2D polyline, with the bulge of the segment that leaves it.
namespace netDxf.Entities
{
    public class Polyline2DVertex
    {
        public Vector2 Position { get; internal set; }
        public double Bulge { get; internal set; }
    }
}
