// Stand-in for Revit's API (host not available here): what kind of reference a ray cast returns.
namespace Autodesk.Revit.DB
{
    public enum FindReferenceTarget
    {
        Element = 0,
        Mesh = 1,
        Edge = 2,
        Curve = 3,
        Face = 4,
        All = 5,
    }
}
