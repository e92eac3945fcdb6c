// Stand-in for Revit's API (host not available here): a graphics style (the style of a category or subcategory as drawn).
namespace Autodesk.Revit.DB
{
    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; set; }
        public GraphicsStyleType GraphicsStyleType { get; set; } = GraphicsStyleType.Projection;
    }

    public enum GraphicsStyleType { Projection = 1, Cut = 2 }
}
