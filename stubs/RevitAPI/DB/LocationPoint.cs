// Stand-in for Revit's API (host not available here): the location of an element placed at a point (family instances and the like).
namespace Autodesk.Revit.DB
{
    public class LocationPoint : Location
    {
        public LocationPoint() { }
        /// <summary>Stand-in only: a location at the point, as a test builds it.</summary>
        public LocationPoint(XYZ point) { Point = point; }

        public XYZ Point { get; set; } = XYZ.Zero;
        /// <summary>The rotation about the Z axis, in radians.</summary>
        public double Rotation { get; set; }

        public override bool Move(XYZ translation) { Point = Point.Add(translation); return true; }
        /// <summary>Rotates the point about the axis; a vertical axis also turns the rotation.</summary>
        public override bool Rotate(Line axis, double angle)
        {
            Point = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin).OfPoint(Point);
            double vertical = axis.Direction.Normalize().Z;
            if (System.Math.Abs(System.Math.Abs(vertical) - 1) < 1e-9)
            {
                double r = Rotation + angle * System.Math.Sign(vertical);
                Rotation = r - System.Math.Floor(r / (2 * System.Math.PI)) * 2 * System.Math.PI;
            }
            return true;
        }
    }
}
