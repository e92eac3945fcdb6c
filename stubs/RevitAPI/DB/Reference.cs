// Stand-in for Revit's API (host not available here): a reference to an element (or a part of one) that the user picked.
namespace Autodesk.Revit.DB
{
    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; set; }
        /// <summary>Stand-in only: the face or curve this reference points at, when a ray cast or a test sets it.</summary>
        public GeometryObject GeometryObject { get; set; }
    }
}
