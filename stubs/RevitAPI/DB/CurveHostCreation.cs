// Stand-in for Revit's API (host not available here): the in-memory work behind Wall.Create and Floor.Create (curve- and loop-driven hosts).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    internal static class CurveHostCreation
    {
        /// <summary>
        /// The flip argument is not used here, unlike Revit's Wall.Create, where it swaps which
        /// side of the wall counts as inside and which as outside.
        /// </summary>
        public static Wall NewWall(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            var wall = new Wall
            {
                Location = new LocationCurve(curve),
                LevelId = levelId,
                TypeId = wallTypeId,
                Category = Category.GetCategory(document, BuiltInCategory.OST_Walls),
            };
            wall.AddParameter("Unconnected Height", StorageType.Double, BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(height);
            wall.AddParameter("Base Offset", StorageType.Double, BuiltInParameter.WALL_BASE_OFFSET).Set(offset);
            wall.AddParameter("Base Constraint", StorageType.ElementId, BuiltInParameter.WALL_BASE_CONSTRAINT).Set(levelId);
            wall.AddParameter("Structural", StorageType.Integer, BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT).Set(structural ? 1 : 0);
            wall.AddParameter("Location Line", StorageType.Integer, BuiltInParameter.WALL_KEY_REF_PARAM).Set(0);
            return document.AddElement(wall);
        }

        public static Floor NewFloor(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            if (profile == null || profile.Count == 0 || profile.Any(l => l.IsOpen()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The floor boundary must be closed loops.");
            var floor = new Floor
            {
                LevelId = levelId,
                TypeId = floorTypeId,
                Category = Category.GetCategory(document, BuiltInCategory.OST_Floors),
            };
            floor.AddParameter("Level", StorageType.ElementId, BuiltInParameter.LEVEL_PARAM).Set(levelId);
            floor.AddParameter("Height Offset From Level", StorageType.Double, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).Set(0.0);
            floor.ModelGeometry = SlabGeometry(document, profile, floorTypeId, true);
            return document.AddElement(floor);
        }
    
        public static Ceiling NewCeiling(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            if (profile == null || profile.Count == 0 || profile.Any(l => l.IsOpen()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The ceiling boundary must be closed loops.");
            var ceiling = new Ceiling { LevelId = levelId, TypeId = ceilingTypeId, Category = Category.GetCategory(document, BuiltInCategory.OST_Ceilings) };
            ceiling.AddParameter("Level", StorageType.ElementId, BuiltInParameter.LEVEL_PARAM).Set(levelId);
            ceiling.ModelGeometry = SlabGeometry(document, profile, ceilingTypeId, false);
            return document.AddElement(ceiling);
        }

        /// <summary>The profile extruded by the thickness of the type's layers, down for a floor and up for a ceiling; null when the type has no layers.</summary>
        internal static GeometryElement SlabGeometry(Document document, IList<CurveLoop> profile, ElementId typeId, bool down)
        {
            double thickness = (document.GetElement(typeId) as HostObjAttributes)?.GetCompoundStructure()?.GetWidth() ?? 0.0;
            if (thickness <= 0) return null;
            return new GeometryElement(new GeometryObject[] { GeometryCreationUtilities.CreateExtrusionGeometry(profile, down ? XYZ.BasisZ.Negate() : XYZ.BasisZ, thickness) });
        }
}
}
