// Stand-in for Revit's API (host not available here): the shape of a schema field's value (one value, a list or a map).
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum ContainerType
    {
        Simple = 0,
        Array = 1,
        Map = 2
    }
}
