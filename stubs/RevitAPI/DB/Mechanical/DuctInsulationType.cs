// Stand-in for Revit's API (host not available here): a duct insulation type.
namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctInsulationType : ElementType
    {
    }
}
