using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>
    /// One distinct Revit warning, kept as data rather than as rendered text.
    /// </summary>
    public class FailureRecord
    {
        public string MemberName { get; set; } = "";
        public string GuidText { get; set; } = "";
        public string SeverityText { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Set on its own, not derived from Elements.Count.
        /// </summary>
        public int ElementCount { get; set; }

        public List<string> Elements { get; } = new List<string>();
        public List<ElementId> ElementIds { get; } = new List<ElementId>();

        public string ResolutionApplied { get; set; } = "";
        public string ResolutionsOffered { get; set; } = "";

        /// <summary>
        /// Counts of the elements behind this record, keyed case-insensitively.
        /// </summary>
        public Dictionary<string, int> ByFamily { get; } =
            new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Whether the batch that produced this record committed to the model.
        /// </summary>
        public bool BatchCommitted { get; set; } = true;

        /// <summary>
        /// Uses GuidText when there is no member name.
        /// </summary>
        public override string ToString() =>
            $"{(string.IsNullOrEmpty(MemberName) ? GuidText : MemberName)} — {ElementCount:N0} element(s)";
    }
}
