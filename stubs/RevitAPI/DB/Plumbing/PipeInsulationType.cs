// Stand-in for Revit's API (host not available here): a pipe insulation type.
namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeInsulationType : ElementType
    {
    }
}
