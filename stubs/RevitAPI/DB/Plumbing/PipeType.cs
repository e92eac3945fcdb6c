// Stand-in for Revit's API (host not available here): a pipe type.
namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeType : MEPCurveType
    {
    }
}
