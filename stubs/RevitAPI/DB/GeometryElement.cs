// Stand-in for Revit's API (host not available here): the geometry of an element, a list of geometry objects.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;

        /// <summary>Stand-in only: geometry made of the given objects, as a test builds an element's geometry.</summary>
        public GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }

        public GeometryElement GetTransformed(Transform inputTransform) =>
            new GeometryElement(_objects.Select(o => TransformObject(o, inputTransform)));

        internal static GeometryObject TransformObject(GeometryObject o, Transform t)
        {
            switch (o)
            {
                case Curve c: return c.CreateTransformed(t);
                case Solid s: return s.Transformed(t);
                case Point p: return Point.Create(t.OfPoint(p.Coord), p.GraphicsStyleId);
                case PolyLine pl: return pl.GetTransformed(t);
                case GeometryInstance gi: return gi.Transformed(t);
                case GeometryElement ge: return ge.GetTransformed(t);
                // Objects of any other kind are returned untransformed, while Revit's
                // GetTransformed moves all geometry, meshes included.
                default: return o;
            }
        }

        public BoundingBoxXYZ GetBoundingBox()
        {
            var points = Points(this).ToList();
            var box = new BoundingBoxXYZ();
            if (points.Count == 0) return box;
            box.Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
            box.Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
            return box;
        }

        private static IEnumerable<XYZ> Points(IEnumerable<GeometryObject> objects)
        {
            foreach (var o in objects)
            {
                switch (o)
                {
                    case Curve c when c.IsBound: foreach (var p in c.Tessellate()) yield return p; break;
                    case Solid s when s.Volume > 0 || s.FaceList.Count > 0:
                        var bb = s.GetBoundingBox(); yield return bb.Min; yield return bb.Max; break;
                    case Point p: yield return p.Coord; break;
                    case PolyLine pl: foreach (var p in pl.GetCoordinates()) yield return p; break;
                    case GeometryInstance gi: foreach (var p in Points(gi.GetInstanceGeometry())) yield return p; break;
                    case GeometryElement ge: foreach (var p in Points(ge)) yield return p; break;
                }
            }
        }

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _objects.GetEnumerator();
    }
}
