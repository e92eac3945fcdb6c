// Stand-in for Revit's API (host not available here): a pipe; Create adds one with its two end connectors to the document.
namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            // A null document throws System.ArgumentNullException in this stub, whereas Revit
            // throws its own Autodesk.Revit.Exceptions.ArgumentNullException.
            if (document == null) throw new System.ArgumentNullException(nameof(document));
            if (startPoint == null || endPoint == null || startPoint.IsAlmostEqualTo(endPoint))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The start and end points must be distinct.");
            var type = document.GetElement(pipeTypeId) as PipeType;
            if (type == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The pipe type id is not a pipe type.");
            if (systemTypeId != null && systemTypeId != ElementId.InvalidElementId && !(document.GetElement(systemTypeId) is PipingSystemType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The system type id is not a piping system type.");

            var pipe = new Pipe
            {
                Name = type.Name,
                Category = Category.GetCategory(document, BuiltInCategory.OST_PipeCurves),
                TypeId = pipeTypeId,
                LevelId = levelId ?? ElementId.InvalidElementId,
            };
            pipe.Location = new LocationCurve(Line.CreateBound(startPoint, endPoint));
            pipe.AddEndConnectors(Domain.DomainPiping, ConnectorProfileType.Round, startPoint, endPoint);
            pipe.AddParameter("System Type", StorageType.ElementId, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)
                .Set(systemTypeId ?? ElementId.InvalidElementId);
            return document.AddElement(pipe);
        }
    }
}
