// Stand-in for Revit's API (host not available here): the external references last saved with a model file (kept in memory per path by WriteTransmissionData).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class TransmissionData
    {
        private static readonly ConcurrentDictionary<string, TransmissionData> Saved = new ConcurrentDictionary<string, TransmissionData>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<ElementId, ExternalFileReference> _references = new Dictionary<ElementId, ExternalFileReference>();

        /// <summary>Stand-in only: empty transmission data, to fill with AddReference and save with WriteTransmissionData.</summary>
        public TransmissionData() { }

        public bool IsTransmitted { get; set; }
        public int Version { get; set; }
        public string UserData { get; set; } = string.Empty;
        public bool IsValidObject => true;

        /// <summary>Stand-in only: adds a reference under an id.</summary>
        public void AddReference(ElementId id, ExternalFileReference reference) => _references[id] = reference;

        public ICollection<ElementId> GetAllExternalFileReferenceIds() => _references.Keys.ToList();
        public ExternalFileReference GetLastSavedReferenceData(ElementId elementId) => _references.TryGetValue(elementId, out var r) ? r : null;
        public ExternalFileReference GetDesiredReferenceData(ElementId elementId) => GetLastSavedReferenceData(elementId);

        /// <summary>The data saved for that path, or null when the model carries none.</summary>
        public static TransmissionData ReadTransmissionData(ModelPath path) =>
            path != null && Saved.TryGetValue(path.UserVisiblePath, out var data) ? data : null;

        public static void WriteTransmissionData(ModelPath path, TransmissionData data)
        {
            if (path == null || data == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The path or data is null.");
            Saved[path.UserVisiblePath] = data;
        }

        public static bool IsDocumentTransmitted(ModelPath path) => ReadTransmissionData(path)?.IsTransmitted == true;
    }
}
