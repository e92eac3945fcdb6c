// Stand-in for Revit's API (host not available here): the base of elements placed as instances of a type (family instances, imports, links).
namespace Autodesk.Revit.DB
{
    public class Instance : Element
    {
        /// <summary>Stand-in only: the placement a test gives this instance; otherwise it comes from its location point.</summary>
        public Transform PlacementTransform { get; set; }
        public Transform GetTransform()
        {
            if (PlacementTransform != null) return new Transform(PlacementTransform);
            if (Location is LocationPoint lp)
            {
                var t = Transform.CreateRotation(XYZ.BasisZ, lp.Rotation);
                t.Origin = lp.Point;
                return t;
            }
            return Transform.Identity;
        }
        public Transform GetTotalTransform() => GetTransform();
    }
}
