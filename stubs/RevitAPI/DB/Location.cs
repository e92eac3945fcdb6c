// Stand-in for Revit's API (host not available here): an element's place in the model.
namespace Autodesk.Revit.DB
{
    public class Location
    {
        public virtual bool Move(XYZ translation) => false;
        public virtual bool Rotate(Line axis, double angle) => false;
    }
}
