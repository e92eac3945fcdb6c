// Stand-in for Revit's API (host not available here): the order a schedule sorts a field in.
namespace Autodesk.Revit.DB
{
    public enum ScheduleSortOrder
    {
        Ascending = 0,
        Descending = 1
    }
}
