// Stand-in for Revit's API (host not available here): a bounded face of a solid, kept as its edge loops in model coordinates.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Face : GeometryObject
    {
        internal readonly List<CurveLoop> Loops;
        private readonly double _area;

        /// <summary>Stand-in only: a face bounded by the given loops (the first one outer) with the given area.</summary>
        public Face(IList<CurveLoop> loops, double area)
        {
            Loops = loops.ToList();
            _area = area;
        }

        public virtual double Area => _area;
        public Reference Reference => null;

        public EdgeArrayArray EdgeLoops
        {
            get
            {
                var loops = new EdgeArrayArray();
                foreach (var loop in Loops)
                {
                    var edges = new EdgeArray();
                    foreach (Curve c in loop) edges.Append(new Edge(c));
                    loops.Append(edges);
                }
                return loops;
            }
        }

        public IList<CurveLoop> GetEdgesAsCurveLoops() => Loops.Select(CurveLoop.CreateViaCopy).ToList();

        public virtual XYZ Evaluate(UV params_) => Loops.Count > 0 && Loops[0].NumberOfCurves() > 0 ? Loops[0].First().GetEndPoint(0) : XYZ.Zero;
        public virtual XYZ ComputeNormal(UV point) => XYZ.Zero;
        public virtual BoundingBoxUV GetBoundingBox() => new BoundingBoxUV();
        public virtual bool IsInside(UV point) => false;
        public virtual IntersectionResult Project(XYZ point) => null;
        public virtual SetComparisonResult Intersect(Curve curve) => SetComparisonResult.Disjoint;
        public virtual SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
        {
            results = null;
            return Intersect(curve);
        }

        internal virtual Face Transformed(Transform transform) =>
            new Face(Loops.Select(l => CurveLoop.CreateViaTransform(l, transform)).ToList(), _area * transform.Scale * transform.Scale);
    }
}
