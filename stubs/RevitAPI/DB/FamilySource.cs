// Stand-in for Revit's API (host not available here): which copy of a shared family to keep when loading.
namespace Autodesk.Revit.DB
{
    public enum FamilySource { Family, Project }
}
