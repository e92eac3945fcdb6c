// Stand-in for Revit's API (host not available here): which parameters an NWC export carries.
namespace Autodesk.Revit.DB
{
    public enum NavisworksParameters
    {
        None = 0,
        Elements = 1,
        All = 2
    }
}
