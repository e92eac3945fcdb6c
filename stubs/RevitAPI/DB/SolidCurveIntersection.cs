// Stand-in for Revit's API (host not available here): the curve segments a solid/curve intersection found.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class SolidCurveIntersection : IEnumerable<Curve>
    {
        private readonly List<Curve> _segments = new List<Curve>();

        internal SolidCurveIntersection(SolidCurveIntersectionMode resultType) { ResultType = resultType; }

        internal void Add(Curve segment) => _segments.Add(segment);

        public SolidCurveIntersectionMode ResultType { get; }
        public int SegmentCount => _segments.Count;
        public Curve GetCurveSegment(int index) => _segments[index];
        public IEnumerator<Curve> GetEnumerator() => _segments.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _segments.GetEnumerator();
    }
}
