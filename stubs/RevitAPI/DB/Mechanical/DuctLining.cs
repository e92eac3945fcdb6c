// Stand-in for Revit's API (host not available here): lining inside a duct or duct fitting; Create adds it to the document.
namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctLining : InsulationLiningBase
    {
        internal override bool IsLining => true;

        public static DuctLining Create(Document document, ElementId ductOrContentElementId, ElementId ductLiningTypeId, double thickness)
        {
            // A null document throws System.ArgumentNullException here, unlike Revit, which throws
            // Autodesk.Revit.Exceptions.ArgumentNullException.
            if (document == null) throw new System.ArgumentNullException(nameof(document));
            var host = document.GetElement(ductOrContentElementId);
            if (host == null || host is InsulationLiningBase || host is ElementType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The host element cannot take lining.");
            var type = document.GetElement(ductLiningTypeId) as DuctLiningType;
            if (type == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The lining type id is not a duct lining type.");
            if (!(thickness > 0)) throw new Autodesk.Revit.Exceptions.ArgumentException("The thickness must be positive.");
            if (GetLiningIds(document, host.Id).Count > 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The element already has lining.");

            return document.AddElement(new DuctLining
            {
                Name = type.Name,
                Category = Category.GetCategory(document, BuiltInCategory.OST_DuctLinings),
                TypeId = ductLiningTypeId,
                HostElementId = host.Id,
                LevelId = host.LevelId,
                Thickness = thickness,
            });
        }
    }
}
