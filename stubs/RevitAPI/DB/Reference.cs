// Stand-in for Revit's API (host not available here): a reference to an element (or a part of one) that the user picked.
namespace Autodesk.Revit.DB
{
    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; set; }
        private Reference(ElementId elementId, ElementId linkedElementId) { ElementId = elementId; LinkedElementId = linkedElementId; }
        /// <summary>The element's unique id, then ":0:RVTLINK:" and the linked element id for a reference into a link.</summary>
        public string ConvertToStableRepresentation(Document document)
        {
            string uniqueId = document.GetElement(ElementId)?.UniqueId ?? ElementId.ToString();
            return LinkedElementId == ElementId.InvalidElementId ? uniqueId : uniqueId + ":0:RVTLINK:" + LinkedElementId.Value;
        }
        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            if (string.IsNullOrEmpty(representation)) throw new Autodesk.Revit.Exceptions.ArgumentException("The representation is empty.");
            string[] parts = representation.Split(new[] { ":0:RVTLINK:" }, System.StringSplitOptions.None);
            var element = document.GetElement(parts[0]) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The representation names no element of the document.");
            var linked = parts.Length > 1 && long.TryParse(parts[1], out var id) ? new ElementId(id) : ElementId.InvalidElementId;
            return new Reference(element.Id, linked);
        }
        /// <summary>The same reference as seen inside the linked document (its linked element id becomes the element id).</summary>
        public Reference CreateReferenceInLink() => new Reference(LinkedElementId, ElementId.InvalidElementId) { GlobalPoint = GlobalPoint };
        /// <summary>Stand-in only: the face or curve this reference points at, when a ray cast or a test sets it.</summary>
        public GeometryObject GeometryObject { get; set; }
    }
}
