// Stand-in for Revit's API (host not available here): the base of the geometric objects (curves, faces, solids, instances).
namespace Autodesk.Revit.DB
{
    public class GeometryObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
        public bool IsValidObject => true;
        public int Id { get; set; } = -1;
    }
}
