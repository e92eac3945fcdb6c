// Stand-in for Revit's API (host not available here): the sections of a table view.
namespace Autodesk.Revit.DB
{
    public enum SectionType
    {
        None = -1,
        Header = 0,
        Body = 1,
        Summary = 2,
        Footer = 3
    }
}
