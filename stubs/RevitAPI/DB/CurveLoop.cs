// Stand-in for Revit's API (host not available here): an ordered chain of curves (a profile or boundary loop).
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

        /// <summary>
        /// Append takes any curve here, while Revit's CurveLoop.Append throws when the curve does
        /// not continue from the loop's current end.
        /// </summary>
        public void Append(Curve curve) => _curves.Add(curve);
        public int NumberOfCurves() => _curves.Count;
        public bool IsValidObject => true;

        public bool IsOpen() =>
            _curves.Count == 0 || !_curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0), Line.ShortCurveTolerance);

        public void Flip()
        {
            var reversed = _curves.Select(c => c.CreateReversed()).Reverse().ToList();
            _curves.Clear();
            _curves.AddRange(reversed);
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

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _curves.GetEnumerator();
    }
}
