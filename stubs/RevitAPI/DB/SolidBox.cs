// Stand-in for Revit's API (host not available here): an axis-aligned box, the exact cells that box solids are made of.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's public API has no such type; it exists only inside this stub, so box-based results
    /// here say nothing about how Revit itself computes solids.
    /// </summary>
    internal sealed class SolidBox
    {
        private const double Tol = 1e-9;

        public SolidBox(XYZ min, XYZ max) { Min = min; Max = max; }

        public XYZ Min { get; }
        public XYZ Max { get; }
        public double Volume => (Max.X - Min.X) * (Max.Y - Min.Y) * (Max.Z - Min.Z);
        public bool IsEmpty => Max.X - Min.X <= Tol || Max.Y - Min.Y <= Tol || Max.Z - Min.Z <= Tol;

        public SolidBox Intersect(SolidBox other)
        {
            var box = new SolidBox(
                new XYZ(Math.Max(Min.X, other.Min.X), Math.Max(Min.Y, other.Min.Y), Math.Max(Min.Z, other.Min.Z)),
                new XYZ(Math.Min(Max.X, other.Max.X), Math.Min(Max.Y, other.Max.Y), Math.Min(Max.Z, other.Max.Z)));
            return box.IsEmpty ? null : box;
        }

        /// <summary>Whether the boxes overlap or share a patch of face (not only an edge or a corner).</summary>
        public bool Touches(SolidBox other)
        {
            int touching = 0;
            for (int i = 0; i < 3; i++)
            {
                double lo = Math.Max(Min[i], other.Min[i]), hi = Math.Min(Max[i], other.Max[i]);
                if (hi < lo - Tol) return false;
                if (hi - lo <= Tol) touching++;
            }
            return touching <= 1;
        }

        /// <summary>This box minus the other, as up to six disjoint boxes.</summary>
        public IEnumerable<SolidBox> Subtract(SolidBox other)
        {
            if (Intersect(other) == null) { yield return this; yield break; }
            double[] lo = { Min.X, Min.Y, Min.Z }, hi = { Max.X, Max.Y, Max.Z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (other.Min[axis] > lo[axis])
                {
                    var h = (double[])hi.Clone(); h[axis] = other.Min[axis];
                    yield return new SolidBox(new XYZ(lo[0], lo[1], lo[2]), new XYZ(h[0], h[1], h[2]));
                    lo[axis] = other.Min[axis];
                }
                if (other.Max[axis] < hi[axis])
                {
                    var l = (double[])lo.Clone(); l[axis] = other.Max[axis];
                    yield return new SolidBox(new XYZ(l[0], l[1], l[2]), new XYZ(hi[0], hi[1], hi[2]));
                    hi[axis] = other.Max[axis];
                }
            }
        }

        public static List<SolidBox> Subtract(IEnumerable<SolidBox> from, IEnumerable<SolidBox> cutters)
        {
            var result = from.ToList();
            foreach (var cutter in cutters)
                result = result.SelectMany(b => b.Subtract(cutter)).Where(b => !b.IsEmpty).ToList();
            return result;
        }

        /// <summary>Clips to the side of an axis-aligned plane the normal points to.</summary>
        public SolidBox ClipToHalfSpace(int axis, double value, bool positive)
        {
            double[] lo = { Min.X, Min.Y, Min.Z }, hi = { Max.X, Max.Y, Max.Z };
            if (positive) lo[axis] = Math.Max(lo[axis], value); else hi[axis] = Math.Min(hi[axis], value);
            var box = new SolidBox(new XYZ(lo[0], lo[1], lo[2]), new XYZ(hi[0], hi[1], hi[2]));
            return box.IsEmpty ? null : box;
        }

        /// <summary>The part of a line's parameter range inside the box (slab method), or false.</summary>
        public bool ClipLine(XYZ origin, XYZ direction, ref double t0, ref double t1)
        {
            for (int i = 0; i < 3; i++)
            {
                double o = origin[i], d = direction[i];
                if (Math.Abs(d) < 1e-15)
                {
                    if (o < Min[i] - Tol || o > Max[i] + Tol) return false;
                    continue;
                }
                double a = (Min[i] - o) / d, b = (Max[i] - o) / d;
                if (a > b) (a, b) = (b, a);
                t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
                if (t1 < t0 - Tol) return false;
            }
            return t1 > t0 + Tol;
        }

        public static XYZ Corner(XYZ min, XYZ max, int bits) =>
            new XYZ((bits & 1) == 0 ? min.X : max.X, (bits & 2) == 0 ? min.Y : max.Y, (bits & 4) == 0 ? min.Z : max.Z);
    }
}
