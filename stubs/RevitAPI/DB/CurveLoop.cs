// Stand-in for Revit's API (host not available here): an ordered chain of curves (a profile or boundary loop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();

        public CurveLoop() { }

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var c in curves) loop.Append(c);
            return loop;
        }

        public static CurveLoop CreateViaCopy(CurveLoop original) => Create(original._curves.Select(c => c.Clone()).ToList());

        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform) =>
            Create(loop._curves.Select(c => c.CreateTransformed(transform)).ToList());

        /// <summary>Offsets a loop of lines in its plane: each line moves by the distance along (its direction x normal), as Revit does.</summary>
        public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal)
        {
            var lines = original._curves.OfType<Line>().ToList();
            if (lines.Count != original._curves.Count || lines.Count < 2) return CreateViaCopy(original);
            XYZ n = normal.Normalize();
            var shifted = lines.Select(l => Line.CreateUnbound(l.Origin + l.Direction.CrossProduct(n) * offsetDist, l.Direction)).ToList();
            int count = shifted.Count;
            bool closed = !original.IsOpen();
            var corners = new List<XYZ>();
            for (int i = 0; i < count; i++)
            {
                if (!closed && i == 0) { corners.Add(shifted[0].Project(lines[0].GetEndPoint(0)).XYZPoint); continue; }
                var prev = shifted[(i - 1 + count) % count];
                var curr = shifted[i];
                corners.Add(prev.Intersect(curr, out var hits) == SetComparisonResult.Overlap && hits != null
                    ? hits[0].XYZPoint : curr.Project(lines[i].GetEndPoint(0)).XYZPoint);
            }
            var result = new CurveLoop();
            for (int i = 0; i < count; i++)
            {
                XYZ end = i + 1 < count ? corners[i + 1] : closed ? corners[0] : shifted[i].Project(lines[i].GetEndPoint(1)).XYZPoint;
                result.Append(Line.CreateBound(corners[i], end));
            }
            return result;
        }

        public void Append(Curve curve) => _curves.Add(curve);
        public int NumberOfCurves() => _curves.Count;
        public double GetExactLength() => _curves.Sum(c => c.Length);
        public bool IsValidObject => true;

        public bool IsOpen() =>
            _curves.Count == 0 || !_curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0), Line.ShortCurveTolerance);

        public void Flip()
        {
            var reversed = _curves.Select(c => c.CreateReversed()).Reverse().ToList();
            _curves.Clear();
            _curves.AddRange(reversed);
        }

        public void Transform(Transform transform)
        {
            var moved = _curves.Select(c => c.CreateTransformed(transform)).ToList();
            _curves.Clear();
            _curves.AddRange(moved);
        }

        internal List<XYZ> Points() => _curves.SelectMany(c => { var pts = c.Tessellate(); return pts.Take(pts.Count - 1); }).ToList();

        /// <summary>Newell's normal scaled by twice the enclosed area.</summary>
        internal XYZ AreaVector()
        {
            var pts = Points();
            XYZ sum = XYZ.Zero;
            for (int i = 0; i < pts.Count; i++) sum += pts[i].CrossProduct(pts[(i + 1) % pts.Count]);
            return sum;
        }

        public bool HasPlane()
        {
            var pts = Points();
            if (pts.Count < 3) return false;
            XYZ n = AreaVector();
            if (n.IsZeroLength()) return false;
            n = n.Normalize();
            return pts.All(p => Math.Abs((p - pts[0]).DotProduct(n)) < Curve.Tolerance * 10);
        }

        public Plane GetPlane()
        {
            var pts = Points();
            XYZ n = AreaVector();
            if (pts.Count == 0 || n.IsZeroLength()) return null;
            XYZ x = (pts.Count > 1 ? pts[1] - pts[0] : XYZ.BasisX).Normalize();
            return Plane.CreateByOriginAndBasis(pts[0], x, n.Normalize().CrossProduct(x));
        }

        public bool IsCounterclockwise(XYZ normal) => AreaVector().DotProduct(normal) > 0;

        public bool IsRectangular(Plane plane)
        {
            if (_curves.Count != 4 || !_curves.All(c => c is Line) || IsOpen()) return false;
            var lines = _curves.Cast<Line>().ToList();
            for (int i = 0; i < 4; i++)
                if (Math.Abs(lines[i].Direction.DotProduct(lines[(i + 1) % 4].Direction)) > 1e-9) return false;
            return true;
        }

        public double GetRectangularWidth(Plane plane) => IsRectangular(plane) ? _curves[0].Length : 0;
        public double GetRectangularHeight(Plane plane) => IsRectangular(plane) ? _curves[1].Length : 0;

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _curves.GetEnumerator();
    }
}
