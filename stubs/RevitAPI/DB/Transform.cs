// Stand-in for Revit's API (host not available here): an affine transform (origin and three basis vectors), with its math.
using System;

namespace Autodesk.Revit.DB
{
    public class Transform
    {
        public Transform(Transform source)
        {
            // A null source throws a NullReferenceException here, unlike Revit, which throws its
            // ArgumentNullException for a null argument.
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }

        private Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ)
        {
            Origin = origin; BasisX = basisX; BasisY = basisY; BasisZ = basisZ;
        }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        /// <summary>
        /// Always true in this stub, while in Revit it turns false once the object is disposed or
        /// no longer valid.
        /// </summary>
        public bool IsValidObject => true;

        public double Determinant => BasisX.TripleProduct(BasisY, BasisZ);
        public double Scale => Math.Pow(Math.Abs(Determinant), 1.0 / 3.0);
        public bool IsIdentity => Origin.IsZeroLength() && IsTranslation;
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);
        public XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;

        /// <summary>This transform after the right one: the result maps p to this.OfPoint(right.OfPoint(p)).</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        public Transform Inverse
        {
            get
            {
                double det = Determinant;
                if (Math.Abs(det) < 1e-15) return Identity;
                // Rows of the inverse of the matrix whose columns are the basis vectors.
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det;
                XYZ r1 = BasisZ.CrossProduct(BasisX) / det;
                XYZ r2 = BasisX.CrossProduct(BasisY) / det;
                var bx = new XYZ(r0.X, r1.X, r2.X);
                var by = new XYZ(r0.Y, r1.Y, r2.Y);
                var bz = new XYZ(r0.Z, r1.Z, r2.Z);
                var inverse = new Transform(XYZ.Zero, bx, by, bz);
                inverse.Origin = inverse.OfVector(Origin).Negate();
                return inverse;
            }
        }

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        /// <summary>A rotation by the angle (radians, counter-clockwise) about the axis through the origin.</summary>
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            XYZ Rotate(XYZ v) => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            var t = new Transform(XYZ.Zero, Rotate(XYZ.BasisX), Rotate(XYZ.BasisY), Rotate(XYZ.BasisZ));
            t.Origin = point - t.OfVector(point);
            return t;
        }

        public static Transform CreateReflection(Plane plane)
        {
            XYZ n = plane.Normal.Normalize();
            XYZ Reflect(XYZ v) => v - n * (2 * n.DotProduct(v));
            var t = new Transform(XYZ.Zero, Reflect(XYZ.BasisX), Reflect(XYZ.BasisY), Reflect(XYZ.BasisZ));
            t.Origin = plane.Origin - t.OfVector(plane.Origin);
            return t;
        }

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public override string ToString() => $"Origin {Origin}, X {BasisX}, Y {BasisY}, Z {BasisZ}";
    }
}
