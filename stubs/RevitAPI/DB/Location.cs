// Stand-in for Revit's API (host not available here): an element's place in the model.
namespace Autodesk.Revit.DB
{
    public class Location
    {
        /// <summary>Moves the location; a plain location has nothing to move.</summary>
        public virtual bool Move(XYZ translation) => false;
        /// <summary>Stand-in only: a copy of this location for a copied element.</summary>
        public virtual Location Copy() => (Location)MemberwiseClone();
        /// <summary>Rotates the location about the axis (radians, counter-clockwise); a plain location has nothing to rotate.</summary>
        public virtual bool Rotate(Line axis, double angle) => false;
    }
}
