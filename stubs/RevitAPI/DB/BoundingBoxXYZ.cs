// Stand-in for Revit's API (host not available here): a box given by its min and max corners in its own coordinates, placed by a transform.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }

        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
        public bool IsSet => Min != null && Max != null;
        public bool IsValidObject => true;

        /// <summary>Stand-in only: the box of a location (a point, or a bound curve's points); null for anything else.</summary>
        internal static BoundingBoxXYZ AroundLocation(Location location)
        {
            if (location is LocationPoint lp) return new BoundingBoxXYZ { Min = lp.Point, Max = lp.Point };
            if (!(location is LocationCurve lc) || lc.Curve == null || !lc.Curve.IsBound) return null;
            var points = lc.Curve.Tessellate();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }
    }
}
