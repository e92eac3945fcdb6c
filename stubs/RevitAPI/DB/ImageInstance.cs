// Stand-in for Revit's API (host not available here): a placed raster image.
namespace Autodesk.Revit.DB
{
    public class ImageInstance : Element
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
