// Stand-in for Revit's API (host not available here): builds solids from profiles (extrusions), with faces, volume and centroid.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class GeometryCreationUtilities
    {
        /// <summary>The prism swept by the profile loops (one outer loop and any holes) along the direction.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            XYZ dir = extrusionDir.Normalize();
            XYZ offset = dir * extrusionDist;
            var loops = profileLoops.Where(l => l.NumberOfCurves() > 0).ToList();
            // Revit throws on an empty profile, a non-positive distance or loops that are open,
            // non-planar or self-intersecting, while this stub returns an empty solid for the
            // first two and checks nothing else.
            if (loops.Count == 0 || extrusionDist <= 0) return new Solid();

            // Signed areas seen along the direction: the largest loop is the outer one, the others are holes.
            var areas = loops.Select(l => l.AreaVector().DotProduct(dir) / 2).ToList();
            int outer = Enumerable.Range(0, loops.Count).OrderByDescending(i => Math.Abs(areas[i])).First();
            double area = Math.Abs(areas[outer]) - areas.Where((a, i) => i != outer).Sum(Math.Abs);
            double volume = area * extrusionDist;

            // Centroid: area-weighted centroid of the profile, moved half way along the extrusion.
            XYZ weighted = XYZ.Zero;
            double weight = 0;
            for (int i = 0; i < loops.Count; i++)
            {
                var pts = loops[i].Points();
                double sign = i == outer ? 1 : -1;
                for (int k = 1; k + 1 < pts.Count; k++)
                {
                    double a = (pts[k] - pts[0]).CrossProduct(pts[k + 1] - pts[0]).DotProduct(dir) / 2;
                    a *= Math.Sign(areas[i]) == 0 ? 1 : Math.Sign(areas[i]);
                    weighted += (pts[0] + pts[k] + pts[k + 1]) / 3 * (a * sign);
                    weight += a * sign;
                }
            }
            XYZ centroid = (Math.Abs(weight) > 1e-12 ? weighted / weight : loops[outer].Points()[0]) + offset / 2;

            // Faces: outer loop first on the caps; every curve gives a side face.
            var ordered = new List<CurveLoop> { loops[outer] };
            ordered.AddRange(loops.Where((l, i) => i != outer));
            var faces = new List<Face>
            {
                new PlanarFace(ordered.Select(CurveLoop.CreateViaCopy).ToList(), dir.Negate()),
                new PlanarFace(ordered.Select(l => CurveLoop.CreateViaTransform(l, Transform.CreateTranslation(offset))).ToList(), dir),
            };
            for (int i = 0; i < loops.Count; i++)
            {
                bool counterClockwise = areas[i] > 0;
                bool outward = (i == outer) == counterClockwise;
                foreach (Curve c in loops[i])
                {
                    XYZ p0 = c.GetEndPoint(0), p1 = c.GetEndPoint(1);
                    var side = new CurveLoop();
                    side.Append(c.Clone());
                    side.Append(Line.CreateBound(p1, p1 + offset));
                    side.Append(c.CreateTransformed(Transform.CreateTranslation(offset)).CreateReversed());
                    side.Append(Line.CreateBound(p0 + offset, p0));
                    // Revit gives curved sides their own face types (a cylindrical face for an
                    // arc, for example), while this stub makes only the sides of straight edges
                    // planar and gives every other side a plain Face whose area is curve length
                    // times distance.
                    if (c is Line line)
                    {
                        XYZ normal = line.Direction.CrossProduct(dir);
                        faces.Add(new PlanarFace(new List<CurveLoop> { side }, outward ? normal : normal.Negate()));
                    }
                    else faces.Add(new Face(new List<CurveLoop> { side }, c.Length * extrusionDist));
                }
            }
            return new Solid(faces, volume, centroid, Boxes(loops, dir, extrusionDist));
        }

        /// <summary>The exact box cells of a rectilinear profile extruded along an axis, or null for any other extrusion.</summary>
        private static List<SolidBox> Boxes(List<CurveLoop> loops, XYZ dir, double dist)
        {
            int axis = Math.Abs(dir.X) > 0.999999999 ? 0 : Math.Abs(dir.Y) > 0.999999999 ? 1 : Math.Abs(dir.Z) > 0.999999999 ? 2 : -1;
            if (axis < 0 || loops.Any(l => l.Any(c => !(c is Line)))) return null;
            int u = (axis + 1) % 3, w = (axis + 2) % 3;
            var polygons = loops.Select(l => l.Points()).ToList();
            var all = polygons.SelectMany(p => p).ToList();
            double level = all[0][axis];
            if (all.Any(p => Math.Abs(p[axis] - level) > 1e-9)) return null;
            foreach (var poly in polygons)
                for (int i = 0; i < poly.Count; i++)
                {
                    XYZ a = poly[i], b = poly[(i + 1) % poly.Count];
                    if (Math.Abs(a[u] - b[u]) > 1e-9 && Math.Abs(a[w] - b[w]) > 1e-9) return null;
                }
            var us = Distinct(all.Select(p => p[u]));
            var ws = Distinct(all.Select(p => p[w]));
            double lo = Math.Min(level, level + dir[axis] * dist), hi = Math.Max(level, level + dir[axis] * dist);
            var boxes = new List<SolidBox>();
            for (int i = 0; i + 1 < us.Count; i++)
                for (int j = 0; j + 1 < ws.Count; j++)
                {
                    double cu = (us[i] + us[i + 1]) / 2, cw = (ws[j] + ws[j + 1]) / 2;
                    if (!Inside(polygons, u, w, cu, cw)) continue;
                    var min = new double[3]; var max = new double[3];
                    min[axis] = lo; max[axis] = hi; min[u] = us[i]; max[u] = us[i + 1]; min[w] = ws[j]; max[w] = ws[j + 1];
                    boxes.Add(new SolidBox(new XYZ(min[0], min[1], min[2]), new XYZ(max[0], max[1], max[2])));
                }
            return boxes;
        }

        private static List<double> Distinct(IEnumerable<double> values)
        {
            var sorted = values.OrderBy(v => v).ToList();
            var result = new List<double>();
            foreach (var v in sorted) if (result.Count == 0 || v - result[result.Count - 1] > 1e-9) result.Add(v);
            return result;
        }

        private static bool Inside(List<List<XYZ>> polygons, int u, int w, double pu, double pw)
        {
            bool inside = false;
            foreach (var poly in polygons)
                for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                {
                    double ui = poly[i][u], wi = poly[i][w], uj = poly[j][u], wj = poly[j][w];
                    if ((wi > pw) != (wj > pw) && pu < (uj - ui) * (pw - wi) / (wj - wi) + ui) inside = !inside;
                }
            return inside;
        }
    }
}
