// Stand-in for Revit's API (host not available here): an element drawn as a curve (model, detail and symbolic lines).
namespace Autodesk.Revit.DB
{
    public class CurveElement : Element
    {
        public Curve GeometryCurve { get; set; }
    }
}
