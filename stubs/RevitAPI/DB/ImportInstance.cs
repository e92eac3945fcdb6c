// Stand-in for Revit's API (host not available here): an imported or linked CAD file placed in the model.
namespace Autodesk.Revit.DB
{
    public class ImportInstance : Instance
    {
        public bool IsLinked { get; set; }
    }
}
