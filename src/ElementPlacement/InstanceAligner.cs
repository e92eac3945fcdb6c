/*
 * Rotates a placed instance about its location point so that its orientation matches a target
 * transform's basis. AlignInstance builds the rotation that carries the instance's current axes
 * onto the target axes, reduces it to an angle and an axis, and applies it with
 * ElementTransformUtils.RotateElement. Position is left unchanged. ApplyTargetTransform supplies
 * the matrix columns, with TargetFrame and SourceFrame passed by reference to carry the two
 * transforms. Because the call modifies the document it needs an open transaction, and any
 * exception yields false.
 */
using Autodesk.Revit.DB;

namespace ElementPlacement
{
    /// <summary>
    /// Rotates instances so their coordinate axes align with a target transform.
    /// </summary>
    public static class InstanceAligner
    {
        /// <summary>
        /// Rotates an element so its local coordinate axes align with the specified target transform.
        /// </summary>
        /// <param name="doc">The document containing the element.</param>
        /// <param name="element">The element to rotate.</param>
        /// <param name="worldTransform">The target transform whose orientation defines the desired rotation.</param>
        /// <returns>True if rotation was applied or none was needed; false if the element cannot be aligned or rotation failed.</returns>
        public static bool AlignInstance(Document doc, Element element, Transform worldTransform)
        {
            TargetFrame target;
            target.Target = worldTransform;

            if (doc == null || element == null || target.Target == null) return false;

            try
            {
                SourceFrame source;
                var instance = element as Instance;
                if (instance == null) return false;

                source.Source = instance.GetTransform();
                if (source.Source == null) return false;

                double elementDet = source.Source.BasisX.CrossProduct(source.Source.BasisY).DotProduct(source.Source.BasisZ);
                double targetDet = target.Target.BasisX.CrossProduct(target.Target.BasisY).DotProduct(target.Target.BasisZ);
                // Opposite determinant signs mean one frame is mirrored, which no rotation can
                // reproduce, so alignment is refused.
                if (elementDet * targetDet < 0) return false;

                // Each column is the image of a world axis under target·sourceᵀ, which together
                // form the rotation matrix R.
                XYZ colX = ApplyTargetTransform(XYZ.BasisX, ref target, ref source);
                XYZ colY = ApplyTargetTransform(XYZ.BasisY, ref target, ref source);
                XYZ colZ = ApplyTargetTransform(XYZ.BasisZ, ref target, ref source);

                double trace = colX.X + colY.Y + colZ.Z;
                // The angle comes from the trace, clamped against rounding error. For example, a
                // 90° turn about Z has trace 0+0+1 = 1, so (1−1)/2 = 0 and the angle is π/2.
                double angle = System.Math.Acos(System.Math.Max(-1.0, System.Math.Min(1.0, (trace - 1.0) / 2.0)));

                if (angle < EPSILON) return true;

                XYZ axis;
                // Near a half turn the antisymmetric part of R vanishes, so the axis is taken from
                // the column with the largest diagonal entry instead.
                if (System.Math.Abs(PI - angle) < HALF_TURN_TOLERANCE)
                {
                    double xx = 2.0 * (colX.X + 1.0), yy = 2.0 * (colY.Y + 1.0), zz = 2.0 * (colZ.Z + 1.0);
                    if (xx >= yy && xx >= zz)
                        axis = new XYZ(xx, colY.X + colX.Y, colZ.X + colX.Z);
                    else if (yy >= zz)
                        axis = new XYZ(colX.Y + colY.X, yy, colZ.Y + colY.Z);
                    else
                        axis = new XYZ(colX.Z + colZ.X, colY.Z + colZ.Y, zz);
                }
                else
                {
                    // Away from a half turn, the axis comes from the antisymmetric part of R.
                    axis = new XYZ(colY.Z - colZ.Y, colZ.X - colX.Z, colX.Y - colY.X);
                }

                if (axis.GetLength() < EPSILON) return false;
                axis = axis.Normalize();

                // Only point-based elements are rotated here. The axis passes through the location
                // point, so that point stays fixed.
                var locationPoint = (element.Location as LocationPoint)?.Point;
                if (locationPoint == null) return false;

                ElementTransformUtils.RotateElement(doc, element.Id,
                    Line.CreateUnbound(locationPoint, axis), angle);

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Combines the target basis with the source components of v, which gives target·sourceᵀ·v.
        /// </summary>
        private static XYZ ApplyTargetTransform(XYZ v, ref TargetFrame target, ref SourceFrame source)
        {
            return target.Target.BasisX.Multiply(source.Source.BasisX.DotProduct(v))
                 + target.Target.BasisY.Multiply(source.Source.BasisY.DotProduct(v))
                 + target.Target.BasisZ.Multiply(source.Source.BasisZ.DotProduct(v));
        }

        // ── Private nested types ──────────────────────────────────

        private const double EPSILON = 1e-9;
        private const double HALF_TURN_TOLERANCE = 1e-6;
        private const double PI = 3.141592653589793;

        private struct TargetFrame
        {
            public Transform Target;
        }

        private struct SourceFrame
        {
            public Transform Source;
        }
    }
}
