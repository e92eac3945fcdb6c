// Stand-in for Revit's API (host not available here): a ceiling type.
namespace Autodesk.Revit.DB
{
    public class CeilingType : HostObjAttributes
    {
    }
}
