// Stand-in for Revit's API (host not available here): a ceiling element.
namespace Autodesk.Revit.DB
{
    public class Ceiling : HostObject
    {
    }
}
