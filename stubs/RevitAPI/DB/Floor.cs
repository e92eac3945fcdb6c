// Stand-in for Revit's API (host not available here): a floor element.
namespace Autodesk.Revit.DB
{
    public class Floor : HostObject
    {
    }
}
