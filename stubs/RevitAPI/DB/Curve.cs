// Stand-in for Revit's API (host not available here): a parametric curve (line or arc) with real evaluation, projection and intersection.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public abstract class Curve : GeometryObject
    {
        /// <summary>Distance under which two points count as one (feet).</summary>
        internal const double Tolerance = 1e-6;

        internal double P0;
        internal double P1;
        internal bool Bound;

        public bool IsBound => Bound;
        public virtual bool IsCyclic => false;
        public virtual double Period => 0;
        public bool IsClosed => IsCyclic ? !Bound || GetEndPoint(0).IsAlmostEqualTo(GetEndPoint(1), Tolerance) : false;
        public Reference Reference => null;

        /// <summary>How far the curve moves per unit of raw parameter (1 for a line, the radius for an arc).</summary>
        internal abstract double Speed { get; }
        internal abstract XYZ PointAt(double raw);
        internal abstract XYZ DerivativeAt(double raw, int order);
        /// <summary>The parameter of the curve's point nearest the given one, within the bounds when it is bound.</summary>
        internal abstract double NearestParameter(XYZ point);
        internal abstract Curve Transformed(Transform transform);
        internal abstract Curve Reversed();

        public double Length => Bound ? Math.Abs(P1 - P0) * Speed : IsCyclic ? Period * Speed : double.PositiveInfinity;

        public double GetEndParameter(int index) => index == 0 ? P0 : P1;
        public XYZ GetEndPoint(int index) => PointAt(GetEndParameter(index));

        public double ComputeRawParameter(double normalizedParameter) => Bound ? P0 + normalizedParameter * (P1 - P0) : normalizedParameter;

        public XYZ Evaluate(double parameter, bool normalized) => PointAt(normalized ? ComputeRawParameter(parameter) : parameter);

        /// <summary>Origin: the point; BasisX: first derivative; BasisY: second derivative; BasisZ: their normalized cross product.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double raw = normalized ? ComputeRawParameter(parameter) : parameter;
            double scale = normalized && Bound ? P1 - P0 : 1.0;
            var t = Transform.Identity;
            t.Origin = PointAt(raw);
            t.BasisX = DerivativeAt(raw, 1) * scale;
            t.BasisY = DerivativeAt(raw, 2) * (scale * scale);
            t.BasisZ = t.BasisX.CrossProduct(t.BasisY).Normalize();
            return t;
        }

        public bool IsInside(double parameter) =>
            !Bound || (parameter >= Math.Min(P0, P1) - 1e-9 && parameter <= Math.Max(P0, P1) + 1e-9);

        public IntersectionResult Project(XYZ point)
        {
            double parameter = NearestParameter(point);
            XYZ onCurve = PointAt(parameter);
            return new IntersectionResult { XYZPoint = onCurve, Parameter = parameter, Distance = onCurve.DistanceTo(point) };
        }

        public double Distance(XYZ point) => Project(point).Distance;

        public SetComparisonResult Intersect(Curve curve) => CurveIntersections.Compute(this, curve, out _);

        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            var result = CurveIntersections.Compute(this, curve, out var points);
            resultArray = null;
            if (points.Count > 0)
            {
                resultArray = new IntersectionResultArray();
                foreach (var p in points) resultArray.Append(p);
            }
            return result;
        }

        public Curve CreateTransformed(Transform transform) => Transformed(transform);
        public Curve CreateReversed() => Reversed();
        public Curve Clone() => (Curve)MemberwiseClone();

        public void MakeBound(double startParameter, double endParameter)
        {
            P0 = startParameter; P1 = endParameter; Bound = true;
        }

        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
    }
}
