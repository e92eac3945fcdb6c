// Stand-in for Revit's API (host not available here): the families of view types.
namespace Autodesk.Revit.DB
{
    public enum ViewFamily
    {
        Invalid = 0,
        ThreeDimensional,
        Walkthrough,
        ImageView,
        Schedule,
        CostReport,
        LoadsReport,
        PressureLossReport,
        Legend,
        PanelSchedule,
        GraphicalColumnSchedule,
        StructuralPlan,
        Elevation,
        Section,
        Detail,
        FloorPlan,
        CeilingPlan,
        AreaPlan,
        Drafting,
        Sheet,
        SystemsAnalysisReport,
    }
}
