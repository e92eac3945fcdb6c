// Stand-in for Revit's API (host not available here): a point or vector in the 2D parameter space of a surface.
using System;

namespace Autodesk.Revit.DB
{
    public class UV
    {
        public static UV Zero { get; } = new UV(0, 0);

        public UV() : this(0, 0) { }
        public UV(double u, double v) { U = u; V = v; }

        public double U { get; }
        public double V { get; }
        /// <summary>
        /// Any index other than 0 gives V here, whereas Revit's UV indexer accepts only 0 and 1 and
        /// throws for other values.
        /// </summary>
        public double this[int index] => index == 0 ? U : V;
        public bool IsValidObject => true;

        public double GetLength() => Math.Sqrt(U * U + V * V);
        public double DistanceTo(UV source) => Subtract(source).GetLength();
        public UV Add(UV source) => new UV(U + source.U, V + source.V);
        public UV Subtract(UV source) => new UV(U - source.U, V - source.V);
        public UV Multiply(double value) => new UV(U * value, V * value);
        public UV Divide(double value) => new UV(U / value, V / value);
        public UV Negate() => new UV(-U, -V);
        public double DotProduct(UV source) => U * source.U + V * source.V;
        public double CrossProduct(UV source) => U * source.V - V * source.U;
        public UV Normalize()
        {
            double length = GetLength();
            return length < 1e-12 ? Zero : Divide(length);
        }
        public bool IsZeroLength() => GetLength() < 1e-9;

        public static UV operator +(UV a, UV b) => a.Add(b);
        public static UV operator -(UV a, UV b) => a.Subtract(b);
        public static UV operator -(UV a) => a.Negate();
        public static UV operator *(UV a, double value) => a.Multiply(value);
        public static UV operator *(double value, UV a) => a.Multiply(value);
        public static UV operator /(UV a, double value) => a.Divide(value);

        public override string ToString() => FormattableString.Invariant($"({U:0.000000000}, {V:0.000000000})");
    }
}
