// Stand-in for Revit's API (host not available here): the cross-section of a wall (vertical or slanted).
namespace Autodesk.Revit.DB
{
    public enum WallCrossSection { Vertical = 0, SingleSlanted = 1, Tapered = 2 }
}
