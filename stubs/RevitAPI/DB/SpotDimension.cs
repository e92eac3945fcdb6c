// Stand-in for Revit's API (host not available here): a spot dimension (spot elevation, coordinate or slope).
namespace Autodesk.Revit.DB
{
    public class SpotDimension : Dimension
    {
    }
}
