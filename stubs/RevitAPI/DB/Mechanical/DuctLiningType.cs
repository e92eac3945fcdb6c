// Stand-in for Revit's API (host not available here): a duct lining type.
namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctLiningType : ElementType
    {
    }
}
