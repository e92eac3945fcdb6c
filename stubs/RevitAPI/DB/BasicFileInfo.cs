// Stand-in for Revit's API (host not available here): the header of a model file (version, worksharing); Extract answers for files saved in this session (Document.SaveAs) or registered by a test.
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Autodesk.Revit.DB
{
    public class BasicFileInfo : IDisposable
    {
        private static readonly ConcurrentDictionary<string, BasicFileInfo> Known = new ConcurrentDictionary<string, BasicFileInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Stand-in only: a header as a test builds it.</summary>
        public BasicFileInfo() { }

        public string Format { get; set; } = "2025";
        public bool IsSavedInLaterVersion { get; set; }
        public bool IsSavedInCurrentVersion { get; set; } = true;
        public bool IsWorkshared { get; set; }
        public bool IsCentral { get; set; }
        public bool IsLocal { get; set; }
        public bool IsCreatedLocal { get; set; }
        public bool AllLocalChangesSavedToCentral { get; set; } = true;
        public string Username { get; set; } = string.Empty;
        public string CentralPath { get; set; } = string.Empty;
        public string LanguageWhenSaved { get; set; } = "ENU";
        public bool IsValidObject => true;

        /// <summary>Stand-in only: the header that Extract returns for that path.</summary>
        public static void Register(string file, BasicFileInfo info) => Known[Path.GetFullPath(file)] = info;

        public static BasicFileInfo Extract(string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The file does not exist: " + file);
            return Known.TryGetValue(Path.GetFullPath(file), out var info) ? info : new BasicFileInfo();
        }

        public void Dispose() { }
    }
}
