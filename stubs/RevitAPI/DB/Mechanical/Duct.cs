// Stand-in for Revit's API (host not available here): a duct; Create adds one with its two end connectors to the document.
namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve
    {
        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            // A null document throws System.ArgumentNullException in this stub, whereas Revit
            // throws its own Autodesk.Revit.Exceptions.ArgumentNullException.
            if (document == null) throw new System.ArgumentNullException(nameof(document));
            if (startPoint == null || endPoint == null || startPoint.IsAlmostEqualTo(endPoint))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The start and end points must be distinct.");
            var type = document.GetElement(ductTypeId) as DuctType;
            if (type == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The duct type id is not a duct type.");
            if (systemTypeId != null && systemTypeId != ElementId.InvalidElementId && !(document.GetElement(systemTypeId) is MechanicalSystemType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The system type id is not a mechanical system type.");

            var duct = new Duct
            {
                Name = type.Name,
                Category = Category.GetCategory(document, BuiltInCategory.OST_DuctCurves),
                TypeId = ductTypeId,
                LevelId = levelId ?? ElementId.InvalidElementId,
            };
            duct.Location = new LocationCurve(Line.CreateBound(startPoint, endPoint));
            duct.AddEndConnectors(Domain.DomainHvac, type.Shape, startPoint, endPoint);
            duct.AddParameter("System Type", StorageType.ElementId, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM)
                .Set(systemTypeId ?? ElementId.InvalidElementId);
            return document.AddElement(duct);
        }
    }
}
