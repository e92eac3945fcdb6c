// Stand-in for Revit's API (host not available here): a ray-cast hit: the reference and its distance from the ray origin.
namespace Autodesk.Revit.DB
{
    public class ReferenceWithContext
    {
        private readonly Reference _reference;
        private readonly Transform _instanceTransform;

        /// <summary>Stand-in only: a hit on the reference at the given distance along the ray.</summary>
        public ReferenceWithContext(Reference reference, double proximity, Transform instanceTransform = null)
        {
            _reference = reference;
            Proximity = proximity;
            _instanceTransform = instanceTransform ?? Transform.Identity;
        }

        public double Proximity { get; }
        public bool IsValidObject => true;
        public Reference GetReference() => _reference;
    }
}
