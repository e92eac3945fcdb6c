// Stand-in for Revit's API (host not available here): a duct type.
namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctType : MEPCurveType
    {
    }
}
