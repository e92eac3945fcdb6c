// Stand-in for Revit's API (host not available here): a piping system type.
namespace Autodesk.Revit.DB.Plumbing
{
    public class PipingSystemType : MEPSystemType
    {
    }
}
