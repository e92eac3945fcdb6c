// Stand-in for Revit's API (host not available here): how instances of a family are placed.
namespace Autodesk.Revit.DB
{
    public enum FamilyPlacementType
    {
        OneLevelBased,
        OneLevelBasedHosted,
        TwoLevelsBased,
        ViewBased,
        WorkPlaneBased,
        CurveBased,
        CurveBasedDetail,
        CurveDrivenStructural,
        Adaptive,
        Invalid,
    }
}
