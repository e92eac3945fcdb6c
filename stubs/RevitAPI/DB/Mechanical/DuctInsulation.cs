// Stand-in for Revit's API (host not available here): insulation on a duct or duct fitting; Create adds it to the document.
namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctInsulation : InsulationLiningBase
    {
        public static DuctInsulation Create(Document document, ElementId ductOrContentElementId, ElementId ductInsulationTypeId, double thickness)
        {
            // A null document throws System.ArgumentNullException here, unlike Revit, which throws
            // Autodesk.Revit.Exceptions.ArgumentNullException.
            if (document == null) throw new System.ArgumentNullException(nameof(document));
            var host = document.GetElement(ductOrContentElementId);
            if (host == null || host is InsulationLiningBase || host is ElementType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The host element cannot take insulation.");
            var type = document.GetElement(ductInsulationTypeId) as DuctInsulationType;
            if (type == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The insulation type id is not a duct insulation type.");
            if (!(thickness > 0)) throw new Autodesk.Revit.Exceptions.ArgumentException("The thickness must be positive.");
            if (GetInsulationIds(document, host.Id).Count > 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The element already has insulation.");

            return document.AddElement(new DuctInsulation
            {
                Name = type.Name,
                Category = Category.GetCategory(document, BuiltInCategory.OST_DuctInsulations),
                TypeId = ductInsulationTypeId,
                HostElementId = host.Id,
                LevelId = host.LevelId,
                Thickness = thickness,
            });
        }
    }
}
