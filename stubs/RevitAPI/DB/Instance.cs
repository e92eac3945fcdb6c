// Stand-in for Revit's API (host not available here): the base of elements placed as instances of a type (family instances, imports, links).
namespace Autodesk.Revit.DB
{
    public class Instance : Element
    {
    }
}
