// Stand-in for Revit's API (host not available here): a solid with faces, edges, volume and box; made of exact axis-aligned boxes when it can be.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Solid : GeometryObject
    {
        /// <summary>The disjoint axis-aligned boxes the solid is made of, or null when it is not such a union.</summary>
        internal List<SolidBox> Boxes;
        private List<Face> _faces;
        private double _volume;
        private XYZ _centroid;

        /// <summary>Stand-in only: an empty solid.</summary>
        public Solid() : this(new List<SolidBox>()) { }

        internal Solid(List<SolidBox> boxes) { SetBoxes(boxes); }

        internal Solid(List<Face> faces, double volume, XYZ centroid, List<SolidBox> boxes)
        {
            Boxes = boxes; _faces = faces; _volume = volume; _centroid = centroid;
        }

        internal void CopyFrom(Solid other)
        {
            Boxes = other.Boxes?.ToList(); _faces = other._faces.ToList(); _volume = other._volume; _centroid = other._centroid;
        }

        internal void SetBoxes(List<SolidBox> boxes)
        {
            Boxes = boxes.Where(b => !b.IsEmpty).ToList();
            _volume = Boxes.Sum(b => b.Volume);
            _centroid = _volume <= 0 ? XYZ.Zero
                : Boxes.Aggregate(XYZ.Zero, (sum, b) => sum + (b.Min + b.Max) * (0.5 * b.Volume)) / _volume;
            _faces = BoxFaces(Boxes);
        }

        public double Volume => _volume;

        public FaceArray Faces
        {
            get { var faces = new FaceArray(); foreach (var f in _faces) faces.Append(f); return faces; }
        }

        public EdgeArray Edges
        {
            get
            {
                var edges = new EdgeArray();
                var seen = new HashSet<string>();
                foreach (var curve in _faces.SelectMany(f => f.Loops).SelectMany(l => l))
                {
                    string a = curve.GetEndPoint(0).ToString(), b = curve.GetEndPoint(1).ToString();
                    string key = string.CompareOrdinal(a, b) < 0 ? a + b : b + a;
                    if (curve is Arc arc) key += arc.Evaluate(0.5, true).ToString();
                    if (seen.Add(key)) edges.Append(new Edge(curve));
                }
                return edges;
            }
        }

        internal IReadOnlyList<Face> FaceList => _faces;

        public XYZ ComputeCentroid() => _centroid;

        public BoundingBoxXYZ GetBoundingBox()
        {
            var points = Boxes != null && Boxes.Count > 0
                ? Boxes.SelectMany(b => new[] { b.Min, b.Max }).ToList()
                : _faces.SelectMany(f => f.Loops).SelectMany(l => l.Points()).ToList();
            var box = new BoundingBoxXYZ();
            if (points.Count == 0) return box;
            box.Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
            box.Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
            return box;
        }

        /// <summary>The parts of a line inside (or outside) a box solid; other curves and solids give no segments.</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            var mode = options?.ResultType ?? SolidCurveIntersectionMode.CurveSegmentsInside;
            var result = new SolidCurveIntersection(mode);
            // Revit intersects any curve with any solid, while this stub returns an empty result
            // for a non-line curve or for a solid that is not a union of boxes.
            if (!(curve is Line line) || Boxes == null) return result;
            double lo = line.IsBound ? line.GetEndParameter(0) : -1e9, hi = line.IsBound ? line.GetEndParameter(1) : 1e9;
            XYZ origin = line.Evaluate(0, false);
            var inside = new List<(double, double)>();
            foreach (var box in Boxes)
            {
                double t0 = lo, t1 = hi;
                if (box.ClipLine(origin, line.Direction, ref t0, ref t1)) inside.Add((t0, t1));
            }
            var merged = new List<(double a, double b)>();
            foreach (var seg in inside.OrderBy(s => s.Item1))
            {
                if (merged.Count > 0 && seg.Item1 <= merged[merged.Count - 1].b + 1e-9)
                    merged[merged.Count - 1] = (merged[merged.Count - 1].a, Math.Max(merged[merged.Count - 1].b, seg.Item2));
                else merged.Add(seg);
            }
            var wanted = merged;
            if (mode == SolidCurveIntersectionMode.CurveSegmentsOutside)
            {
                wanted = new List<(double a, double b)>();
                double from = lo;
                foreach (var seg in merged) { if (seg.a > from + 1e-9) wanted.Add((from, seg.a)); from = seg.b; }
                if (hi > from + 1e-9) wanted.Add((from, hi));
            }
            foreach (var seg in wanted)
            {
                if (line.Evaluate(seg.a, false).DistanceTo(line.Evaluate(seg.b, false)) < Line.ShortCurveTolerance) continue;
                result.Add(Line.CreateBound(line.Evaluate(seg.a, false), line.Evaluate(seg.b, false)));
            }
            return result;
        }

        /// <summary>The faces of a union of boxes, without the patches where two boxes touch.</summary>
        private static List<Face> BoxFaces(List<SolidBox> boxes)
        {
            var faces = new List<Face>();
            foreach (var box in boxes)
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    foreach (bool positive in new[] { false, true })
                    {
                        double v = positive ? box.Max[axis] : box.Min[axis];
                        var patch = new List<SolidBox> { Slab(box, axis, v) };
                        var cutters = boxes.Where(o => o != box && Math.Abs((positive ? o.Min[axis] : o.Max[axis]) - v) < 1e-9)
                            .Select(o => Slab(o, axis, v));
                        foreach (var rect in SolidBox.Subtract(patch, cutters))
                            faces.Add(RectangleFace(rect, axis, v, positive));
                    }
                }
            }
            return faces;
        }

        private static SolidBox Slab(SolidBox box, int axis, double v)
        {
            double[] lo = { box.Min.X, box.Min.Y, box.Min.Z }, hi = { box.Max.X, box.Max.Y, box.Max.Z };
            lo[axis] = v; hi[axis] = v + 1;
            return new SolidBox(new XYZ(lo[0], lo[1], lo[2]), new XYZ(hi[0], hi[1], hi[2]));
        }

        private static Face RectangleFace(SolidBox rect, int axis, double v, bool positive)
        {
            int u = (axis + 1) % 3, w = (axis + 2) % 3;
            XYZ P(double pu, double pw)
            {
                var c = new double[3]; c[axis] = v; c[u] = pu; c[w] = pw;
                return new XYZ(c[0], c[1], c[2]);
            }
            var corners = new List<XYZ> { P(rect.Min[u], rect.Min[w]), P(rect.Max[u], rect.Min[w]), P(rect.Max[u], rect.Max[w]), P(rect.Min[u], rect.Max[w]) };
            if (!positive) corners.Reverse();
            var loop = new CurveLoop();
            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
            var n = new double[3]; n[axis] = positive ? 1 : -1;
            return new PlanarFace(new List<CurveLoop> { loop }, new XYZ(n[0], n[1], n[2]));
        }

        internal Solid Transformed(Transform transform)
        {
            if (Boxes != null && AxisPermuting(transform))
            {
                var boxes = Boxes.Select(b =>
                {
                    XYZ p = transform.OfPoint(b.Min), q = transform.OfPoint(b.Max);
                    return new SolidBox(new XYZ(Math.Min(p.X, q.X), Math.Min(p.Y, q.Y), Math.Min(p.Z, q.Z)),
                        new XYZ(Math.Max(p.X, q.X), Math.Max(p.Y, q.Y), Math.Max(p.Z, q.Z)));
                }).ToList();
                return new Solid(boxes);
            }
            return new Solid(_faces.Select(f => f.Transformed(transform)).ToList(), _volume * Math.Abs(transform.Determinant),
                transform.OfPoint(_centroid), null);
        }

        private static bool AxisPermuting(Transform t)
        {
            foreach (var b in new[] { t.BasisX, t.BasisY, t.BasisZ })
            {
                int nonZero = (Math.Abs(b.X) > 1e-12 ? 1 : 0) + (Math.Abs(b.Y) > 1e-12 ? 1 : 0) + (Math.Abs(b.Z) > 1e-12 ? 1 : 0);
                if (nonZero != 1) return false;
            }
            return true;
        }
    }
}
