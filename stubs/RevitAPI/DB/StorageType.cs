// Stand-in for Revit's API (host not available here): how a parameter stores its value.
namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }
}
