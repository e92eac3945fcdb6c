// Stand-in for Revit's API (host not available here): a wall foundation (strip footing) type.
namespace Autodesk.Revit.DB
{
    public class WallFoundationType : ElementType
    {
    }
}
