// Stand-in for Revit's API (host not available here): a circular arc (bound) or full circle (unbound); parameters are angles in radians.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Arc : Curve
    {
        private Arc(XYZ center, double radius, XYZ xDirection, XYZ yDirection, double startAngle, double endAngle, bool bound)
        {
            Center = center; Radius = radius; XDirection = xDirection; YDirection = yDirection;
            P0 = startAngle; P1 = endAngle; Bound = bound;
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection).Normalize();
        public override bool IsCyclic => true;
        public override double Period => 2 * Math.PI;

        /// <summary>The arc from end0 to end1 that passes through pointOnArc.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ ab = pointOnArc - end0, ac = end1 - end0;
            XYZ n = ab.CrossProduct(ac);
            double n2 = n.DotProduct(n);
            if (n2 < 1e-18) throw new Autodesk.Revit.Exceptions.ArgumentException("The three points lie on one line.");
            XYZ center = end0 + (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2 * n2);
            double radius = center.DistanceTo(end0);
            XYZ x = (end0 - center).Normalize();
            XYZ y = n.Normalize().CrossProduct(x).Normalize();
            double end = AngleOf(end1 - center, x, y);
            if (end < 1e-12) end = 2 * Math.PI;
            return new Arc(center, radius, x, y, 0, end, true);
        }

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (endAngle <= startAngle) throw new Autodesk.Revit.Exceptions.ArgumentException("The end angle must be greater than the start angle.");
            // Unlike Revit, which rejects axes that are not unit length or not perpendicular, this
            // stub accepts any axes: it normalizes xAxis and removes from yAxis its component
            // along xAxis before normalizing it.
            XYZ x = xAxis.Normalize();
            XYZ y = yAxis - x * yAxis.DotProduct(x);
            return new Arc(center, radius, x, y.Normalize(), startAngle, endAngle, true);
        }

        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) =>
            Create(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);

        internal static double AngleOf(XYZ v, XYZ x, XYZ y)
        {
            double a = Math.Atan2(v.DotProduct(y), v.DotProduct(x));
            return a < 0 ? a + 2 * Math.PI : a;
        }

        /// <summary>The angle of a point about the centre, brought into [start, start + 2*pi).</summary>
        internal double AngleInRange(XYZ point)
        {
            double a = AngleOf(point - Center, XDirection, YDirection);
            double twoPi = 2 * Math.PI;
            double k = a - P0;
            k -= Math.Floor(k / twoPi) * twoPi;
            return P0 + k;
        }

        /// <summary>Whether a point of the circle lies on the arc (within tolerance).</summary>
        internal bool CoversAngleOf(XYZ point, double tolerance)
        {
            if (!Bound) return true;
            double a = AngleInRange(point);
            double slack = tolerance / Math.Max(Radius, 1e-12);
            return a <= P1 + slack || a >= P0 + 2 * Math.PI - slack;
        }

        internal override double Speed => Radius;
        internal override XYZ PointAt(double raw) => Center + (XDirection * Math.Cos(raw) + YDirection * Math.Sin(raw)) * Radius;

        internal override XYZ DerivativeAt(double raw, int order)
        {
            double c = Math.Cos(raw), s = Math.Sin(raw);
            switch (order % 4)
            {
                case 1: return (XDirection * -s + YDirection * c) * Radius;
                case 2: return (XDirection * -c + YDirection * -s) * Radius;
                case 3: return (XDirection * s + YDirection * -c) * Radius;
                default: return (XDirection * c + YDirection * s) * Radius;
            }
        }

        internal override double NearestParameter(XYZ point)
        {
            XYZ v = point - Center;
            if (Math.Abs(v.DotProduct(XDirection)) < 1e-15 && Math.Abs(v.DotProduct(YDirection)) < 1e-15) return P0;
            double a = AngleInRange(point);
            if (!Bound || a <= P1) return a;
            return PointAt(P0).DistanceTo(point) <= PointAt(P1).DistanceTo(point) ? P0 : P1;
        }

        internal override Curve Transformed(Transform transform)
        {
            XYZ x = transform.OfVector(XDirection);
            XYZ y = transform.OfVector(YDirection);
            double scale = x.GetLength();
            return new Arc(transform.OfPoint(Center), Radius * scale, x / scale, y / scale, P0, P1, Bound);
        }

        internal override Curve Reversed() => new Arc(Center, Radius, XDirection, YDirection.Negate(), -P1, -P0, Bound);

        public override IList<XYZ> Tessellate()
        {
            double sweep = Bound ? P1 - P0 : 2 * Math.PI;
            int segments = Math.Max(2, (int)Math.Ceiling(sweep / (Math.PI / 36)));
            var points = new List<XYZ>();
            for (int i = 0; i <= segments; i++) points.Add(PointAt(P0 + sweep * i / segments));
            return points;
        }
    }
}
