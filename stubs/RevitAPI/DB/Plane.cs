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

        /// <summary>The UV of the point's projection onto the plane and its signed distance from it.</summary>
        public void Project(XYZ point, out UV uv, out double distance)
        {
            XYZ d = point - Origin;
            uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
            distance = d.DotProduct(Normal);
        }

        /// <summary>Stand-in only: the point of the plane at the given UV.</summary>
        public XYZ Evaluate(UV uv) => Origin + XVec * uv.U + YVec * uv.V;
    }
}
