// Stand-in for Revit's API (host not available here): a chain of straight segments through a list of points.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class PolyLine : GeometryObject
    {
        private readonly List<XYZ> _points;

        private PolyLine(IEnumerable<XYZ> points) { _points = points.ToList(); }

        public static PolyLine Create(IList<XYZ> coordinates) => new PolyLine(coordinates);

        public IList<XYZ> GetCoordinates() => _points.ToList();
        public PolyLine GetTransformed(Transform transform) => new PolyLine(_points.Select(transform.OfPoint));

        /// <summary>The point at a normalized parameter along the chain's length.</summary>
        public XYZ Evaluate(double parameter)
        {
            double total = 0;
            for (int i = 1; i < _points.Count; i++) total += _points[i].DistanceTo(_points[i - 1]);
            double target = parameter * total;
            for (int i = 1; i < _points.Count; i++)
            {
                double len = _points[i].DistanceTo(_points[i - 1]);
                if (target <= len && len > 0) return _points[i - 1] + (_points[i] - _points[i - 1]) * (target / len);
                target -= len;
            }
            return _points[_points.Count - 1];
        }
    }
}
