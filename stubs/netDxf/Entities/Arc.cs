// Stand-in for the netDxf library (not served here): an ARC entity (angles in degrees, counter-clockwise).
namespace netDxf.Entities
{
    public class Arc : EntityObject
    {
        public Vector3 Center { get; internal set; }
        public double Radius { get; internal set; }
        public double StartAngle { get; internal set; }
        public double EndAngle { get; internal set; }
    }
}
