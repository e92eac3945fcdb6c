// Stand-in for Revit's API (host not available here): an element placed at a point with a rotation about the vertical.
using System;

namespace Autodesk.Revit.DB
{
    public class LocationPoint : Location
    {
        public LocationPoint() { }
        /// <summary>Stand-in only: a location at the given point and rotation (radians).</summary>
        public LocationPoint(XYZ point, double rotation = 0) { Point = point; Rotation = rotation; }

        public XYZ Point { get; set; } = XYZ.Zero;
        /// <summary>The rotation about the Z axis, in radians.</summary>
        public double Rotation { get; set; }

        public override bool Move(XYZ translation)
        {
            Point = Point + translation;
            return true;
        }

        public override bool Rotate(Line axis, double angle)
        {
            Point = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin).OfPoint(Point);
            double vertical = axis.Direction.Normalize().Z;
            if (Math.Abs(Math.Abs(vertical) - 1) < 1e-9)
            {
                double r = Rotation + angle * Math.Sign(vertical);
                Rotation = r - Math.Floor(r / (2 * Math.PI)) * 2 * Math.PI;
            }
            return true;
        }
    }
}
