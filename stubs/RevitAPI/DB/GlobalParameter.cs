// Stand-in for Revit's API (host not available here): a global parameter of a project.
namespace Autodesk.Revit.DB
{
    public class GlobalParameter : ParameterElement
    {
    }
}
