// Stand-in for Revit's API (host not available here): the intersection math behind Curve.Intersect (line/line, line/arc, coplanar arc/arc).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    internal static class CurveIntersections
    {
        private const double Tol = Curve.Tolerance;

        public static SetComparisonResult Compute(Curve left, Curve right, out List<IntersectionResult> points)
        {
            points = new List<IntersectionResult>();
            // A null curve gives Disjoint here, while Revit's Curve.Intersect throws an
            // ArgumentNullException.
            if (left == null || right == null) return SetComparisonResult.Disjoint;
            if (left is Line l1 && right is Line l2) return LineLine(l1, l2, points);
            if (left is Line l && right is Arc a) return LineArc(l, a, points, lineIsLeft: true);
            if (left is Arc a1 && right is Line l3) return LineArc(l3, a1, points, lineIsLeft: false);
            if (left is Arc b1 && right is Arc b2) return ArcArc(b1, b2, points);
            // Any other pairing, such as one with an ellipse or a spline, gives Disjoint with no
            // points here, while Revit's Curve.Intersect computes those intersections too.
            return SetComparisonResult.Disjoint;
        }

        private static IntersectionResult Hit(Curve left, XYZ point, double leftParameter, double rightParameter) =>
            new IntersectionResult { XYZPoint = point, Parameter = leftParameter, UVPoint = new UV(leftParameter, rightParameter), Distance = 0 };

        private static SetComparisonResult LineLine(Line a, Line b, List<IntersectionResult> points)
        {
            XYZ d1 = a.Direction, d2 = b.Direction;
            XYZ o1 = a.PointAt(0), o2 = b.PointAt(0);
            XYZ w = o1 - o2;
            double cos = d1.DotProduct(d2);
            double denom = 1 - cos * cos;
            if (denom < 1e-12)
            {
                XYZ off = (o2 - o1) - d1 * (o2 - o1).DotProduct(d1);
                if (off.GetLength() > Tol) return SetComparisonResult.Disjoint;
                if (!a.IsBound && !b.IsBound) return SetComparisonResult.Equal;
                // Collinear: compare the parameter intervals along a.
                double aLo = a.IsBound ? Math.Min(a.P0, a.P1) : double.NegativeInfinity;
                double aHi = a.IsBound ? Math.Max(a.P0, a.P1) : double.PositiveInfinity;
                double bLo = double.NegativeInfinity, bHi = double.PositiveInfinity;
                if (b.IsBound)
                {
                    double s0 = a.ParameterOf(b.GetEndPoint(0)), s1 = a.ParameterOf(b.GetEndPoint(1));
                    bLo = Math.Min(s0, s1); bHi = Math.Max(s0, s1);
                }
                double lo = Math.Max(aLo, bLo), hi = Math.Min(aHi, bHi);
                if (hi < lo - Tol) return SetComparisonResult.Disjoint;
                if (hi - lo <= Tol)
                {
                    XYZ p = a.PointAt(lo);
                    points.Add(Hit(a, p, lo, b.NearestParameter(p)));
                    return SetComparisonResult.Overlap;
                }
                bool sameLo = Same(lo, aLo) && Same(lo, bLo), sameHi = Same(hi, aHi) && Same(hi, bHi);
                if (sameLo && sameHi) return SetComparisonResult.Equal;
                if (!double.IsInfinity(lo)) { XYZ p = a.PointAt(lo); points.Add(Hit(a, p, lo, b.NearestParameter(p))); }
                if (!double.IsInfinity(hi)) { XYZ p = a.PointAt(hi); points.Add(Hit(a, p, hi, b.NearestParameter(p))); }
                if (Same(lo, aLo) && Same(hi, aHi)) return SetComparisonResult.Subset;
                if (Same(lo, bLo) && Same(hi, bHi)) return SetComparisonResult.Superset;
                return SetComparisonResult.Overlap;
            }
            double d = d1.DotProduct(w), e = d2.DotProduct(w);
            double s = (cos * e - d) / denom;
            double t = (e - cos * d) / denom;
            XYZ pa = a.PointAt(s), pb = b.PointAt(t);
            if (pa.DistanceTo(pb) > Tol) return SetComparisonResult.Disjoint;
            if (!WithinLine(a, s) || !WithinLine(b, t)) return SetComparisonResult.Disjoint;
            points.Add(Hit(a, pa, s, t));
            return SetComparisonResult.Overlap;
        }

        private static bool Same(double x, double y) => double.IsInfinity(x) || double.IsInfinity(y) ? x == y : Math.Abs(x - y) <= Tol;

        private static bool WithinLine(Line line, double s) =>
            !line.IsBound || (s >= Math.Min(line.P0, line.P1) - Tol && s <= Math.Max(line.P0, line.P1) + Tol);

        private static SetComparisonResult LineArc(Line line, Arc arc, List<IntersectionResult> points, bool lineIsLeft)
        {
            XYZ n = arc.Normal, d = line.Direction, o = line.PointAt(0);
            var candidates = new List<double>();
            double dn = d.DotProduct(n);
            if (Math.Abs(dn) < 1e-12)
            {
                if (Math.Abs((o - arc.Center).DotProduct(n)) > Tol) return SetComparisonResult.Disjoint;
                XYZ w = o - arc.Center;
                double b = d.DotProduct(w), c = w.DotProduct(w) - arc.Radius * arc.Radius;
                double disc = b * b - c;
                if (disc < -Tol * arc.Radius) return SetComparisonResult.Disjoint;
                double root = Math.Sqrt(Math.Max(0, disc));
                candidates.Add(-b - root);
                if (root > 1e-9) candidates.Add(-b + root);
            }
            else
            {
                double s = (arc.Center - o).DotProduct(n) / dn;
                if (Math.Abs(line.PointAt(s).DistanceTo(arc.Center) - arc.Radius) <= Tol) candidates.Add(s);
            }
            foreach (double s in candidates)
            {
                XYZ p = line.PointAt(s);
                if (!WithinLine(line, s) || !arc.CoversAngleOf(p, Tol)) continue;
                double angle = arc.NearestParameter(p);
                points.Add(lineIsLeft ? Hit(line, p, s, angle) : Hit(arc, p, angle, s));
            }
            return points.Count > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }

        private static SetComparisonResult ArcArc(Arc a, Arc b, List<IntersectionResult> points)
        {
            XYZ n = a.Normal;
            // Arcs on different planes are reported Disjoint here even where they cross at a
            // point, while Revit finds such crossings.
            if (n.CrossProduct(b.Normal).GetLength() > 1e-9 || Math.Abs((b.Center - a.Center).DotProduct(n)) > Tol)
                return SetComparisonResult.Disjoint;
            XYZ between = b.Center - a.Center;
            double dist = between.GetLength();
            if (dist <= Tol && Math.Abs(a.Radius - b.Radius) <= Tol)
            {
                // The same circle: compare the covered angles at the arcs' end points.
                bool bInA = a.CoversAngleOf(b.GetEndPoint(0), Tol) && a.CoversAngleOf(b.GetEndPoint(1), Tol);
                bool aInB = b.CoversAngleOf(a.GetEndPoint(0), Tol) && b.CoversAngleOf(a.GetEndPoint(1), Tol);
                if (bInA && aInB) return SetComparisonResult.Equal;
                if (aInB) return SetComparisonResult.Subset;
                if (bInA) return SetComparisonResult.Superset;
                bool touches = b.CoversAngleOf(a.GetEndPoint(0), Tol) || b.CoversAngleOf(a.GetEndPoint(1), Tol);
                return touches ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
            }
            if (dist < 1e-12 || dist > a.Radius + b.Radius + Tol || dist < Math.Abs(a.Radius - b.Radius) - Tol)
                return SetComparisonResult.Disjoint;
            double along = (dist * dist + a.Radius * a.Radius - b.Radius * b.Radius) / (2 * dist);
            double h = Math.Sqrt(Math.Max(0, a.Radius * a.Radius - along * along));
            XYZ u = between / dist;
            XYZ v = n.CrossProduct(u);
            XYZ mid = a.Center + u * along;
            var found = h < 1e-9 ? new[] { mid } : new[] { mid + v * h, mid - v * h };
            foreach (XYZ p in found)
            {
                if (!a.CoversAngleOf(p, Tol) || !b.CoversAngleOf(p, Tol)) continue;
                points.Add(Hit(a, p, a.NearestParameter(p), b.NearestParameter(p)));
            }
            return points.Count > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }
    }
}
