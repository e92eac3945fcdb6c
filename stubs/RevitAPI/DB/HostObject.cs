// Stand-in for Revit's API (host not available here): an element that can host others (walls, floors, ceilings, roofs).
namespace Autodesk.Revit.DB
{
    public class HostObject : Element
    {
    }
}
