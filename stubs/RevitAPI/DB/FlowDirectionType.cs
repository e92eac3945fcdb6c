// Stand-in for Revit's API (host not available here): the flow direction of a connector.
namespace Autodesk.Revit.DB
{
    public enum FlowDirectionType
    {
        Bidirectional = 0,
        In = 1,
        Out = 2
    }
}
