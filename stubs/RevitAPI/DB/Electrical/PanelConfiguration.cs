// Stand-in for Revit's API (host not available here): how a panel schedule lays out its slots.
namespace Autodesk.Revit.DB.Electrical
{
    public enum PanelConfiguration
    {
        OneColumn = 0,
        TwoColumnsCircuitsAcross = 1,
        TwoColumnsCircuitsDown = 2
    }
}
