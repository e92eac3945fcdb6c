// Stand-in for Revit's API (host not available here): a straight line, bound (a segment) or unbound.
using System;

namespace Autodesk.Revit.DB
{
    public class Line : Curve
    {
        /// <summary>Revit's short curve tolerance (feet): a bound line must be longer.</summary>
        internal const double ShortCurveTolerance = 0.00256026;

        private XYZ _base;
        private XYZ _direction;

        private Line(XYZ basePoint, XYZ direction, double p0, double p1, bool bound)
        {
            _base = basePoint; _direction = direction; P0 = p0; P1 = p1; Bound = bound;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double length = endpoint1.DistanceTo(endpoint2);
            if (length < ShortCurveTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, (endpoint2 - endpoint1) / length, 0, length, true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            if (direction.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The direction is zero length.");
            return new Line(origin, direction.Normalize(), 0, 0, false);
        }

        /// <summary>The start point of a bound line, the given origin of an unbound one.</summary>
        public XYZ Origin => Bound ? PointAt(P0) : _base;
        public XYZ Direction => _direction;

        internal override double Speed => 1.0;
        internal override XYZ PointAt(double raw) => _base + _direction * raw;
        internal override XYZ DerivativeAt(double raw, int order) => order == 1 ? _direction : XYZ.Zero;

        internal override double NearestParameter(XYZ point)
        {
            double s = (point - _base).DotProduct(_direction);
            if (!Bound) return s;
            return Math.Max(Math.Min(P0, P1), Math.Min(Math.Max(P0, P1), s));
        }

        internal override Curve Transformed(Transform transform)
        {
            XYZ d = transform.OfVector(_direction);
            double scale = d.GetLength();
            return new Line(transform.OfPoint(_base), d / scale, P0 * scale, P1 * scale, Bound);
        }

        internal override Curve Reversed() =>
            Bound ? new Line(PointAt(P1), _direction.Negate(), 0, P1 - P0, true) : new Line(_base, _direction.Negate(), 0, 0, false);

        /// <summary>Stand-in only: the raw parameter of a point's foot on the unbound line.</summary>
        internal double ParameterOf(XYZ point) => (point - _base).DotProduct(_direction);
    }
}
