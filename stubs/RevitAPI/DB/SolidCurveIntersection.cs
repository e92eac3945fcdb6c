// Stand-in for Revit's API (host not available here): the curve segments a solid/curve intersection found.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class SolidCurveIntersection : IEnumerable<Curve>
    {
        private readonly List<Curve> _segments = new List<Curve>();
        private readonly List<CurveExtents> _extents = new List<CurveExtents>();

        internal SolidCurveIntersection(SolidCurveIntersectionMode resultType) { ResultType = resultType; }

        internal void Add(Curve segment, double start, double end)
        {
            _segments.Add(segment);
            _extents.Add(new CurveExtents(start, end));
        }

        public SolidCurveIntersectionMode ResultType { get; }
        public int SegmentCount => _segments.Count;
        public Curve GetCurveSegment(int index) => _segments[index];
        public CurveExtents GetCurveSegmentExtents(int index) => _extents[index];
        public IEnumerator<Curve> GetEnumerator() => _segments.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _segments.GetEnumerator();
    }
}
