// Stand-in for Revit's API (host not available here): a roof type.
namespace Autodesk.Revit.DB
{
    public class RoofType : HostObjAttributes
    {
    }
}
