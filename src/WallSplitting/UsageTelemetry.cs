/*
 * Counts how often command types are run and keeps the totals in a text file of name=count lines
 * under the local application data folder. The counts are loaded lazily into one static dictionary
 * the first time a public method needs them. Every change rewrites the whole file, and all of this
 * happens under SyncRoot. TakeUsageCounts hands over the totals and clears them, and
 * MergeUsageCounts adds counts back in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using App.Resources;

namespace WallSplitting
{
    public static class UsageTelemetry
    {
        public const string TelemetryFolder = "telemetry";
        private static readonly object SyncRoot = new object();
        private static Dictionary<string, int> usageCounts;

        private static string DataDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    StringTable.AppFolderName());
            }
        }

        private static string CountsFilePath
        {
            get { return Path.Combine(DataDirectory, StringTable.GetString3384()); }
        }

        /// <summary>
        /// Telemetry is on only when the stored setting equals one fixed value, compared
        /// case-insensitively. A failure while reading the setting counts as off.
        /// </summary>
        public static bool IsTelemetryEnabled
        {
            get
            {
                try
                {
                    return string.Equals(Alignment.UserSettings.GetValue(StringTable.GetString3385(), StringTable.GetString2971()), StringTable.GetString2979(),
                        StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }
        }

        public static void RecordUsage(Type commandType)
        {
            try
            {
                if (commandType == null) return;
                // Only command types in one fixed namespace are counted, and only while telemetry
                // is enabled. Names longer than 64 characters are ignored.
                if (!string.Equals(commandType.Namespace, StringTable.GetString3386(), StringComparison.Ordinal)) return;
                if (!IsTelemetryEnabled) return;
                string name = commandType.Name;
                if (string.IsNullOrEmpty(name) || name.Length > 64) return;
                lock (SyncRoot)
                {
                    EnsureLoaded();
                    usageCounts.TryGetValue(name, out int count);
                    // A name not yet stored starts from zero, so its first run stores 1.
                    usageCounts[name] = count + 1;
                    Save();
                }
            }
            catch { }
        }

        public static Dictionary<string, int> TakeUsageCounts()
        {
            try
            {
                lock (SyncRoot)
                {
                    EnsureLoaded();
                    // Returns null, not an empty dictionary, when nothing is stored.
                    if (usageCounts.Count == 0) return null;
                    // The copy is taken before clearing and the emptied state is saved, so a
                    // second call returns null until new usage is recorded.
                    var taken = new Dictionary<string, int>(usageCounts, StringComparer.Ordinal);
                    usageCounts.Clear();
                    Save();
                    return taken;
                }
            }
            catch { return null; }
        }

        public static void MergeUsageCounts(Dictionary<string, int> counts)
        {
            try
            {
                if (counts == null || counts.Count == 0) return;
                lock (SyncRoot)
                {
                    EnsureLoaded();
                    foreach (var entry in counts)
                    {
                        usageCounts.TryGetValue(entry.Key, out int existing);
                        // Incoming counts are added to the stored ones; for example, a stored 2
                        // merged with 3 gives 5.
                        usageCounts[entry.Key] = existing + entry.Value;
                    }
                    Save();
                }
            }
            catch { }
        }

        private static void EnsureLoaded()
        {
            if (usageCounts != null) return;
            // The dictionary is assigned before the file is read, so a failed or partial read is
            // not retried on later calls.
            usageCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            try
            {
                string p = CountsFilePath;
                if (!File.Exists(p)) return;
                string[] lines = File.ReadAllLines(p, Encoding.UTF8);
                foreach (string line in lines)
                {
                    // Skips empty lines, lines starting with '#', lines with no key before '=',
                    // and counts that cannot be parsed or are not positive. A repeated key keeps
                    // its last value.
                    if (line.Length == 0 || line[0] == '#') continue;
                    int separator = line.IndexOf('=');
                    if (separator <= 0) continue;
                    string key = line.Substring(0, separator).Trim();
                    // Parsing here and writing in Save both use the invariant culture, so the file
                    // reads back the same whatever the user's locale.
                    if (int.TryParse(line.Substring(separator + 1).Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int count) && count > 0)
                    {
                        usageCounts[key] = count;
                    }
                }
            }
            catch { }
        }

        private static void Save()
        {
            try
            {
                // Creates the folder if needed, then writes a fixed header line and one key=value
                // line per entry, as UTF-8 without a byte order mark. Write failures are ignored.
                Directory.CreateDirectory(DataDirectory);
                var builder = new StringBuilder();
                builder.AppendLine(StringTable.GetString3387());
                foreach (KeyValuePair<string, int> entry in usageCounts)
                {
                    builder.Append(entry.Key).Append('=').AppendLine(entry.Value.ToString(CultureInfo.InvariantCulture));
                }
                File.WriteAllText(CountsFilePath, builder.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
