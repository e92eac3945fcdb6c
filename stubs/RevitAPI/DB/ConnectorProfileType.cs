// Stand-in for Revit's API (host not available here): the profile shape of a connector.
namespace Autodesk.Revit.DB
{
    public enum ConnectorProfileType
    {
        Invalid = -1,
        Round = 0,
        Rectangular = 1,
        Oval = 2
    }
}
