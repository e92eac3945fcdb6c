// Stand-in for Revit's API (host not available here): how a geometry object shows in a view.
namespace Autodesk.Revit.DB
{
    public enum Visibility
    {
        Invisible = 0,
        Visible = 1,
        AlwaysVisible = 2,
        VisibilityMask = 3,
        ViewSpecific = 16,
        NotInProjectSection = 32,
        NotInFamilySection = 64,
        ViewDisplayMask = 1536,
        HideWhenCutByView = 1024,
    }
}
