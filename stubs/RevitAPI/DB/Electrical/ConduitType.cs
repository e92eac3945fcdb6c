// Stand-in for Revit's API (host not available here): a conduit type.
namespace Autodesk.Revit.DB.Electrical
{
    public class ConduitType : MEPCurveType
    {
    }
}
