namespace Alignment
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using App.Resources;

    /// <summary>
    /// The stored list of ribbon panel and button names, each with the mode App applies to it:
    /// Hidden hides it, Shown locks it. The list is a text file beside the user settings, one
    /// <c>name=mode</c> entry a line; blank lines, lines starting with '#' and unknown modes are
    /// skipped. Names are case-insensitive.
    /// </summary>
    public static class FilterListStore
    {
        private static readonly object SyncRoot = new object();
        private static Dictionary<string, ViewMode> entries = new Dictionary<string, ViewMode>(StringComparer.OrdinalIgnoreCase);

        public static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.d(), "ribbon-filters.txt"); }
        }

        /// <summary>Replaces the entries in memory with the file's; a missing or unreadable file leaves none.</summary>
        public static void LoadFileEntries()
        {
            var loaded = new Dictionary<string, ViewMode>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (string rawLine in File.ReadAllLines(FilePath))
                    {
                        string line = rawLine.Trim();
                        int separator = line.LastIndexOf('=');
                        if (line.Length == 0 || line[0] == '#' || separator <= 0) continue;
                        string name = line.Substring(0, separator).Trim();
                        if (Enum.TryParse(line.Substring(separator + 1).Trim(), true, out ViewMode mode) && (mode == ViewMode.Hidden || mode == ViewMode.Shown))
                        {
                            loaded[name] = mode;
                        }
                    }
                }
            }
            catch
            {
                loaded.Clear();
            }

            lock (SyncRoot)
            {
                entries = loaded;
            }
        }

        public static bool HasEntries()
        {
            lock (SyncRoot)
            {
                return entries.Count > 0;
            }
        }

        /// <summary>The mode stored for a panel or item name, or null when it has none.</summary>
        public static ViewMode? GetListMode(string name)
        {
            lock (SyncRoot)
            {
                return name != null && entries.TryGetValue(name, out ViewMode mode) ? mode : (ViewMode?)null;
            }
        }
    }
}
