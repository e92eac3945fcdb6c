// Stand-in for Revit's API (host not available here): a failure (warning or error) with its elements and resolutions, as posted or listed by Document.GetWarnings.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FailureMessage
    {
        private readonly List<ElementId> _failing = new List<ElementId>();
        private readonly List<ElementId> _additional = new List<ElementId>();
        private readonly List<FailureResolutionType> _resolutions = new List<FailureResolutionType>();

        public FailureMessage(FailureDefinitionId id) { FailureDefinitionId = id; }

        /// <summary>Stand-in only: a failure with its text and severity, as a test builds one.</summary>
        public FailureMessage(FailureDefinitionId id, FailureSeverity severity, string descriptionText) : this(id)
        {
            Severity = severity;
            DescriptionText = descriptionText;
        }

        internal FailureDefinitionId FailureDefinitionId { get; }
        internal FailureSeverity Severity { get; set; } = FailureSeverity.Warning;
        internal string DescriptionText { get; set; } = string.Empty;
        internal IList<FailureResolutionType> Resolutions => _resolutions;
        public bool IsValidObject => true;

        public FailureDefinitionId GetFailureDefinitionId() => FailureDefinitionId;
        public FailureSeverity GetSeverity() => Severity;
        public string GetDescriptionText() => DescriptionText;
        public ICollection<ElementId> GetFailingElements() => _failing.ToList();
        public ICollection<ElementId> GetAdditionalElements() => _additional.ToList();
        public bool HasResolutions() => _resolutions.Count > 0;
        public bool HasResolutionOfType(FailureResolutionType type) => _resolutions.Contains(type);

        public FailureMessage SetFailingElement(ElementId id) { _failing.Clear(); _failing.Add(id); return this; }
        public FailureMessage SetFailingElements(ICollection<ElementId> ids) { _failing.Clear(); _failing.AddRange(ids); return this; }
        public FailureMessage SetAdditionalElement(ElementId id) { _additional.Clear(); _additional.Add(id); return this; }
        public FailureMessage SetAdditionalElements(ICollection<ElementId> ids) { _additional.Clear(); _additional.AddRange(ids); return this; }

        /// <summary>Stand-in only: the resolution types this failure offers (the first is its default).</summary>
        public FailureMessage AddResolutionType(FailureResolutionType type) { if (!_resolutions.Contains(type)) _resolutions.Add(type); return this; }
    }
}
