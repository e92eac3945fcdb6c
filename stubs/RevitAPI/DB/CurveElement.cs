// Stand-in for Revit's API (host not available here): an element drawn as a curve (model, detail and symbolic lines).
namespace Autodesk.Revit.DB
{
    public class CurveElement : Element
    {
        public Curve GeometryCurve { get; set; }
        public bool IsReferenceLine { get; set; }
        /// <summary>The line style (a GraphicsStyle in Revit) this curve is drawn with.</summary>
        public Element LineStyle { get; set; }

        public void SetGeometryCurve(Curve curve, bool overrideJoins) => GeometryCurve = curve;
    }
}
