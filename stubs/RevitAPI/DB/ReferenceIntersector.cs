// Stand-in for Revit's API (host not available here): casts a ray through the in-memory model and reports the element faces it hits.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ReferenceIntersector : IDisposable
    {
        private readonly ElementFilter _filter;
        private readonly HashSet<ElementId> _targetIds;
        private readonly Element _view;

        public ReferenceIntersector(View3D view3d) { _view = view3d; }
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
        {
            _filter = filter; TargetType = targetType; _view = view3d;
        }
        public ReferenceIntersector(ElementId targetElementId, FindReferenceTarget targetType, View3D view3d)
            : this(new List<ElementId> { targetElementId }, targetType, view3d) { }
        public ReferenceIntersector(ICollection<ElementId> targetElementIds, FindReferenceTarget targetType, View3D view3d)
        {
            _targetIds = new HashSet<ElementId>(targetElementIds ?? new List<ElementId>()); TargetType = targetType; _view = view3d;
        }

        public FindReferenceTarget TargetType { get; set; } = FindReferenceTarget.Element;
        /// <summary>
        /// Stored but never read in this stub, so linked models are never searched, whereas Revit
        /// searches them when this is true.
        /// </summary>
        public bool FindReferencesInRevitLinks { get; set; }
        public ElementId ViewId => _view?.Id ?? ElementId.InvalidElementId;
        public bool IsValidObject => true;

        /// <summary>Every hit in front of the origin along the direction; with target Element, one (the nearest) per element.</summary>
        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
        {
            var hits = new List<ReferenceWithContext>();
            Document doc = _view?.Document;
            if (doc == null || direction.IsZeroLength()) return hits;
            double speed = direction.GetLength();
            Line ray = Line.CreateUnbound(origin, direction);
            // The view's visibility settings are ignored in this stub, so every element in the
            // document is a candidate. Revit only reports elements visible in the given 3D view.
            foreach (Element element in doc.AllElements.ToList())
            {
                if (_targetIds != null && !_targetIds.Contains(element.Id)) continue;
                if (_filter != null && !_filter.PassesFilter(element)) continue;
                var geometry = element.get_Geometry(new Options());
                if (geometry == null) continue;
                var found = new List<(XYZ point, double t, Face face)>();
                foreach (var face in Faces(geometry))
                {
                    if (face.Intersect(ray, out var results) != SetComparisonResult.Overlap || results == null) continue;
                    for (int i = 0; i < results.Size; i++)
                    {
                        double t = results[i].Parameter;
                        if (t >= -1e-9) found.Add((results[i].XYZPoint, t / speed, face));
                    }
                }
                if (found.Count == 0) continue;
                var kept = TargetType == FindReferenceTarget.Element ? found.OrderBy(f => f.t).Take(1) : found.OrderBy(f => f.t);
                foreach (var f in kept)
                    hits.Add(new ReferenceWithContext(new Reference(element) { GlobalPoint = f.point, GeometryObject = f.face }, f.t * speed));
            }
            return hits.OrderBy(h => h.Proximity).ToList();
        }

        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction) => Find(origin, direction).FirstOrDefault();

        private static IEnumerable<Face> Faces(IEnumerable<GeometryObject> geometry)
        {
            foreach (var o in geometry)
            {
                if (o is Solid s) foreach (var f in s.FaceList) yield return f;
                else if (o is GeometryInstance gi) foreach (var f in Faces(gi.GetInstanceGeometry())) yield return f;
                else if (o is GeometryElement ge) foreach (var f in Faces(ge)) yield return f;
            }
        }

        public void Dispose() { }
    }
}
