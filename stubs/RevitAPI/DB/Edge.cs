// Stand-in for Revit's API (host not available here): an edge of a face or solid, carrying its curve.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Edge : GeometryObject
    {
        private readonly Curve _curve;

        /// <summary>Stand-in only: an edge along the given curve (model coordinates).</summary>
        public Edge(Curve curve) { _curve = curve; }

        public Reference Reference => null;
        public Curve AsCurve() => _curve.Clone();

        /// <summary>The curve run the way the face's loop runs: the face lies on its left, seen from the side its normal points to.</summary>
        public Curve AsCurveFollowingFace(Face face)
        {
            if (!(face is PlanarFace planar)) return _curve.Clone();
            IList<XYZ> points = _curve.Tessellate();
            XYZ left = planar.FaceNormal.CrossProduct(points[1] - points[0]).Normalize();
            return planar.Project((points[0] + points[1]) / 2 + left * 1e-4) != null ? _curve.Clone() : _curve.CreateReversed();
        }

        public XYZ Evaluate(double param) => _curve.Evaluate(param, true);
        public IList<XYZ> Tessellate() => _curve.Tessellate();
    }
}
