// Stand-in for Revit's API (host not available here): boolean operations on solids; exact for solids made of axis-aligned boxes, an empty solid otherwise.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            if (solid0?.Boxes == null || solid1?.Boxes == null) return new Solid();
            List<SolidBox> a = solid0.Boxes, b = solid1.Boxes;
            switch (booleanType)
            {
                case BooleanOperationsType.Union:
                    return new Solid(a.Concat(SolidBox.Subtract(b, a)).ToList());
                case BooleanOperationsType.Difference:
                    return new Solid(SolidBox.Subtract(a, b));
                default:
                    return new Solid(a.SelectMany(x => b.Select(x.Intersect)).Where(x => x != null).ToList());
            }
        }

        /// <summary>The part of the solid on the side of the plane its normal points to (axis-aligned planes and box solids only).</summary>
        public static Solid CutWithHalfSpace(Solid solid, Plane plane)
        {
            if (solid?.Boxes == null) return new Solid();
            XYZ n = plane.Normal.Normalize();
            int axis = Math.Abs(n.X) > 0.999999 ? 0 : Math.Abs(n.Y) > 0.999999 ? 1 : Math.Abs(n.Z) > 0.999999 ? 2 : -1;
            if (axis < 0) return new Solid();
            bool positive = n[axis] > 0;
            return new Solid(solid.Boxes.Select(b => b.ClipToHalfSpace(axis, plane.Origin[axis], positive)).Where(b => b != null).ToList());
        }
    }
}
