// Stand-in for Revit's API (host not available here): a 2D box in the parameter space of a face.
namespace Autodesk.Revit.DB
{
    public class BoundingBoxUV
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
        {
            Min = new UV(minU, minV);
            Max = new UV(maxU, maxV);
        }

        public UV Min { get; set; } = UV.Zero;
        public UV Max { get; set; } = UV.Zero;
        public bool IsSet => Min != null && Max != null;
        public bool IsValidObject => true;
    }
}
