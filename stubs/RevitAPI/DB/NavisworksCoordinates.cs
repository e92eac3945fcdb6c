// Stand-in for Revit's API (host not available here): which coordinates an NWC export uses.
namespace Autodesk.Revit.DB
{
    public enum NavisworksCoordinates
    {
        Shared = 0,
        Internal = 1
    }
}
