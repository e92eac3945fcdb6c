// Stand-in for Revit's API (host not available here): a cable tray type.
namespace Autodesk.Revit.DB.Electrical
{
    public class CableTrayType : MEPCurveType
    {
    }
}
