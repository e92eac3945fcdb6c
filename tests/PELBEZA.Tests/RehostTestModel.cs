/*
 * Builds a fixed scene for rehosting: a level, a 3D view type, and a work-plane-based Downlight
 * family with one type. Fixture adds instances of that type hosted on the level. The wall and the
 * ceiling are created normally and then given box geometry through Loop and Box.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PELBEZA.Tests
{
    /// <summary>A wall along X (y from -0.25 to 0.25 ft, 10 ft high) and a ceiling slab at 9 ft beside it, with work-plane fixtures.</summary>
    internal sealed class RehostTestModel
    {
        public readonly Document Doc = new Document();
        public readonly Wall Wall;
        public readonly Ceiling Ceiling;
        private readonly Level _level;
        private readonly FamilySymbol _symbol;

        public RehostTestModel()
        {
            _level = Doc.AddElement(new Level { Name = "L1" });
            Doc.AddElement(new ViewFamilyType { Name = "3D", ViewFamily = ViewFamily.ThreeDimensional });
            var family = Doc.AddElement(new Family { Name = "Downlight", FamilyPlacementType = FamilyPlacementType.WorkPlaneBased });
            _symbol = Doc.AddElement(new FamilySymbol { Name = "Type A", Family = family });
            Wall = Wall.Create(Doc, Line.CreateBound(XYZ.Zero, new XYZ(20, 0, 0)), ElementId.InvalidElementId, _level.Id, 10, 0, false, false);
            // Wall.Create sets only the location line; this box gives the wall a solid 20 ft long
            // and 0.5 ft thick.
            Wall.ModelGeometry = Box(new XYZ(0, -0.25, 0), 20, 0.5, 10);
            // The slab starts at y 1, leaving 0.75 ft between the wall face at 0.25 and the
            // ceiling edge.
            Ceiling = Ceiling.Create(Doc, new List<CurveLoop> { Loop(new XYZ(0, 1, 9), 20, 19) }, ElementId.InvalidElementId, _level.Id);
            Ceiling.ModelGeometry = Box(new XYZ(0, 1, 9), 20, 19, 0.1);
        }

        /// <summary>A lighting fixture on the level at the point, facing the given way (wall fixtures face out of the wall, ceiling ones down).</summary>
        public FamilyInstance Fixture(XYZ at, XYZ facing) =>
            Doc.AddElement(new FamilyInstance
            {
                Symbol = _symbol, Location = new LocationPoint(at), FacingOrientation = facing, Host = _level,
                Category = Category.GetCategory(Doc, BuiltInCategory.OST_LightingFixtures),
            });

        private static CurveLoop Loop(XYZ min, double dx, double dy)
        {
            // The corners run min, then +dx, then +dx+dy, then +dy, giving a closed rectangle at
            // min's height.
            XYZ a = min, b = min + new XYZ(dx, 0, 0), c = min + new XYZ(dx, dy, 0), d = min + new XYZ(0, dy, 0);
            return CurveLoop.Create(new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, c), Line.CreateBound(c, d), Line.CreateBound(d, a) });
        }

        /// <summary>
        /// The rectangle is extruded along +Z by dz, so the box's bottom is at min.Z.
        /// </summary>
        private static GeometryElement Box(XYZ min, double dx, double dy, double dz) =>
            new GeometryElement(new GeometryObject[] { GeometryCreationUtilities.CreateExtrusionGeometry(new[] { Loop(min, dx, dy) }, XYZ.BasisZ, dz) });
    }
}
