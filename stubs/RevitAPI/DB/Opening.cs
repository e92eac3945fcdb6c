// Stand-in for Revit's API (host not available here): an opening cut in a host (wall, floor, roof) or a shaft.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Opening : Element
    {
        public Element Host { get; set; }
        public bool IsRectBoundary { get; set; } = true;
        public IList<XYZ> BoundaryRect { get; set; } = new List<XYZ>();
        public CurveArray BoundaryCurves { get; set; }
        public bool IsTransparentInElevation { get; set; }
    }
}
