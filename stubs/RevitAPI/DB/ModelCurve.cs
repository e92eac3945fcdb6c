// Stand-in for Revit's API (host not available here): a model line (a curve element on a sketch plane).
namespace Autodesk.Revit.DB
{
    public class ModelCurve : CurveElement
    {
        public SketchPlane SketchPlane { get; set; }
    }
}
