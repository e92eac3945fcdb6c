// Stand-in for Revit's API (host not available here): the kinds and functions of walls.
namespace Autodesk.Revit.DB
{
    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }

    public enum WallFunction { Interior = 0, Exterior = 1, Foundation = 2, Retaining = 3, Soffit = 4, CoreShaft = 5 }
}
