// Stand-in for Revit's API (host not available here): helpers that copy, move and split solids.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class SolidUtils
    {
        public static Solid Clone(Solid solid)
        {
            var copy = new Solid();
            copy.CopyFrom(solid);
            return copy;
        }

        public static Solid CreateTransformed(Solid solid, Transform transform) => solid.Transformed(transform);

        /// <summary>The connected parts of a box solid; any other solid comes back whole.</summary>
        public static IList<Solid> SplitVolumes(Solid solid)
        {
            if (solid.Boxes == null) return new List<Solid> { Clone(solid) };
            var remaining = solid.Boxes.ToList();
            var parts = new List<Solid>();
            while (remaining.Count > 0)
            {
                var group = new List<SolidBox> { remaining[0] };
                remaining.RemoveAt(0);
                for (int i = 0; i < group.Count; i++)
                {
                    var touching = remaining.Where(b => b.Touches(group[i])).ToList();
                    foreach (var b in touching) { remaining.Remove(b); group.Add(b); }
                }
                parts.Add(new Solid(group));
            }
            return parts;
        }
    }
}
