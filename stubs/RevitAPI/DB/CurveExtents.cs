// Stand-in for Revit's API (host not available here): the start and end parameters of a curve segment on the original curve.
namespace Autodesk.Revit.DB
{
    public class CurveExtents
    {
        public CurveExtents(double startParameter, double endParameter)
        {
            StartParameter = startParameter;
            EndParameter = endParameter;
        }

        public double StartParameter { get; }
        public double EndParameter { get; }
    }
}
