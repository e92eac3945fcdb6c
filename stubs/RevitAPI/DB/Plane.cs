// Stand-in for Revit's API (host not available here): a plane (origin, normal and two in-plane axes).
using System;

namespace Autodesk.Revit.DB
{
    public class Plane : GeometryObject
    {
        private Plane(XYZ origin, XYZ xVec, XYZ yVec, XYZ normal)
        {
            Origin = origin; XVec = xVec; YVec = yVec; Normal = normal;
        }

        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
        public XYZ Normal { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            XYZ x = Math.Abs(n.Z) > 0.999999999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(n).Normalize();
            XYZ y = n.CrossProduct(x).Normalize();
            return new Plane(origin, x, y, n);
        }

        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) =>
            new Plane(origin, basisX.Normalize(), basisY.Normalize(), basisX.CrossProduct(basisY).Normalize());

        public static Plane CreateByThreePoints(XYZ point1, XYZ point2, XYZ point3)
        {
            XYZ x = (point2 - point1).Normalize();
            XYZ n = (point2 - point1).CrossProduct(point3 - point1).Normalize();
            return new Plane(point1, x, n.CrossProduct(x).Normalize(), n);
        }

        /// <summary>The UV of the point's projection onto the plane and its signed distance from it.</summary>
        public void Project(XYZ point, out UV uv, out double distance)
        {
            XYZ d = point - Origin;
            uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
            distance = d.DotProduct(Normal);
        }

        /// <summary>Stand-in only: the point of the plane at the given UV.</summary>
        public XYZ Evaluate(UV uv) => Origin + XVec * uv.U + YVec * uv.V;
        /// <summary>Stand-in only: the signed distance of a point from the plane (positive on the normal's side).</summary>
        public double SignedDistanceTo(XYZ point) => (point - Origin).DotProduct(Normal);
        /// <summary>Stand-in only: the foot of the point on the plane.</summary>
        public XYZ ProjectPoint(XYZ point) => point - Normal * SignedDistanceTo(point);
    }
}
