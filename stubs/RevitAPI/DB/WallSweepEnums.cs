// Stand-in for Revit's API (host not available here): the kinds of wall sweep and where they are measured from.
namespace Autodesk.Revit.DB
{
    public enum WallSweepType { Sweep = 0, Reveal = 1 }

    public enum DistanceMeasuredFrom { Base = 0, Top = 1 }

    public enum WallSide { Exterior = 0, Interior = 1 }
}
