// Stand-in for Revit's API (host not available here): the sketch that defines a floor, ceiling, roof or opening boundary.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Sketch : Element
    {
        public ElementId OwnerId { get; set; } = ElementId.InvalidElementId;
        public SketchPlane SketchPlane { get; set; }
        public CurveArrArray Profile { get; set; } = new CurveArrArray();
        public IList<ElementId> GetAllElements() => new List<ElementId>();
    }
}
