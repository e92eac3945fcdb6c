// Stand-in for Revit's API (host not available here): one pending failure as a failures preprocessor sees it.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class FailureMessageAccessor
    {
        public FailureMessageAccessor(FailureMessage message)
        {
            Message = message;
            CurrentResolutionType = message.Resolutions.Count > 0 ? message.Resolutions[0] : FailureResolutionType.Invalid;
        }

        internal FailureMessage Message { get; }
        internal FailureResolutionType CurrentResolutionType { get; private set; }
        public bool IsValidObject => true;

        public FailureDefinitionId GetFailureDefinitionId() => Message.GetFailureDefinitionId();
        public FailureSeverity GetSeverity() => Message.GetSeverity();
        public string GetDescriptionText() => Message.GetDescriptionText();
        public ICollection<ElementId> GetFailingElementIds() => Message.GetFailingElements();
        public ICollection<ElementId> GetAdditionalElementIds() => Message.GetAdditionalElements();
        public bool HasResolutions() => Message.HasResolutions();
        public bool HasResolutionOfType(FailureResolutionType type) => Message.HasResolutionOfType(type);
        public int GetNumberOfResolutions() => Message.Resolutions.Count;
        public FailureResolutionType GetCurrentResolutionType() => CurrentResolutionType;

        public void SetCurrentResolutionType(FailureResolutionType resolutionType)
        {
            if (!HasResolutionOfType(resolutionType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The failure has no resolution of this type.");
            CurrentResolutionType = resolutionType;
        }

        /// <summary>
        /// Revit returns the display caption of the default resolution, while this stub returns the
        /// enum name of the first resolution, or an empty string when there is none.
        /// </summary>
        public string GetDefaultResolutionCaption() => HasResolutions() ? Message.Resolutions[0].ToString() : string.Empty;
    }
}
