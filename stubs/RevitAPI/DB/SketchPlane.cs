// Stand-in for Revit's API (host not available here): a work plane (creation from a level, datum or reference only).
namespace Autodesk.Revit.DB
{
    public class SketchPlane : Element
    {
        public ElementId DatumId { get; set; } = ElementId.InvalidElementId;

        public static SketchPlane Create(Document document, ElementId datumId) =>
            document.AddElement(new SketchPlane { DatumId = datumId, Name = document.GetElement(datumId)?.Name ?? string.Empty });

        public static SketchPlane Create(Document document, Reference planarFaceReference) =>
            document.AddElement(new SketchPlane { DatumId = planarFaceReference.ElementId });

        public Plane Plane { get; set; }

        public static SketchPlane Create(Document document, Plane plane) =>
            document.AddElement(new SketchPlane { Plane = plane });
    }
}
