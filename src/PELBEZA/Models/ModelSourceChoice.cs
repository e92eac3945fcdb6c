using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    // One row in the walls-source combo box. Carries both the user-facing label and the
    // Transform / Document / LinkInstanceId context we need to translate Location.Curve
    // out of a linked model's coordinate space before comparing it against the host.
    public sealed class ModelSourceChoice
    {
        public string Label { get; set; }
        public bool IsHost;
        public ElementId LinkInstanceId;
        public Document LinkDocument;
        public Transform Transform;
        public bool IsLoaded;
        /// <summary>
        /// A new choice is set up for the host: no link instance and the identity transform, so
        /// host curves pass through the translation unchanged.
        /// </summary>
        public ModelSourceChoice() { Label = string.Empty; LinkInstanceId = ElementId.InvalidElementId; Transform = Transform.Identity; }
        public override string ToString() => Label ?? string.Empty;
    }
}
