// Stand-in for Revit's API (host not available here): a stairs type.
namespace Autodesk.Revit.DB.Architecture
{
    public class StairsType : ElementType
    {
    }
}
