// Stand-in for the netDxf library (not served here): a 2D point or vector.
namespace netDxf
{
    public struct Vector2
    {
        public Vector2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }
}
