using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>
    /// A Revit linked model instance as exposed by the API.
    /// A placed link may not be loaded, and that is shown separately.
    /// </summary>
    public class LinkedModelInfo
    {
        public ElementId InstanceId { get; set; }
        public string Name { get; set; } = "";
        public string DocumentTitle { get; set; } = "";
        public bool IsLoaded { get; set; }
        /// <summary>
        /// Defaults to identity, so a link whose transform was never set is read as unmoved.
        /// </summary>
        public Transform Transform { get; set; } = Transform.Identity;
        public Document LinkDocument { get; set; }

        /// <summary>
        /// An unloaded link shows Name and a flag instead of its document title.
        /// </summary>
        public string DisplayText =>
            IsLoaded ? $"{DocumentTitle}   ({Name})" : $"{Name}   — NOT LOADED";

        public override string ToString() => DisplayText;
    }
}
