/*
 * Checks for updates on a background thread. It first reuses a build that was already downloaded
 * and still verifies. When update sources are configured, it then posts pending usage counts and
 * fetches the first manifest that validates. It downloads the named file from beside that
 * manifest, checks its size and SHA-256, and stages it in a per-version folder under local
 * application data next to a key=value info file. Last-check time, snooze, skipped version, armed
 * version and the disable flag are persisted through UserSettings and gate both the next check and
 * installation. Staged builds reach callers through the onComplete callback, and LaunchInstaller
 * only starts the installer for a version that ArmVersion has marked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Alignment;
using App.Resources;
using Microsoft.Win32;

namespace WallSplitting
{
    /// <summary>
    /// Every member catches its own exceptions and returns false, null or a fallback value, so a
    /// failed check never reaches the caller.
    /// </summary>
    public static class UpdateManager
    {
        public const string UpdateUrlKey = "updateUrl";
        public const string UpdateSkipVersionKey = "updateSkipVersion";
        public const string UpdateArmedVersionKey = "updateArmedVersion";
        public const string UpdateLastCheckUtcKey = "updateLastCheckUtc";
        public const string UpdateSnoozeUntilUtcKey = "updateSnoozeUntilUtc";
        public const string UpdateChecksDisabledKey = "updateChecksDisabled";
        /// <summary>
        /// Minimum gap between manifest fetches: after a check at 08:00 UTC the next one is due
        /// from 04:00 UTC the following day.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(20);
        /// <summary>
        /// Timeouts in milliseconds: 10 seconds for manifest and telemetry requests, 5 minutes for
        /// the file download.
        /// </summary>
        private const int RequestTimeoutMs = 10000;
        private const int DownloadTimeoutMs = 300000;
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Holds the most recent staged or downloaded build; SkipVersion clears it when that same
        /// version is skipped.
        /// </summary>
        private static UpdateInfo cachedUpdate;
        private static bool checkInProgress;
        public static string GetCurrentVersion
        {
            // Reads the informational version attribute and falls back to a StringTable value when
            // the attribute is absent, blank or the lookup throws.
            get { try { string version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion; return string.IsNullOrWhiteSpace(version) ? StringTable.aHP() : version.Trim(); } catch { return StringTable.aHP(); } }
        }
        public static string[] LoadUpdateSources
        {
            get
            {
                try
                {
                    // A URL list stored in user settings takes priority; the list file next to the
                    // assembly is read only when that setting has zero length.
                    string configured = UserSettings.GetValue(StringTable.aHp(), StringTable.cv());
                    if (configured.Length > 0) { return ParseUrlList(configured); }
                    // GetDirectoryName returns null for a root path, hence the fallback before
                    // combining.
                    string listPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? StringTable.cv(), StringTable.aHQ());
                    if (!File.Exists(listPath)) { return new string[0]; }
                    return ParseUrlList(File.ReadAllText(listPath));
                }
                catch { return new string[0]; }
            }
        }
        /// <summary>
        /// Splits on line feeds and trims each line, which also removes the carriage return from
        /// CRLF text. Blank lines and lines starting with # are skipped, and a repeated URL keeps
        /// only its first position. Example: "a\r\n# c\n\na\nb" yields [a, b].
        /// </summary>
        internal static string[] ParseUrlList(string text)
        {
            List<string> urls = new List<string>();
            if (string.IsNullOrEmpty(text)) { return urls.ToArray(); }
            foreach (string rawLine in text.Split('\n'))
            {
                string line = (rawLine ?? StringTable.cv()).Trim();
                if (line.Length == 0 || line[0] == '#') { continue; }
                if (!urls.Contains(line)) { urls.Add(line); }
            }
            return urls.ToArray();
        }
        public static UpdateInfo CachedUpdate
        {
            get
            {
                return cachedUpdate;
            }
            private set
            {
                cachedUpdate = value;
            }
        }
        public static bool CheckInProgress
        {
            get
            {
                return checkInProgress;
            }
            private set
            {
                checkInProgress = value;
            }
        }

        /// <summary>
        /// Kicks off the update check on a background thread. Never throws, never blocks. When a staged, verified build is
        /// available, <paramref name="onComplete"/> is invoked from that background thread with the staged build info.
        /// </summary>
        public static void StartBackgroundCheck(Action<UpdateInfo> onComplete)
        {
            // A background thread never keeps the process alive at exit; if the thread cannot be
            // created the check is simply not run.
            try { Thread thread = new Thread(delegate() { RunCheck(onComplete); }); thread.IsBackground = true; thread.Priority = ThreadPriority.BelowNormal; thread.Start(); }
            catch { }
        }
        /// <summary>
        /// Order matters here. An already staged build is reported first, even when no sources
        /// exist or no check is due, so an earlier download can still be offered offline. The usage
        /// report goes out on every run that has sources, before the due-check gate.
        /// </summary>
        private static void RunCheck(Action<UpdateInfo> onComplete)
        {
            try
            {
                UpdateInfo staged = FindStagedUpdate();
                if (staged != null) { CachedUpdate = staged; Notify(onComplete, staged); }
                string[] sources = LoadUpdateSources;
                if (sources.Length == 0) { return; }
                SendUsageReport(sources);
                // Being due also covers the disabled and snoozed states, so these stop the
                // manifest fetch but not the staged notification or the usage report.
                if (!IsCheckDue()) { return; }
                string manifestUrl;
                UpdateInfo latest = FetchFirstManifest(sources, out manifestUrl);
                CheckInProgress = true;
                if (latest == null) { return; }
                // The check time is recorded only once a manifest was obtained, so a run in which
                // every source fails is retried on the next start rather than after the full
                // interval.
                RecordCheckTime();
                if (!IsNewerThanCurrent(latest.Version)) { return; }
                // A version stored as skipped, compared ordinally, is never downloaded.
                if (string.Equals(UserSettings.GetValue(StringTable.aHq(), StringTable.cv()), latest.Version, StringComparison.Ordinal)) { return; }
                // Avoids downloading again a version that is already staged and verified.
                if (staged != null && staged.Version == latest.Version) { return; }
                UpdateInfo downloaded = DownloadAndVerify(latest, manifestUrl);
                if (downloaded == null) { return; }
                CachedUpdate = downloaded;
                Notify(onComplete, downloaded);
            }
            catch { }
        }
        /// <summary>
        /// Exceptions thrown by the callback are swallowed so they cannot end the check thread.
        /// </summary>
        private static void Notify(Action<UpdateInfo> onComplete, UpdateInfo info)
        {
            try { if (onComplete != null) { onComplete(info); } } catch { }
        }

        /// <summary>The &quot;don't ask this again&quot; checkbox.</summary>
        public static bool ChecksDisabled
        {
            get
            {
                // True only when the stored value equals a StringTable constant, ignoring case;
                // the setter writes that same constant or the fallback, so reads and writes agree.
                try { return string.Equals(UserSettings.GetValue(StringTable.aHR(), StringTable.cv()), StringTable.CachedString1017(), StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            }
            set
            {
                try { UserSettings.SetValue(StringTable.aHR(), value ? StringTable.CachedString1017() : StringTable.cv()); }
                catch { }
            }
        }
        /// <summary>&quot;Remind me tomorrow&quot; - suppress checks and auto-install for 24 hours.</summary>
        public static void SnoozeForOneDay()
        {
            // Stores the expiry as a UTC timestamp in a StringTable format with the invariant
            // culture, e.g. 14:00 UTC today becomes 14:00 UTC tomorrow. It also clears the armed
            // version, so a pending install is dropped as well.
            try { UserSettings.SetValue(StringTable.aHr(), DateTime.UtcNow.AddHours(24.0).ToString(StringTable.StringAt463(), CultureInfo.InvariantCulture)); ClearArmed(); }
            catch { }
        }
        public static bool IsSnoozed()
        {
            try
            {
                string snoozeUntil = UserSettings.GetValue(StringTable.aHr(), StringTable.cv());
                if (snoozeUntil.Length == 0) { return false; }
                // AssumeUniversal together with AdjustToUniversal reads the text back as UTC,
                // matching how SnoozeForOneDay wrote it; text that will not parse counts as not
                // snoozed.
                if (!DateTime.TryParse(snoozeUntil, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime until)) { return false; }
                return DateTime.UtcNow < until;
            }
            catch { return false; }
        }
        /// <summary>
        /// When no last-check time is stored, when it will not parse, or when anything throws, a
        /// check is due, so a corrupt setting never blocks updates for good. Example: last check
        /// 08:00 UTC, now 03:59 next day is 19h59m, so not due; at 04:00 it is due.
        /// </summary>
        private static bool IsCheckDue()
        {
            try
            {
                if (ChecksDisabled) { return false; }
                if (IsSnoozed()) { return false; }
                string lastCheck = UserSettings.GetValue(StringTable.aHS(), StringTable.cv());
                if (lastCheck.Length == 0) { return true; }
                if (!DateTime.TryParse(lastCheck, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime last)) { return true; }
                return (DateTime.UtcNow - last) >= CheckInterval;
            }
            catch { return true; }
        }
        private static void RecordCheckTime()
        {
            try { UserSettings.SetValue(StringTable.aHS(), DateTime.UtcNow.ToString(StringTable.StringAt463(), CultureInfo.InvariantCulture)); } catch { }
        }
        /// <summary>
        /// Only sources ending with a StringTable suffix give an endpoint, built by swapping that
        /// suffix for another StringTable value. Counts are taken out of UsageTelemetry before
        /// sending, and the finally block merges them back unless a post succeeded, so a failed
        /// send keeps them for the next run.
        /// </summary>
        private static void SendUsageReport(string[] sources)
        {
            Dictionary<string, int> counts = null;
            try
            {
                if (!UsageTelemetry.IsTelemetryEnabled)
                {
                    return;
                }
                List<string> endpoints = new List<string>();
                foreach (string source in sources ?? new string[0])
                {
                    if (string.IsNullOrEmpty(source) || !source.EndsWith(StringTable.CachedString1985(), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    endpoints.Add(source.Substring(0, source.Length - StringTable.aHs().Length) + StringTable.aHT());
                }
                if (endpoints.Count == 0)
                {
                    return;
                }
                counts = UsageTelemetry.TakeUsageCounts();
                if (counts == null || counts.Count == 0)
                {
                    return;
                }
                StringBuilder payload = new StringBuilder();
                // The body is assembled by hand from StringTable fragments; every string passes
                // through EscapeJson, while counts are written as plain integers.
                payload.Append(StringTable.CachedString1977()).Append(EscapeJson(GetMachineGuid())).Append(StringTable.CachedString1991());
                payload.Append(StringTable.aHt()).Append(EscapeJson(GetCurrentVersion)).Append(StringTable.CachedString1991());
                payload.Append(StringTable.aHU());
                bool first = true;
                foreach (KeyValuePair<string, int> entry in counts)
                {
                    if (!first)
                    {
                        payload.Append(',');
                    }
                    // The first flag keeps a comma from appearing before the first entry.
                    payload.Append('"').Append(EscapeJson(entry.Key)).Append(StringTable.aHu()).Append(entry.Value);
                    first = false;
                }
                payload.Append(StringTable.aHV());
                string body = payload.ToString();
                // Endpoints are tried in order and the loop stops at the first post that completes
                // without throwing; a failure moves on to the next endpoint.
                foreach (string endpoint in endpoints)
                {
                    try
                    {
                        PostJson(endpoint, body, RequestTimeoutMs);
                        // Setting counts to null marks them as delivered, so the finally block
                        // does not merge them back.
                        counts = null;
                        break;
                    }
                    catch
                    {
                    }
                }
                return;
            }
            catch
            {
                return;
            }
            finally
            {
                if (counts != null)
                {
                    UsageTelemetry.MergeUsageCounts(counts);
                }
            }
        }
        /// <summary>
        /// Opens the 64-bit registry view explicitly, so a 32-bit process reads the real key rather
        /// than the redirected one. A missing key, a missing or non-string value, or any exception
        /// gives the StringTable fallback.
        /// </summary>
        public static string GetMachineGuid()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey subKey = baseKey.OpenSubKey(StringTable.GetStringAt1487()))
                    return subKey?.GetValue(StringTable.GetStringAt1488()) as string ?? StringTable.cv();
            }
            catch
            {
                return StringTable.cv();
            }
        }
        private static string EscapeJson(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return StringTable.cv();
            }
            StringBuilder escaped = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                if (ch == '"' || ch == '\\')
                {
                    escaped.Append('\\').Append(ch);
                }
                else if (ch < ' ')
                {
                    escaped.Append(' ');
                }
                else
                {
                    escaped.Append(ch);
                }
            }
            return escaped.ToString();
        }
        /// <summary>
        /// ContentLength is the UTF-8 byte count, not the character count, so non-ASCII text is
        /// sent in full. GetResponse completes the request and throws on an error status, which
        /// SendUsageReport treats as a failed endpoint.
        /// </summary>
        private static void PostJson(string url, string json, int timeout)
        {
            HttpWebRequest request = CreateRequest(url, timeout);
            request.Method = StringTable.CachedString1997();
            request.ContentType = StringTable.CachedString2004();
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            using (request.GetResponse()) { }
        }
        /// <summary>
        /// Only URLs ending with the StringTable suffix get the machine id and version appended as
        /// escaped query values; any other URL, or a failure, returns the URL unchanged.
        /// </summary>
        private static string AppendClientInfo(string url)
        {
            try
            {
                if (!url.EndsWith(StringTable.CachedString1985(), StringComparison.OrdinalIgnoreCase)) { return url; }
                return url + StringTable.CachedString2009() + Uri.EscapeDataString(GetMachineGuid()) + StringTable.CachedString2010() + Uri.EscapeDataString(GetCurrentVersion);
            }
            catch { return url; }
        }
        /// <summary>
        /// Tries sources in list order and returns the first manifest that downloads and validates.
        /// manifestUrl receives the plain source, without the appended client info, because
        /// DownloadAndVerify resolves the file name against it.
        /// </summary>
        private static UpdateInfo FetchFirstManifest(string[] sources, out string manifestUrl)
        {
            manifestUrl = StringTable.cv();
            if (sources == null) { return null; }
            foreach (string source in sources)
            {
                if (string.IsNullOrEmpty(source)) { continue; }
                UpdateInfo info = FetchManifest(AppendClientInfo(source));
                if (info != null) { manifestUrl = source; return info; }
            }
            return null;
        }
        private static UpdateInfo FetchManifest(string url)
        {
            try
            {
                return ParseUpdateInfo(DownloadString(url, RequestTimeoutMs));
            }
            catch { return null; }
        }
        /// <summary>
        /// A status member, when present, must equal a StringTable value or the manifest is
        /// rejected; one without a status member is accepted. The hash is lower-cased so that this
        /// form is what the staged info file stores.
        /// </summary>
        internal static UpdateInfo ParseUpdateInfo(string json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json)) { return null; }
                var dictionary = FlatJsonParser.ParseFlatJson(json);
                if (dictionary == null)
                {
                    return null;
                }
                string status = GetOrEmpty(dictionary, StringTable.StringAt457());
                if (status.Length > 0 && status != StringTable.CachedString2021())
                {
                    return null;
                }
                UpdateInfo info = new UpdateInfo();
                info.Version = GetOrEmpty(dictionary, StringTable.StringAt459());
                info.FileName = GetOrEmpty(dictionary, StringTable.aHv());
                info.Sha256 = GetOrEmpty(dictionary, StringTable.aHW()).ToLowerInvariant();
                info.Notes = GetOrEmpty(dictionary, StringTable.aHw());
                info.InfoUrl = GetOrEmpty(dictionary, StringTable.aHX());
                // Mandatory is set only when the member equals a StringTable value, ignoring case;
                // anything else, including absence, leaves it false.
                info.Mandatory = string.Equals(GetOrEmpty(dictionary, StringTable.aHx()), StringTable.aHY(), StringComparison.OrdinalIgnoreCase);
                // An absent or non-numeric size leaves 0, which DownloadAndVerify treats as
                // unknown and so skips the length check.
                long.TryParse(GetOrEmpty(dictionary, StringTable.aHy()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var size);
                info.Size = size;
                // Version, file name and a 64-character hash are required; only the hash length is
                // checked here, not its characters.
                if (info.Version.Length == 0 || info.FileName.Length == 0 || info.Sha256.Length != 64) { return null; }
                if (!IsValidVersion(info.Version)) { return null; }
                return info;
            }
            catch { return null; }
        }
        /// <summary>
        /// Absent keys and null values both become the StringTable fallback, so callers can read
        /// Length without a null check.
        /// </summary>
        private static string GetOrEmpty(IDictionary<string, string> values, string key)
        {
            if (!values.TryGetValue(key, out string value) || value == null)
            {
                return StringTable.cv();
            }
            return value;
        }
        private static UpdateInfo DownloadAndVerify(UpdateInfo info, string manifestUrl)
        {
            string folder = null;
            try
            {
                // File names containing a slash, backslash, colon or a StringTable sequence are
                // rejected so the name cannot reach outside the manifest's directory.
                if (info.FileName.IndexOf('/') >= 0 || info.FileName.IndexOf('\\') >= 0 || info.FileName.IndexOf(':') >= 0 || info.FileName.Contains(StringTable.GetStringAt1597()))
                {
                    return null;
                }
                UriBuilder builder = new UriBuilder(new Uri(manifestUrl));
                string path = builder.Path;
                int lastSlash = path.LastIndexOf('/');
                // The asset URL is the manifest URL with its last path segment replaced and its
                // query removed: path /app/feed.json with file setup.exe becomes /app/setup.exe.
                builder.Path = (lastSlash >= 0 ? path.Substring(0, lastSlash + 1) : StringTable.StringAt641()) + info.FileName;
                builder.Query = StringTable.cv();
                string assetUrl = builder.Uri.ToString();
                // GetVersionFolder returns null when the version text would resolve outside the
                // download root.
                folder = GetVersionFolder(info.Version);
                if (folder == null)
                {
                    return null;
                }
                // Any earlier attempt at the same version is wiped, so the folder holds only this
                // download.
                DeleteDirectory(folder);
                Directory.CreateDirectory(folder);
                // The file is saved under a fixed StringTable name, not the manifest's file name;
                // FindStagedUpdate looks for that fixed name.
                string filePath = Path.Combine(folder, StringTable.aHZ());
                DownloadFile(assetUrl, filePath, DownloadTimeoutMs);
                FileInfo file = new FileInfo(filePath);
                if (!file.Exists)
                {
                    DeleteDirectory(folder);
                    return null;
                }
                // Every failed check deletes the whole version folder, so a rejected download is
                // never later found as staged.
                if (info.Size > 0 && file.Length != info.Size)
                {
                    DeleteDirectory(folder);
                    return null;
                }
                if (!string.Equals(ComputeSha256(filePath), info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    DeleteDirectory(folder);
                    return null;
                }
                info.LocalPath = filePath;
                // The info file is written last, and FindStagedUpdate deletes any folder that
                // lacks it, so an interrupted download is never treated as staged.
                WriteStagedInfo(folder, info);
                return info;
            }
            catch { DeleteDirectory(folder); return null; }
        }
        private static string DownloadRoot
        {
            get
            {
                // Root folder for staged downloads under the user's local application data, with
                // one subfolder per version.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.d(), StringTable.aHz());
            }
        }
        private static string GetVersionFolder(string version)
        {
            // Accepts root plus version only when its full path's parent is exactly the root,
            // ignoring case. Example: version 1.2.0 resolves to root\1.2.0 and passes, while ..\x
            // or a\b resolve elsewhere and give null.
            string root = Path.GetFullPath(DownloadRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string folder = Path.GetFullPath(Path.Combine(root, version ?? StringTable.cv()));
            string parent = Path.GetDirectoryName(folder);
            if (parent == null || !string.Equals(parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase)) { return null; }
            return folder;
        }
        /// <summary>
        /// Writes one key=value line per field as UTF-8 without a byte-order mark. Two StringTable
        /// sequences in the notes are replaced before writing, and FindStagedUpdate maps only the
        /// second replacement back when reading.
        /// </summary>
        private static void WriteStagedInfo(string folder, UpdateInfo info)
        {
            try
            {
                StringBuilder text = new StringBuilder();
                text.Append(StringTable.ahA()).AppendLine(info.Version);
                text.Append(StringTable.aha()).AppendLine(info.Sha256);
                text.Append(StringTable.ahB()).AppendLine(info.Size.ToString(CultureInfo.InvariantCulture));
                text.Append(StringTable.ahb()).AppendLine(info.InfoUrl);
                text.Append(StringTable.ahC()).AppendLine((info.Notes ?? StringTable.cv()).Replace(StringTable.CachedString901(), StringTable.StringAt698()).Replace(StringTable.CachedString902(), StringTable.ahc()));
                File.WriteAllText(Path.Combine(folder, StringTable.ahD()), text.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }
        /// <summary>
        /// Scans every folder under the download root and deletes any that lacks the file or info
        /// file, has an invalid version or hash length, is not newer than the running version, or
        /// is the skipped version. A folder whose file no longer matches its hash is deleted too.
        /// The highest surviving version wins, and an error in one folder skips only that folder.
        /// </summary>
        private static UpdateInfo FindStagedUpdate()
        {
            try
            {
                if (!Directory.Exists(DownloadRoot)) { return null; }
                UpdateInfo best = null;
                foreach (string folder in Directory.GetDirectories(DownloadRoot))
                {
                    try
                    {
                        string filePath = Path.Combine(folder, StringTable.aHZ());
                        string infoPath = Path.Combine(folder, StringTable.ahD());
                        if (!File.Exists(filePath) || !File.Exists(infoPath)) { DeleteDirectory(folder); continue; }
                        Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // Splits at the first '=', so values may themselves contain '='. Lines
                        // with no '=' or starting with one are ignored, and a later duplicate key
                        // overwrites an earlier one.
                        foreach (string line in File.ReadAllLines(infoPath)) { int separator = line.IndexOf('='); if (separator > 0) { values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim(); } }
                        string version = values.TryGetValue(StringTable.StringAt459(), out var versionValue) ? versionValue : StringTable.cv();
                        string sha256 = values.TryGetValue(StringTable.aHW(), out var shaValue) ? shaValue : StringTable.cv();
                        if (!IsValidVersion(version) || sha256.Length != 64) { DeleteDirectory(folder); continue; }
                        if (!IsNewerThanCurrent(version)) { DeleteDirectory(folder); continue; }
                        if (string.Equals(UserSettings.GetValue(StringTable.aHq(), StringTable.cv()), version, StringComparison.Ordinal)) { DeleteDirectory(folder); continue; }
                        if (!string.Equals(ComputeSha256(filePath), sha256, StringComparison.OrdinalIgnoreCase)) { DeleteDirectory(folder); continue; } // corrupt or tampered - discard
                        UpdateInfo candidate = new UpdateInfo { Version = version, Sha256 = sha256, LocalPath = filePath, InfoUrl = values.TryGetValue(StringTable.aHX(), out var infoUrl) ? infoUrl : StringTable.cv(), Notes = (values.TryGetValue(StringTable.aHw(), out var notes) ? notes : StringTable.cv()).Replace(StringTable.ahc(), StringTable.CachedString902()) };
                        // CompareVersions returns 0 for text it cannot parse, so on a tie the
                        // folder found first stays.
                        if (best == null || CompareVersions(candidate.Version, best.Version) > 0) { best = candidate; }
                    }
                    catch { }
                }
                return best;
            }
            catch { return null; }
        }
        public static void ArmVersion(string version)
        {
            // Marks exactly one version as approved to install; LaunchInstaller refuses any other,
            // and snoozing or skipping clears the mark.
            try { UserSettings.SetValue(StringTable.ahd(), version ?? StringTable.cv()); } catch { }
        }
        public static void ClearArmed()
        {
            try { UserSettings.SetValue(StringTable.ahd(), StringTable.cv()); } catch { }
        }
        public static bool IsArmed(string version)
        {
            try { return string.Equals(UserSettings.GetValue(StringTable.ahd(), StringTable.cv()), version ?? StringTable.cv(), StringComparison.Ordinal); }
            catch { return false; }
        }

        public static bool IsSkipped(string version)
        {
            try
            {
                if (string.IsNullOrEmpty(version)) { return false; }
                return string.Equals(UserSettings.GetValue(StringTable.aHq(), StringTable.cv()), version, StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Records the skip, drops any armed version, deletes that version's staged folder and
        /// forgets the cached update if it matches, so neither the next check nor FindStagedUpdate
        /// offers it again.
        /// </summary>
        public static void SkipVersion(string version)
        {
            try
            {
                UserSettings.SetValue(StringTable.aHq(), version ?? StringTable.cv());
                ClearArmed();
                if (!string.IsNullOrEmpty(version)) { string folder = GetVersionFolder(version); if (folder != null) { DeleteDirectory(folder); } }
                if (CachedUpdate != null && CachedUpdate.Version == version) { CachedUpdate = null; }
            }
            catch { }
        }
        public static string InstallerPath
        {
            get
            {
                // Fixed installer location under local application data, separate from the
                // download root.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.d(), StringTable.ahE(), StringTable.ahe());
            }
        }
        public static bool LaunchInstaller()
        {
            try
            {
                // Falls back to scanning the staged folders when nothing is cached, e.g. on a new
                // run of the program before any check has finished.
                UpdateInfo update = CachedUpdate ?? FindStagedUpdate();
                if (update == null)
                {
                    return false;
                }
                if (!IsArmed(update.Version))
                {
                    return false;
                }
                string staged = InstallerPath;
                // The staged build must be armed, and both the installer and the downloaded file
                // must still exist, or nothing is started.
                if (!File.Exists(staged) || !File.Exists(update.LocalPath))
                {
                    return false;
                }
                // The downloaded file's path is placed between two StringTable fragments to form
                // the installer's arguments, and no console window is shown.
                Process.Start(new ProcessStartInfo
                {
                    FileName = staged,
                    Arguments = StringTable.ahF() + update.LocalPath + StringTable.CachedString989(),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(staged) ?? StringTable.cv()
                });
                // The armed mark is cleared only after Process.Start returned, so a launch that
                // throws leaves it set for another attempt.
                ClearArmed();
                return true;
            }
            catch { return false; }
        }
        public static bool IsNewerThanCurrent(string version)
        {
            // Versions that cannot be parsed compare as equal and so never count as newer.
            try { return CompareVersions(version, GetCurrentVersion) > 0; }
            catch { return false; }
        }
        /// <summary>
        /// Compares numerically after suffixes are dropped: 1.10 beats 1.9, and 2.0-rc.1 equals
        /// 2.0. Version ranks a missing component below zero, so 1.2.0 is newer than 1.2.
        /// </summary>
        private static int CompareVersions(string left, string right)
        {
            if (!Version.TryParse(StripVersionSuffix(left), out Version leftVersion)) { return 0; }
            if (!Version.TryParse(StripVersionSuffix(right), out Version rightVersion)) { return 0; }
            return leftVersion.CompareTo(rightVersion);
        }
        private static string StripVersionSuffix(string version)
        {
            // Drop any pre-release (-rc.1) or build-metadata (+sha) suffix.
            version = (version ?? StringTable.cv()).Trim();
            int suffixStart = version.IndexOfAny(new[] { '+', '-' });
            // A marker at index 0 is not treated as a suffix, so "-1" is kept whole and later
            // fails to parse.
            if (suffixStart > 0) { version = version.Substring(0, suffixStart); }
            return version;
        }
        private static bool IsValidVersion(string version)
        {
            version = StripVersionSuffix(version);
            if (version.Length == 0) { return false; }
            // Version.TryParse needs two to four numeric parts, so "3" is rejected while "3.0" is
            // accepted.
            return Version.TryParse(version, out Version parsed);
        }
        private static HttpWebRequest CreateRequest(string url, int timeout)
        {
            // Every request follows redirects, carries the running version in its user agent and
            // uses the system proxy with the current user's network credentials. If setting the
            // proxy fails, the request keeps its default.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = StringTable.CachedString2012();
            request.Timeout = timeout;
            // Timeout bounds the wait for the response, while ReadWriteTimeout bounds each
            // individual read or write on the stream.
            request.ReadWriteTimeout = timeout;
            request.UserAgent = StringTable.CachedString2005() + GetCurrentVersion;
            request.AllowAutoRedirect = true;
            try
            {
                request.Proxy = WebRequest.DefaultWebProxy;
                if (request.Proxy != null) { request.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials; }
            }
            catch { }
            return request;
        }
        private static string DownloadString(string url, int timeout)
        {
            HttpWebRequest request = CreateRequest(url, timeout);
            // Only manifest downloads send this Cache-Control value; file downloads and posts do
            // not.
            request.Headers[HttpRequestHeader.CacheControl] = StringTable.ahf();
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    return null;
                }
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
        /// <summary>
        /// Copies the response to disk in 81920-byte chunks, creating or overwriting the target.
        /// The file is opened before the null-stream check, so that case leaves an empty file,
        /// which then fails verification.
        /// </summary>
        private static void DownloadFile(string url, string filePath, int timeout)
        {
            using (HttpWebResponse response = (HttpWebResponse)CreateRequest(url, timeout).GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (FileStream file = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                if (stream == null) { return; }
                byte[] buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { file.Write(buffer, 0, read); }
            }
        }
        /// <summary>
        /// Hashes the file as a stream and formats each byte with a StringTable format. Callers
        /// compare the result ignoring case, and any error returns the StringTable fallback.
        /// </summary>
        private static string ComputeSha256(string filePath)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] hash = sha.ComputeHash(stream);
                    StringBuilder hex = new StringBuilder(hash.Length * 2);
                    foreach (byte b in hash) { hex.Append(b.ToString(StringTable.GetStringAt1474(), CultureInfo.InvariantCulture)); }
                    return hex.ToString();
                }
            }
            catch { return StringTable.cv(); }
        }
        private static void DeleteDirectory(string path)
        {
            // Recursive delete that ignores null paths, missing folders and errors such as a file
            // that is held open.
            try { if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) { Directory.Delete(path, true); } }
            catch { }
        }
    }
    /// <summary>
    /// Data holder filled either by ParseUpdateInfo from a manifest or by FindStagedUpdate from an
    /// info file; the latter leaves FileName, Size and Mandatory at their defaults.
    /// </summary>
    public class UpdateInfo
    {
        private string version = StringTable.cv();
        private string fileName = StringTable.cv();
        private string localPath = StringTable.cv();
        private string sha256 = StringTable.cv();
        private string notes = StringTable.cv();
        private string infoUrl = StringTable.cv();
        private long size;
        private bool mandatory;

        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        public string LocalPath
        {
            get { return localPath; }
            set { localPath = value; }
        }

        public string Sha256
        {
            get { return sha256; }
            set { sha256 = value; }
        }

        public string Notes
        {
            get { return notes; }
            set { notes = value; }
        }

        public string InfoUrl
        {
            get { return infoUrl; }
            set { infoUrl = value; }
        }

        public long Size
        {
            get { return size; }
            set { size = value; }
        }

        public bool Mandatory
        {
            get { return mandatory; }
            set { mandatory = value; }
        }
    }
    /// <summary>
    /// Reads one level of key/value pairs after the first '{' without a JSON library. String values
    /// are unescaped, and any other value is kept as trimmed raw text up to the next comma or
    /// closing brace, so a nested object or array is cut there. Keys match ignoring case, and a
    /// later duplicate overwrites an earlier one.
    /// </summary>
    internal static class FlatJsonParser
    {
        public static Dictionary<string, string> ParseFlatJson(string json)
        {
            try
            {
                var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (string.IsNullOrEmpty(json))
                {
                    return null;
                }
                int openBrace = json.IndexOf('{');
                if (openBrace < 0)
                {
                    return null;
                }
                int pos = openBrace + 1;
                while (pos < json.Length)
                {
                    // Skips to the next key's opening quote; a closing brace here ends the object,
                    // which covers both {} and a trailing comma.
                    while (pos < json.Length && json[pos] != '"' && json[pos] != '}') { pos++; }
                    if (pos >= json.Length || json[pos] == '}') { break; }
                    string key = ReadString(json, ref pos);
                    if (key == null) { return null; }
                    // Whatever lies between the key and the colon is skipped.
                    while (pos < json.Length && json[pos] != ':') { pos++; }
                    if (pos >= json.Length) { break; }
                    pos++;
                    while (pos < json.Length && char.IsWhiteSpace(json[pos])) { pos++; }
                    if (pos >= json.Length) { break; }
                    string value;
                    if (json[pos] == '"')
                    {
                        value = ReadString(json, ref pos);
                        if (value == null) { return null; }
                    }
                    else
                    {
                        int start = pos;
                        // Bare values such as true, null or 1024 are kept as text and left to
                        // callers to convert.
                        while (pos < json.Length && json[pos] != ',' && json[pos] != '}') { pos++; }
                        value = json.Substring(start, pos - start).Trim();
                    }
                    dictionary[key] = value;
                    // Skips to the separator after the value; '}' ends parsing, and any other stop
                    // steps past the comma.
                    while (pos < json.Length && json[pos] != ',' && json[pos] != '}') { pos++; }
                    if (pos < json.Length && json[pos] == '}') { break; }
                    pos++;
                }
                return dictionary;
            }
            catch { return null; }
        }
        /// <summary>
        /// Expects pos on an opening quote and leaves it just past the closing quote. An
        /// unterminated string or a trailing backslash returns null, which makes ParseFlatJson
        /// reject the whole text.
        /// </summary>
        private static string ReadString(string json, ref int pos)
        {
            if (pos >= json.Length || json[pos] != '"') { return null; }
            pos++;
            StringBuilder text = new StringBuilder();
            while (pos < json.Length)
            {
                char ch = json[pos++];
                if (ch == '"')
                {
                    return text.ToString();
                }
                if (ch != '\\') { text.Append(ch); continue; }
                if (pos >= json.Length) { return null; }
                char escape = json[pos++];
                switch (escape)
                {
                    case 'n': text.Append('\n'); break;
                    case 'r': text.Append('\r'); break;
                    case 't': text.Append('\t'); break;
                    case 'b': text.Append('\b'); break;
                    case 'f': text.Append('\f'); break;
                    case '"': text.Append('"'); break;
                    case '\\': text.Append('\\'); break;
                    case '/': text.Append('/'); break;
                    case 'u':
                        if (pos + 4 <= json.Length && int.TryParse(json.Substring(pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                        {
                            text.Append((char)code);
                            pos += 4;
                        }
                        break;
                    // Unknown escapes keep the character after the backslash, so \q becomes q.
                    default: text.Append(escape); break;
                }
            }
            return null;
        }
    }
}
