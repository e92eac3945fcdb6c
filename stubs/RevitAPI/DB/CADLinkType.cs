// Stand-in for Revit's API (host not available here): the type of a linked CAD file.
namespace Autodesk.Revit.DB
{
    public class CADLinkType : ElementType
    {
        public bool IsImport { get; set; }
    }
}
