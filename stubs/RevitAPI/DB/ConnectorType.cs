// Stand-in for Revit's API (host not available here): the kind of a connector (end, curve, reference...).
namespace Autodesk.Revit.DB
{
    public enum ConnectorType
    {
        Invalid = 0,
        End = 1,
        Curve = 2,
        Physical = 3,
        Reference = 4,
        Logical = 8,
        MasterSurface = 16,
        BlankConnector = 32
    }
}
