// Stand-in for Revit's API (host not available here): a point or vector in model space, with ordinary vector math.
using System;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public XYZ() : this(0, 0, 0) { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        /// <summary>
        /// Any index other than 0 or 1 gives Z here; Revit throws for an index outside 0 to 2.
        /// </summary>
        public double this[int index] => index == 0 ? X : index == 1 ? Y : Z;
        public bool IsValidObject => true;

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ source) => Subtract(source).GetLength();
        public XYZ Add(XYZ source) => new XYZ(X + source.X, Y + source.Y, Z + source.Z);
        public XYZ Subtract(XYZ source) => new XYZ(X - source.X, Y - source.Y, Z - source.Z);
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
        public XYZ Divide(double value) => new XYZ(X / value, Y / value, Z / value);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public XYZ CrossProduct(XYZ source) =>
            new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        public double TripleProduct(XYZ middle, XYZ right) => DotProduct(middle.CrossProduct(right));

        public XYZ Normalize()
        {
            double length = GetLength();
            return length < 1e-12 ? Zero : Divide(length);
        }

        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1.0) < 1e-9;
        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);
        public bool IsAlmostEqualTo(XYZ source, double tolerance) => DistanceTo(source) <= tolerance;

        public double AngleTo(XYZ source)
        {
            double lengths = GetLength() * source.GetLength();
            if (lengths < 1e-12) return 0;
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, DotProduct(source) / lengths)));
        }

        /// <summary>The angle from this vector to the other, counter-clockwise about the normal, in [0, 2*pi).</summary>
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            double angle = Math.Atan2(normal.Normalize().DotProduct(CrossProduct(right)), DotProduct(right));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double value) => a.Multiply(value);
        public static XYZ operator *(double value, XYZ a) => a.Multiply(value);
        public static XYZ operator /(XYZ a, double value) => a.Divide(value);

        public override string ToString() => FormattableString.Invariant($"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})");
    }
}
