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
        public XYZ Evaluate(double param) => _curve.Evaluate(param, true);
        public IList<XYZ> Tessellate() => _curve.Tessellate();
    }
}
