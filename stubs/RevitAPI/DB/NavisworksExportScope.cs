// Stand-in for Revit's API (host not available here): what an NWC export covers.
namespace Autodesk.Revit.DB
{
    public enum NavisworksExportScope
    {
        Model = 0,
        View = 1,
        SelectedElements = 2
    }
}
