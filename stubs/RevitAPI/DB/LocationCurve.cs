// Stand-in for Revit's API (host not available here): an element placed along a curve (walls, beams, pipes, lines).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class LocationCurve : Location
    {
        private readonly Dictionary<int, ElementArray> _joined = new Dictionary<int, ElementArray>();

        public LocationCurve() { }
        /// <summary>Stand-in only: a location along the given curve.</summary>
        public LocationCurve(Curve curve) { Curve = curve; }

        public Curve Curve { get; set; }

        public override bool Move(XYZ translation)
        {
            if (Curve == null) return false;
            Curve = Curve.CreateTransformed(Transform.CreateTranslation(translation));
            return true;
        }

        public override bool Rotate(Line axis, double angle)
        {
            if (Curve == null) return false;
            Curve = Curve.CreateTransformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
            return true;
        }

        public override Location Copy()
        {
            var copy = new LocationCurve(Curve);
            foreach (var pair in _joined) copy._joined[pair.Key] = pair.Value;
            return copy;
        }

        /// <summary>The elements joined at an end (0 or 1), as set with set_ElementsAtJoin; none otherwise.</summary>
        public ElementArray get_ElementsAtJoin(int end) => _joined.TryGetValue(end, out var a) ? a : new ElementArray();
        public void set_ElementsAtJoin(int end, ElementArray elements) => _joined[end] = elements ?? new ElementArray();
    }
}
