// Stand-in for Revit's API (host not available here): a flat face, with projection, inside test and line intersection in its plane.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class PlanarFace : Face
    {
        private readonly List<List<UV>> _polygons;

        /// <summary>Stand-in only: a flat face bounded by the loops (the first one outer) with the given outward normal.</summary>
        public PlanarFace(IList<CurveLoop> loops, XYZ normal) : base(loops, 0)
        {
            FaceNormal = normal.Normalize();
            var first = loops[0].First();
            Origin = first.GetEndPoint(0);
            XYZ x = first.GetEndPoint(1) - Origin;
            x = x - FaceNormal * x.DotProduct(FaceNormal);
            if (x.IsZeroLength()) x = Plane.CreateByNormalAndOrigin(FaceNormal, Origin).XVec;
            XVector = x.Normalize();
            YVector = FaceNormal.CrossProduct(XVector).Normalize();
            _polygons = loops.Select(l => l.SelectMany(c => { var pts = c.Tessellate(); return pts.Take(pts.Count - 1); }).Select(ToUV).ToList()).ToList();
        }

        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }

        private UV ToUV(XYZ p) { XYZ d = p - Origin; return new UV(d.DotProduct(XVector), d.DotProduct(YVector)); }

        private static double SignedArea(List<UV> polygon)
        {
            double sum = 0;
            for (int i = 0; i < polygon.Count; i++)
            {
                UV a = polygon[i], b = polygon[(i + 1) % polygon.Count];
                sum += a.U * b.V - b.U * a.V;
            }
            return sum / 2;
        }

        public override double Area
        {
            get
            {
                if (_polygons.Count == 0) return 0;
                var areas = _polygons.Select(p => Math.Abs(SignedArea(p))).ToList();
                double outer = areas.Max();
                return outer - (areas.Sum() - outer);
            }
        }

        public override XYZ Evaluate(UV params_) => Origin + XVector * params_.U + YVector * params_.V;
        public override XYZ ComputeNormal(UV point) => FaceNormal;

        public override BoundingBoxUV GetBoundingBox()
        {
            var all = _polygons.SelectMany(p => p).ToList();
            if (all.Count == 0) return new BoundingBoxUV();
            return new BoundingBoxUV(all.Min(p => p.U), all.Min(p => p.V), all.Max(p => p.U), all.Max(p => p.V));
        }

        /// <summary>Even-odd test over all loops, so holes are outside.</summary>
        public override bool IsInside(UV point)
        {
            bool inside = false;
            foreach (var polygon in _polygons)
            {
                for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
                {
                    UV a = polygon[i], b = polygon[j];
                    if (OnSegment(point, a, b)) return true;
                    if ((a.V > point.V) != (b.V > point.V) && point.U < (b.U - a.U) * (point.V - a.V) / (b.V - a.V) + a.U)
                        inside = !inside;
                }
            }
            return inside;
        }

        private static bool OnSegment(UV p, UV a, UV b)
        {
            UV ab = b - a, ap = p - a;
            double len = ab.GetLength();
            if (len < 1e-12) return ap.GetLength() < Curve.Tolerance;
            if (Math.Abs(ab.CrossProduct(ap)) / len > Curve.Tolerance) return false;
            double t = ap.DotProduct(ab) / (len * len);
            return t >= -1e-9 && t <= 1 + 1e-9;
        }

        /// <summary>The foot of the point on the face, or null when it falls outside the face.</summary>
        public override IntersectionResult Project(XYZ point)
        {
            double distance = (point - Origin).DotProduct(FaceNormal);
            XYZ foot = point - FaceNormal * distance;
            UV uv = ToUV(foot);
            if (!IsInside(uv)) return null;
            return new IntersectionResult { XYZPoint = foot, UVPoint = uv, Distance = Math.Abs(distance) };
        }

        public override SetComparisonResult Intersect(Curve curve) => Intersect(curve, out _);

        public override SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
        {
            results = null;
            // Only lines are intersected in this stub: an arc or any other curve always reports
            // Disjoint with no results, whereas Revit intersects every kind of curve with the
            // face.
            if (!(curve is Line line)) return SetComparisonResult.Disjoint;
            double dn = line.Direction.DotProduct(FaceNormal);
            if (Math.Abs(dn) < 1e-12)
            {
                if (Math.Abs((line.Origin - Origin).DotProduct(FaceNormal)) > Curve.Tolerance) return SetComparisonResult.Disjoint;
                return IsInside(ToUV(line.GetEndPoint(0))) || IsInside(ToUV(line.GetEndPoint(1))) ? SetComparisonResult.Subset : SetComparisonResult.Disjoint;
            }
            double s = (Origin - line.PointAt(0)).DotProduct(FaceNormal) / dn;
            if (!line.IsInside(s)) return SetComparisonResult.Disjoint;
            XYZ p = line.PointAt(s);
            UV uv = ToUV(p);
            if (!IsInside(uv)) return SetComparisonResult.Disjoint;
            results = new IntersectionResultArray();
            results.Append(new IntersectionResult { XYZPoint = p, UVPoint = uv, Parameter = s, Distance = 0 });
            return SetComparisonResult.Overlap;
        }

        internal override Face Transformed(Transform transform)
        {
            var loops = Loops.Select(l => CurveLoop.CreateViaTransform(l, transform)).ToList();
            XYZ n = transform.OfVector(FaceNormal).Normalize();
            return new PlanarFace(loops, n);
        }
    }
}
