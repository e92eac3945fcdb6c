// Stand-in for Revit's API (host not available here): the material and graphics style given to a created solid.
namespace Autodesk.Revit.DB
{
    public class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId)
        {
            MaterialId = materialId;
            GraphicsStyleId = graphicsStyleId;
        }

        public ElementId MaterialId { get; set; }
        public ElementId GraphicsStyleId { get; set; }
    }
}
