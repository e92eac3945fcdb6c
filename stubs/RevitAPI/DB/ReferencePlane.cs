// Stand-in for Revit's API (host not available here): a reference plane (a named plane through two points).
namespace Autodesk.Revit.DB
{
    public class ReferencePlane : Element
    {
        public XYZ BubbleEnd { get; set; } = XYZ.Zero;
        public XYZ FreeEnd { get; set; } = XYZ.BasisX;
        public XYZ CutVector { get; set; } = XYZ.BasisZ;
        public XYZ Direction => FreeEnd.Subtract(BubbleEnd).Normalize();
        public XYZ Normal => Direction.CrossProduct(CutVector).Normalize();
        public Reference GetReference() => new Reference(this);
    }
}
