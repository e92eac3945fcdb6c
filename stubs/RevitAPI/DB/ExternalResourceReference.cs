// Stand-in for Revit's API (host not available here): a reference to a resource held by an external server (its session path and key/value information).
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ExternalResourceReference
    {
        private readonly Dictionary<string, string> _information;

        /// <summary>Stand-in only: a reference as a test builds it.</summary>
        public ExternalResourceReference(Guid serverId, IDictionary<string, string> referenceInformation, string version, string inSessionPath)
        {
            ServerId = serverId;
            Version = version ?? string.Empty;
            InSessionPath = inSessionPath ?? string.Empty;
            _information = new Dictionary<string, string>(referenceInformation ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        }

        public Guid ServerId { get; }
        public string Version { get; }
        public string InSessionPath { get; }
        public bool IsValidObject => true;

        public IDictionary<string, string> GetReferenceInformation() => new Dictionary<string, string>(_information);
        public bool HasValidDisplayPath() => InSessionPath.Length > 0;
        public string GetResourceShortDisplayName() => System.IO.Path.GetFileName(InSessionPath);
        public string GetResourceVersionStatus() => string.Empty;
    }
}
