/*
 * Finds, downloads and verifies a newer installer, then holds it as the pending release until the
 * external updater is started. It reads update-source URLs from a saved setting or a file beside
 * the assembly. It fetches a manifest from the first source that answers, downloads the named
 * installer from that source's directory into a per-version cache folder, and checks its size and
 * SHA-256. StartBackgroundCheck drives a startup pass (cached release, usage report, scheduled
 * check) plus a repeating timer, while BeginCheckForUpdate runs one explicit check that bypasses
 * the schedule and reports a status. Static state is shared across these threads: the pending
 * release, the armed flag, the latest background callback and the explicit-check flag. Checks hold
 * s_checkGate while testing the pending version and downloading.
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
using App.Display;
using awa;
using Microsoft.Win32;

namespace Updater
{
    /// <summary>
    /// Background updater. Reads the configured update URLs, fetches the release manifest,
    /// downloads a newer installer into the local cache, verifies its size and SHA-256 checksum
    /// and keeps it as the pending release until the updater is launched.
    /// </summary>
    public static class UpdateManager
    {
        public const string UpdateUrl = "updateUrl";
        public const string UpdateSkipVersion = "updateSkipVersion";
        public const string UpdateArmedVersion = "updateArmedVersion";
        public const string UpdateLastCheckUtc = "updateLastCheckUtc";
        public const string UpdateSnoozeUntilUtc = "updateSnoozeUntilUtc";
        public const string UpdateChecksDisabled = "updateChecksDisabled";

        /// <summary>
        /// Created only by the first StartBackgroundCheck call; later calls leave it alone, so
        /// timer ticks keep using the first call's runner and callback.
        /// </summary>
        private static System.Threading.Timer s_recheckTimer;

        /// <summary>
        /// Applies to both connecting and stream reads (see CreateRequest) for manifest fetches and
        /// usage posts.
        /// </summary>
        private const int TIMEOUT_VERSION_MS = 10000;
        /// <summary>
        /// Same meaning as above, but for the installer download, which can be large.
        /// </summary>
        private const int TIMEOUT_DOWNLOAD_MS = 300000;
        /// <summary>
        /// Minimum gap since the last recorded check before an automatic pass goes ahead. With the
        /// two-hour timer, a tick is only held back by this when an explicit check ran within the
        /// last hour.
        /// </summary>
        private static readonly TimeSpan CHECK_INTERVAL = TimeSpan.FromHours(1);
        private static readonly TimeSpan RETRY_INTERVAL = TimeSpan.FromHours(2);
        /// <summary>
        /// Serializes the "already pending?" test and the download between the startup thread,
        /// timer ticks and explicit checks. DownloadRelease deletes the version folder first, so
        /// two concurrent downloads of one version would disturb each other.
        /// </summary>
        private static readonly object s_checkGate = new object();
        /// <summary>
        /// Read without the lock through GetPendingRelease. Writers that compare before setting
        /// hold s_checkGate.
        /// </summary>
        private static StagedUpdate s_pending;
        /// <summary>
        /// Set to true after every manifest fetch attempt, whether or not a manifest came back;
        /// only read through IsArmed.
        /// </summary>
        private static bool s_armed;
        /// <summary>
        /// Callback from the most recent StartBackgroundCheck. CheckNow uses it so the background
        /// listener also hears about explicitly staged releases.
        /// </summary>
        private static Action<StagedUpdate> s_onPending;
        /// <summary>
        /// 0 or 1, changed only through Interlocked. It is 1 while an explicit check thread exists,
        /// and is reset by UpdateCheckRunner.Run or by a failed thread start.
        /// </summary>
        private static int s_checkNowActive;

        /// <summary>The add-in assembly's own version.</summary>
        public static string GetCurrentVersion()
        {
            try
            {
                // Uses the informational version attribute. A missing or blank attribute, or a
                // reflection error, falls back to LicenseStrings.aHR().
                string informational = Assembly.GetExecutingAssembly()
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                return string.IsNullOrWhiteSpace(informational)
                    ? LicenseStrings.aHR()
                    : informational.Trim();
            }
            catch
            {
                return LicenseStrings.aHR();
            }
        }

        /// <summary>
        /// Update-source URLs: the saved setting when present, otherwise the URL file next to the
        /// add-in. A missing or empty source yields no URLs.
        /// </summary>
        public static string[] LoadUpdateUrls()
        {
            try
            {
                // A non-empty saved setting wins outright; the file beside the assembly is then
                // not read or merged.
                string configured = SettingsStore.Get(LicenseStrings.aHr(), LicenseStrings.cv());
                if (configured.Length > 0)
                    return ParseUrlList(configured);

                // The file is looked up in the folder the executing assembly was loaded from,
                // under the name from LicenseStrings.aHS().
                string file = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? LicenseStrings.cv(),
                    LicenseStrings.aHS());
                if (!File.Exists(file))
                    return new string[0];

                // Any read or parse error ends in the catch below with no URLs, which every caller
                // treats as "updates off".
                return ParseUrlList(File.ReadAllText(file));
            }
            catch
            {
                return new string[0];
            }
        }

        // Skips blank lines and '#' comments and drops duplicates.
        internal static string[] ParseUrlList(string text)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(text))
                return result.ToArray();

            // Splits on '\n' only; the Trim below removes the '\r' left by CRLF files. Example:
            // "a\r\n#x\r\n\r\na" yields just ["a"].
            foreach (var raw in text.Split('\n'))
            {
                var line = (raw ?? LicenseStrings.cv()).Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;
                // Duplicate test is an exact, case-sensitive string match, and first-seen order is
                // kept. That order matters because FetchFirstManifest tries the URLs in sequence.
                if (!result.Contains(line))
                    result.Add(line);
            }

            return result.ToArray();
        }

        /// <summary>Last downloaded release; null when there is none pending.</summary>
        public static StagedUpdate GetPendingRelease()
        {
            return s_pending;
        }

        /// <summary>
        /// Plain assignment with no lock; callers that must compare and set at once wrap this in
        /// s_checkGate.
        /// </summary>
        private static void SetPendingRelease(StagedUpdate release)
        {
            s_pending = release;
        }

        public static bool IsArmed()
        {
            return s_armed;
        }

        private static void SetArmed(bool armed)
        {
            s_armed = armed;
        }

        /// <summary>
        /// Starts the first check on a background thread and a timer that re-runs the check
        /// every two hours. Never throws.
        /// </summary>
        public static void StartBackgroundCheck(Action<StagedUpdate> onPending)
        {
            // One runner carries the callback to both the startup thread and the timer.
            var runner = new BackgroundCheckRunner();
            runner.OnReady = onPending;
            // Remembered so CheckNow can notify the same listener after an explicit check.
            s_onPending = runner.OnReady;

            try
            {
                // A background thread does not keep the process alive on exit, and below-normal
                // priority keeps network and hashing work from competing with the host.
                new Thread(new ThreadStart(runner.Run)) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();

                // First tick comes after RETRY_INTERVAL rather than at once, because the thread
                // above already covers startup.
                if (s_recheckTimer == null)
                    s_recheckTimer = new System.Threading.Timer(runner.RunTimerTick, null, RETRY_INTERVAL, RETRY_INTERVAL);
            }
            catch
            {
                // Swallow — updates must never break Revit.
            }
        }

        private static void RunInitialCheck(Action<StagedUpdate> onPending)
        {
            try
            {
                // A release verified in an earlier session is announced before any network work,
                // so it shows even when no source is reachable.
                StagedUpdate cached = LoadCachedRelease();
                if (cached != null)
                {
                    SetPendingRelease(cached);
                    NotifyPending(onPending, cached);
                }

                // Without URLs the pass stops here, but a cached release found above has already
                // been announced.
                string[] urls = LoadUpdateUrls();
                if (urls.Length == 0)
                    return;

                // Usage counts are sent only on this startup pass, never on timer ticks.
                ReportUsage(urls);
                // Passing the cached release lets the scheduled check skip re-downloading the
                // version already on disk.
                RunScheduledCheck(onPending, cached);
            }
            catch
            {
                // Swallow — updates must never break Revit.
            }
        }

        private static void RunScheduledCheck(Action<StagedUpdate> onPending, StagedUpdate cached)
        {
            try
            {
                // Re-read on every call because timer ticks can happen after the URL setting has
                // changed.
                string[] urls = LoadUpdateUrls();
                if (urls.Length == 0)
                    return;

                // Disabled checks, an active snooze or a check within CHECK_INTERVAL all end the
                // pass without touching the network.
                if (!ShouldCheckAutomatically())
                    return;

                string origin;
                StagedUpdate info = FetchFirstManifest(urls, out origin);
                // Armed even when the fetch below failed.
                SetArmed(true);

                if (info == null)
                    return;

                // Recorded only after a valid manifest, so an unreachable source leaves the
                // interval open and the next tick tries again.
                RecordCheckTime();

                if (!IsNewerVersion(info.GetVersion()))
                    return;
                // A version stored under the dismissed key (LicenseStrings.aHs()) is never
                // downloaded automatically.
                if (string.Equals(SettingsStore.Get(LicenseStrings.aHs(), LicenseStrings.cv()), info.GetVersion(), StringComparison.Ordinal))
                    return;
                if (cached != null && cached.GetVersion() == info.GetVersion())
                    return;

                StagedUpdate applied;
                lock (s_checkGate)
                {
                    // Re-checked under the lock because an explicit check may have staged this
                    // version since the tests above.
                    if (GetPendingRelease() != null && GetPendingRelease().GetVersion() == info.GetVersion())
                        return;
                    applied = DownloadRelease(info, origin);
                    if (applied == null)
                        return;
                    SetPendingRelease(applied);
                }

                // Notified outside the lock so a slow callback cannot hold up other checks waiting
                // on s_checkGate.
                NotifyPending(onPending, applied);
            }
            catch
            {
                // Swallow — updates must never break Revit.
            }
        }

        /// <summary>
        /// Non-blocking explicit check. The work runs on a background thread; a check that is
        /// already running reports "already checking" instead of starting a second one.
        /// </summary>
        public static void BeginCheckForUpdate(Action<string> onNewVersion, Action<UpdateCheckResult> onResult)
        {
            var runner = new UpdateCheckRunner();
            runner.OnNewVersion = onNewVersion;
            runner.OnResult = onResult;

            // Sets the flag to 1 only if it was 0; a non-zero previous value means another
            // explicit check is running.
            if (Interlocked.CompareExchange(ref s_checkNowActive, 1, 0) != 0)
            {
                Action<UpdateCheckResult> onResultCurrent = runner.OnResult;
                var result = new UpdateCheckResult();
                result.SetStatus(UpdateCheckStatus.AlreadyChecking);
                // This result is delivered at once on the caller's thread, unlike normal results,
                // which arrive on the worker thread.
                Complete(onResultCurrent, result);
                return;
            }

            try
            {
                new Thread(new ThreadStart(runner.Run)) { IsBackground = true }.Start();
            }
            catch
            {
                // The runner never started, so it will never clear the flag; it is cleared here so
                // later checks are not blocked forever.
                Interlocked.Exchange(ref s_checkNowActive, 0);
                Action<UpdateCheckResult> onResultCurrent = runner.OnResult;
                var result = new UpdateCheckResult();
                result.SetStatus(UpdateCheckStatus.FailedToReachManifest);
                Complete(onResultCurrent, result);
            }
        }

        /// <summary>
        /// Runs on the explicit-check thread. Unlike RunScheduledCheck it ignores the disabled
        /// flag, snooze and interval, and it also goes ahead for a dismissed version.
        /// </summary>
        private static UpdateCheckResult CheckNow(Action<string> onNewVersion)
        {
            var result = new UpdateCheckResult();
            string[] urls = LoadUpdateUrls();
            if (urls.Length == 0)
            {
                result.SetStatus(UpdateCheckStatus.DisabledNoUrls);
                return result;
            }

            string origin;
            StagedUpdate info = FetchFirstManifest(urls, out origin);
            SetArmed(true);
            if (info == null)
            {
                result.SetStatus(UpdateCheckStatus.FailedToReachManifest);
                return result;
            }

            RecordCheckTime();
            // The manifest version is reported in every later outcome, including UpToDate and
            // FailedToDownload.
            result.SetMessage(info.GetVersion());

            if (!IsNewerVersion(info.GetVersion()))
            {
                result.SetStatus(UpdateCheckStatus.UpToDate);
                return result;
            }

            // An explicit check brings back a version the user dismissed earlier.
            if (IsArmedVersion(info.GetVersion()))
            {
                try
                {
                    SettingsStore.Set(LicenseStrings.aHs(), LicenseStrings.cv());
                }
                catch
                {
                }
            }

            lock (s_checkGate)
            {
                // Falls back to a cache scan, which may delete stale folders on the way. A match
                // returns early, without the usage log or NotifyPending below.
                StagedUpdate cached = GetPendingRelease() ?? LoadCachedRelease();
                if (cached != null && cached.GetVersion() == info.GetVersion())
                {
                    SetPendingRelease(cached);
                    result.SetRelease(cached);
                    result.SetStatus(UpdateCheckStatus.UpdateReady);
                    return result;
                }

                try
                {
                    // Invoked under the lock before the download starts, so a slow callback also
                    // delays any background check waiting on the gate; its exceptions are ignored.
                    if (onNewVersion != null)
                        onNewVersion.Invoke(info.GetVersion());
                }
                catch
                {
                }

                // Can hold s_checkGate for up to the five-minute download timeout.
                StagedUpdate applied = DownloadRelease(info, origin);
                if (applied == null)
                {
                    result.SetStatus(UpdateCheckStatus.FailedToDownload);
                    return result;
                }

                SetPendingRelease(applied);
                result.SetRelease(applied);
                result.SetStatus(UpdateCheckStatus.UpdateReady);
            }

            // Reached only after a successful download, so this logs each newly staged release
            // once.
            if (result.GetRelease() != null)
                UsageLogger.LogUpdateStaged(result.GetRelease().GetVersion());

            NotifyPending(s_onPending, result.GetRelease());
            return result;
        }

        private static void Complete(Action<UpdateCheckResult> onResult, UpdateCheckResult result)
        {
            try
            {
                if (onResult != null)
                    onResult.Invoke(result);
            }
            catch
            {
                // Never let UI callback failures escape into Revit.
            }
        }

        public static DateTime? GetLastCheckUtc()
        {
            try
            {
                // Reads the same key that RecordCheckTime writes. An empty or unparseable value
                // gives null.
                string text = SettingsStore.Get(LicenseStrings.aHT(), LicenseStrings.cv());
                if (text.Length == 0)
                    return null;

                DateTime parsed;
                // AssumeUniversal together with AdjustToUniversal treats the stored text as UTC
                // and returns it with Kind Utc.
                if (!DateTime.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                    return null;

                return parsed;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Callbacks may run on the startup thread, a timer thread or an explicit-check thread; any
        /// exception they throw is discarded.
        /// </summary>
        private static void NotifyPending(Action<StagedUpdate> onPending, StagedUpdate info)
        {
            try
            {
                if (onPending != null)
                    onPending.Invoke(info);
            }
            catch
            {
            }
        }

        public static bool AreChecksDisabled()
        {
            try
            {
                // Disabled only when the stored value equals LicenseStrings.jP() ignoring case. A
                // missing value, any other value or a read error all count as enabled.
                return string.Equals(SettingsStore.Get(LicenseStrings.aHt(), LicenseStrings.cv()),
                    LicenseStrings.jP(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public static void SetChecksDisabled(bool disabled)
        {
            try
            {
                SettingsStore.Set(LicenseStrings.aHt(), disabled ? LicenseStrings.jP() : LicenseStrings.cv());
            }
            catch
            {
            }
        }

        /// <summary>Pauses automatic checks for 24 hours.</summary>
        public static void SnoozeUpdates()
        {
            try
            {
                string key = LicenseStrings.aHU();
                // Stored as UTC in the LicenseStrings.EY() format with invariant culture;
                // IsSnoozed parses it back as UTC.
                DateTime until = DateTime.UtcNow;
                until = until.AddHours(24);
                SettingsStore.Set(key, until.ToString(LicenseStrings.EY(), CultureInfo.InvariantCulture));
                // Snoozing also forgets any version recorded through SetSkipVersion.
                ClearSkipVersion();
            }
            catch
            {
            }
        }

        public static bool IsSnoozed()
        {
            try
            {
                string text = SettingsStore.Get(LicenseStrings.aHU(), LicenseStrings.cv());
                if (text.Length == 0)
                    return false;

                DateTime until;
                if (!DateTime.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out until))
                    return false;

                // The snooze ends once the current time reaches the stored instant. An unparseable
                // value counts as not snoozed.
                return DateTime.UtcNow < until;
            }
            catch
            {
                return false;
            }
        }

        private static bool ShouldCheckAutomatically()
        {
            try
            {
                if (AreChecksDisabled())
                    return false;
                if (IsSnoozed())
                    return false;

                // Compares against the time RecordCheckTime stored. Example: last check 10:00 UTC,
                // tick at 10:59 gives 59 minutes, so no check; a tick at 11:00 goes ahead.
                string text = SettingsStore.Get(LicenseStrings.aHT(), LicenseStrings.cv());
                if (text.Length == 0)
                    return true;

                DateTime lastCheck;
                if (!DateTime.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out lastCheck))
                    return true;

                return DateTime.UtcNow - lastCheck >= CHECK_INTERVAL;
            }
            catch
            {
                // On a settings error the method returns true, so a check runs.
                return true;
            }
        }

        private static void RecordCheckTime()
        {
            try
            {
                SettingsStore.Set(LicenseStrings.aHT(),
                    DateTime.UtcNow.ToString(LicenseStrings.EY(), CultureInfo.InvariantCulture));
            }
            catch
            {
            }
        }

        // Sends the collected usage counts next to the first update URL that accepts them; the
        // counts are put back when no endpoint took them.
        private static void ReportUsage(string[] urls)
        {
            Dictionary<string, int> counts = null;
            try
            {
                // When counting is off, no snapshot is taken and nothing is sent.
                if (!UsageCounters.IsEnabled())
                    return;

                var endpoints = new List<string>();
                foreach (string url in urls ?? new string[0])
                {
                    // Only URLs ending in LicenseStrings.Tg() yield an endpoint. The endpoint
                    // drops as many trailing characters as LicenseStrings.aHu() has and appends
                    // LicenseStrings.aHV().
                    if (!string.IsNullOrEmpty(url) && url.EndsWith(LicenseStrings.Tg(), StringComparison.OrdinalIgnoreCase))
                        endpoints.Add(url.Substring(0, url.Length - LicenseStrings.aHu().Length) + LicenseStrings.aHV());
                }

                if (endpoints.Count == 0)
                    return;

                // The snapshot is taken only once an endpoint exists. From here, a non-null counts
                // means "not yet delivered", which the finally block relies on.
                counts = UsageCounters.TakeSnapshot();
                if (counts == null || counts.Count == 0)
                    return;

                var json = new StringBuilder();
                // The JSON body is built by hand; EscapeJson handles quotes, backslashes and
                // control characters in each string.
                json.Append(LicenseStrings.Tc()).Append(EscapeJson(ReadRegistryValue())).Append(LicenseStrings.Tj());
                json.Append(LicenseStrings.aHv()).Append(EscapeJson(GetCurrentVersion())).Append(LicenseStrings.Tj());
                json.Append(LicenseStrings.aHW());
                bool first = true;
                foreach (KeyValuePair<string, int> pair in counts)
                {
                    if (!first)
                        json.Append(',');
                    // Values are integers and are written unquoted.
                    json.Append('"').Append(EscapeJson(pair.Key)).Append(LicenseStrings.aHw()).Append(pair.Value);
                    first = false;
                }
                json.Append(LicenseStrings.aHX());
                string body = json.ToString();

                foreach (string endpoint in endpoints)
                {
                    try
                    {
                        // The first endpoint whose request and response complete without an
                        // exception takes the counts; clearing counts stops the finally block from
                        // restoring them.
                        PostJson(endpoint, body, TIMEOUT_VERSION_MS);
                        counts = null;
                        break;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Runs when every endpoint failed or building the body threw, so no counts are
                // lost.
                if (counts != null)
                    UsageCounters.Restore(counts);
            }
        }

        public static string ReadRegistryValue()
        {
            try
            {
                // Opens the 64-bit registry view explicitly, so a 32-bit process reads the same
                // key as a 64-bit one. A missing key, a non-string value or an error gives
                // LicenseStrings.cv().
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(LicenseStrings.OQ()))
                {
                    return key?.GetValue(LicenseStrings.Oq()) as string ?? LicenseStrings.cv();
                }
            }
            catch
            {
                return LicenseStrings.cv();
            }
        }

        private static string EscapeJson(string text)
        {
            if (string.IsNullOrEmpty(text))
                return LicenseStrings.cv();

            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // Quotes and backslashes get a backslash. Characters below space are replaced by a
                // space rather than escaped, so "a\"b" followed by a newline becomes a\"b plus a
                // space. All other characters pass through and are UTF-8 encoded later.
                if (c == '"' || c == '\\')
                    sb.Append('\\').Append(c);
                else if (c < ' ')
                    sb.Append(' ');
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        private static void PostJson(string url, string body, int timeoutMs)
        {
            HttpWebRequest request = CreateRequest(url, timeoutMs);
            // Overrides the default method CreateRequest set.
            request.Method = LicenseStrings.Tm();
            request.ContentType = LicenseStrings.TQ();
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            // Must be set before GetRequestStream opens the body stream.
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            // GetResponse throws for error status codes, so ReportUsage counts those as failed
            // posts; the response body is ignored.
            using (request.GetResponse())
            {
            }
        }

        private static string AppendQueryParams(string url)
        {
            try
            {
                // Only URLs ending in LicenseStrings.Tg() get the registry value and the current
                // version appended, both URL-escaped; other URLs are returned unchanged.
                if (!url.EndsWith(LicenseStrings.Tg(), StringComparison.OrdinalIgnoreCase))
                    return url;
                return url + LicenseStrings.Ts()
                    + Uri.EscapeDataString(ReadRegistryValue())
                    + LicenseStrings.TT() + Uri.EscapeDataString(GetCurrentVersion());
            }
            catch
            {
                return url;
            }
        }

        private static StagedUpdate FetchFirstManifest(string[] urls, out string origin)
        {
            // Origin is set to the base URL without the added query, because DownloadRelease
            // resolves the installer relative to it.
            origin = LicenseStrings.cv();
            if (urls == null)
                return null;

            // Sources are tried in list order. Once one returns a valid manifest, the sources
            // after it are not contacted.
            foreach (var baseUrl in urls)
            {
                if (string.IsNullOrEmpty(baseUrl))
                    continue;
                var info = FetchManifest(AppendQueryParams(baseUrl));
                if (info != null)
                {
                    origin = baseUrl;
                    return info;
                }
            }

            return null;
        }

        private static StagedUpdate FetchManifest(string url)
        {
            try
            {
                // Timeouts, error statuses and parse failures all end as null here.
                return ParseManifest(DownloadString(url, TIMEOUT_VERSION_MS));
            }
            catch
            {
                return null; // Network failure is not an error worth surfacing — be silent.
            }
        }

        // Parses a manifest body; returns null on anything that would make it unsafe to act on
        // (bad version, missing installer name, malformed checksum).
        internal static StagedUpdate ParseManifest(string text)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text))
                    return null;

                Dictionary<string, string> d = ManifestParser.Parse(text);
                if (d == null)
                    return null;

                string schema = GetOrEmpty(d, LicenseStrings.EV());
                // The schema key is optional; when present it must equal LicenseStrings.Ty()
                // exactly, or the whole manifest is rejected.
                if (schema.Length > 0 && schema != LicenseStrings.Ty())
                    return null;

                var info = new StagedUpdate();
                info.SetVersion(GetOrEmpty(d, LicenseStrings.EW()));
                info.SetInstallerName(GetOrEmpty(d, LicenseStrings.aHx()));
                // Lowercased on entry, and both later hash comparisons also ignore case.
                info.SetSha256(GetOrEmpty(d, LicenseStrings.aHY()).ToLowerInvariant());
                info.SetUrl(GetOrEmpty(d, LicenseStrings.aHy()));
                info.SetNotes(GetOrEmpty(d, LicenseStrings.aHZ()));
                // Mandatory only when the value equals LicenseStrings.ahA() ignoring case; a
                // missing value means not mandatory.
                info.SetMandatory(string.Equals(GetOrEmpty(d, LicenseStrings.aHz()), LicenseStrings.ahA(), StringComparison.OrdinalIgnoreCase));
                long sz;
                // A missing or non-numeric size leaves sz at 0, and DownloadRelease then skips the
                // size check.
                long.TryParse(GetOrEmpty(d, LicenseStrings.aha()), NumberStyles.Integer, CultureInfo.InvariantCulture, out sz);
                info.SetSize(sz);

                // A SHA-256 digest is 32 bytes, written as 64 hex characters, so any other length
                // is rejected.
                if (info.GetVersion().Length == 0 || info.GetInstallerName().Length == 0 || info.GetSha256().Length != 64)
                    return null;

                // The version must parse as System.Version after labels are stripped. For example,
                // "2.1.0-beta" passes as "2.1.0", while "v2" fails.
                if (!IsVersionString(info.GetVersion()))
                    return null;

                return info;
            }
            catch
            {
                return null;
            }
        }

        private static string GetOrEmpty(Dictionary<string, string> d, string key)
        {
            string v;
            // A key present with a null value is treated the same as a missing key.
            if (!d.TryGetValue(key, out v) || v == null)
                return LicenseStrings.cv();
            return v;
        }

        /// <summary>
        /// Downloads the installer from the manifest's directory into the version's cache folder
        /// and keeps it only when size and SHA-256 match the manifest.
        /// </summary>
        private static StagedUpdate DownloadRelease(StagedUpdate info, string origin)
        {
            string releaseDir = null;
            try
            {
                string installerName = info.GetInstallerName();
                // The installer name must be a bare file name. Separators, colons and
                // LicenseStrings.PT() are rejected, so the name can only replace the last URL
                // segment and becomes no path on disk.
                if (installerName.IndexOf('/') >= 0 || installerName.IndexOf('\\') >= 0
                    || installerName.IndexOf(':') >= 0 || installerName.Contains(LicenseStrings.PT()))
                    return null;

                // Replaces the last path segment of the origin with the installer name and drops
                // the query. Example: an origin path "/rel/manifest.json?x=1" with name
                // "Setup.exe" becomes "/rel/Setup.exe" on the same host.
                var uri = new UriBuilder(new Uri(origin));
                string path = uri.Path;
                int slash = path.LastIndexOf('/');
                uri.Path = (slash >= 0 ? path.Substring(0, slash + 1) : LicenseStrings.GJ()) + installerName;
                uri.Query = LicenseStrings.cv();
                string installerUrl = uri.Uri.ToString();

                // Null when the version does not name a folder directly inside the cache.
                releaseDir = GetReleaseDirectory(info.GetVersion());
                if (releaseDir == null)
                    return null;
                // Wipes any earlier partial download so the folder holds only this attempt.
                DeleteDirectory(releaseDir);
                Directory.CreateDirectory(releaseDir);
                // Saved under the fixed name LicenseStrings.ahB() rather than the manifest name;
                // LoadCachedRelease looks for this same name.
                string installerFile = Path.Combine(releaseDir, LicenseStrings.ahB());
                DownloadFile(installerUrl, installerFile, TIMEOUT_DOWNLOAD_MS);

                var fileInfo = new FileInfo(installerFile);
                if (!fileInfo.Exists)
                {
                    DeleteDirectory(releaseDir);
                    return null;
                }

                // The size check applies only when the manifest gave a positive size.
                if (info.GetSize() > 0L && fileInfo.Length != info.GetSize())
                {
                    DeleteDirectory(releaseDir);
                    return null;
                }

                if (!string.Equals(ComputeSha256(installerFile), info.GetSha256(), StringComparison.OrdinalIgnoreCase))
                {
                    DeleteDirectory(releaseDir);
                    return null;
                }

                // The manifest object itself becomes the staged release, now carrying its local
                // path.
                info.SetLocalPath(installerFile);
                // Written last, so a folder without metadata is an unfinished download, and
                // LoadCachedRelease deletes it. A failed write is swallowed, leaving the release
                // pending in memory only.
                WriteMetadata(releaseDir, info);
                return info;
            }
            catch
            {
                // releaseDir may still be null here; DeleteDirectory ignores null.
                DeleteDirectory(releaseDir);
                return null;
            }
        }

        private static string GetCacheDirectory()
        {
            // Cache root under LocalApplicationData, with the two segments LicenseStrings.d() and
            // LicenseStrings.ahb().
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                LicenseStrings.d(), LicenseStrings.ahb());
        }

        // The version's folder directly inside the cache folder; null when the version
        // does not name such a folder.
        private static string GetReleaseDirectory(string version)
        {
            if (string.IsNullOrEmpty(version))
                return null;
            // Both sides are fully normalized, and the trailing separator is trimmed so the parent
            // comparison matches. For example, "1.2.0" gives cache\1.2.0 and is accepted. "..\x"
            // resolves outside the cache and "a\b" has parent cache\a, so both give null.
            string cacheDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(GetCacheDirectory()));
            string dir = Path.GetFullPath(Path.Combine(cacheDir, version));
            if (!string.Equals(Path.GetDirectoryName(dir), cacheDir, StringComparison.OrdinalIgnoreCase))
                return null;
            return dir;
        }

        private static void WriteMetadata(string releaseDir, StagedUpdate info)
        {
            try
            {
                // One key=value line per field; LoadCachedRelease splits each line at its first
                // '='. Installer name and mandatory flag are not stored.
                var sb = new StringBuilder();
                sb.Append(LicenseStrings.ahC()).AppendLine(info.GetVersion());
                sb.Append(LicenseStrings.ahc()).AppendLine(info.GetSha256());
                sb.Append(LicenseStrings.ahD()).AppendLine(info.GetSize().ToString(CultureInfo.InvariantCulture));
                sb.Append(LicenseStrings.ahd()).AppendLine(info.GetNotes());
                // Two string replacements are applied to the URL before writing. LoadCachedRelease
                // maps LicenseStrings.ahe() back to LicenseStrings.ij() only.
                sb.Append(LicenseStrings.ahE()).AppendLine((info.GetUrl() ?? LicenseStrings.cv())
                    .Replace(LicenseStrings.iJ(), LicenseStrings.gl())
                    .Replace(LicenseStrings.ij(), LicenseStrings.ahe()));
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(Path.Combine(releaseDir, LicenseStrings.ahF()), sb.ToString(), new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        // Returns the newest verified release in the cache; stale, dismissed or corrupt
        // folders are removed along the way.
        private static StagedUpdate LoadCachedRelease()
        {
            try
            {
                if (!Directory.Exists(GetCacheDirectory()))
                    return null;

                StagedUpdate best = null;
                // Each subfolder is handled on its own; an exception in one is swallowed and the
                // scan continues.
                foreach (string sub in Directory.GetDirectories(GetCacheDirectory()))
                {
                    try
                    {
                        string installerFile = Path.Combine(sub, LicenseStrings.ahB());
                        string metadataFile = Path.Combine(sub, LicenseStrings.ahF());
                        // Both the installer and its metadata must be present, otherwise the
                        // folder is deleted.
                        if (!File.Exists(installerFile) || !File.Exists(metadataFile))
                        {
                            DeleteDirectory(sub);
                            continue;
                        }

                        var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var line in File.ReadAllLines(metadataFile))
                        {
                            // eq > 0 skips lines with an empty key. Keys ignore case, and a later
                            // duplicate line overwrites an earlier one.
                            int eq = line.IndexOf('=');
                            if (eq > 0)
                                meta[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                        }

                        string version = meta.TryGetValue(LicenseStrings.EW(), out var v) ? v : LicenseStrings.cv();
                        string sha = meta.TryGetValue(LicenseStrings.aHY(), out var s) ? s : LicenseStrings.cv();
                        if (!IsVersionString(version) || sha.Length != 64)
                        {
                            DeleteDirectory(sub);
                            continue;
                        }

                        // A version not newer than the running one is already installed or older,
                        // so its folder is deleted.
                        if (!IsNewerVersion(version))
                        {
                            DeleteDirectory(sub);
                            continue;
                        }

                        // A dismissed version's folder is deleted even though its download is
                        // intact.
                        if (string.Equals(SettingsStore.Get(LicenseStrings.aHs(), LicenseStrings.cv()), version, StringComparison.Ordinal))
                        {
                            DeleteDirectory(sub);
                            continue;
                        }

                        // The hash is re-verified on every load, which reads each installer in
                        // full; a changed or truncated file is removed.
                        if (!string.Equals(ComputeSha256(installerFile), sha, StringComparison.OrdinalIgnoreCase))
                        {
                            DeleteDirectory(sub);
                            continue;
                        }

                        // Size and installer name are not restored from disk, so they stay at
                        // their defaults on a cached release.
                        var candidate = new StagedUpdate();
                        candidate.SetVersion(version);
                        candidate.SetSha256(sha);
                        candidate.SetLocalPath(installerFile);
                        candidate.SetNotes(meta.TryGetValue(LicenseStrings.aHZ(), out var no) ? no : LicenseStrings.cv());
                        candidate.SetUrl((meta.TryGetValue(LicenseStrings.aHy(), out var u) ? u : LicenseStrings.cv())
                            .Replace(LicenseStrings.ahe(), LicenseStrings.ij()));

                        // Keeps the highest version, e.g. valid folders 2.0.0 and 2.1.0 give
                        // 2.1.0. Lower valid folders stay on disk.
                        if (best == null || CompareVersions(candidate.GetVersion(), best.GetVersion()) > 0)
                            best = candidate;
                    }
                    catch
                    {
                    }
                }

                return best;
            }
            catch
            {
                return null;
            }
        }

        public static void SetSkipVersion(string version)
        {
            try
            {
                // Null is stored as LicenseStrings.cv().
                SettingsStore.Set(LicenseStrings.ahf(), version ?? LicenseStrings.cv());
            }
            catch
            {
            }
        }

        public static void ClearSkipVersion()
        {
            try
            {
                SettingsStore.Set(LicenseStrings.ahf(), LicenseStrings.cv());
            }
            catch
            {
            }
        }

        public static bool IsSkippedVersion(string version)
        {
            try
            {
                // Exact ordinal match, so "2.1" and "2.1.0" count as different versions.
                return string.Equals(SettingsStore.Get(LicenseStrings.ahf(), LicenseStrings.cv()),
                    version ?? LicenseStrings.cv(), StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsArmedVersion(string version)
        {
            try
            {
                if (string.IsNullOrEmpty(version))
                    return false;
                // Reads the same key (LicenseStrings.aHs()) that DismissVersion writes and that
                // the automatic checks treat as dismissed.
                return string.Equals(SettingsStore.Get(LicenseStrings.aHs(), LicenseStrings.cv()), version, StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Records that the user does not want this version and removes its cached download.
        /// </summary>
        public static void DismissVersion(string version)
        {
            try
            {
                // Recording a dismissal also clears any version recorded through SetSkipVersion.
                SettingsStore.Set(LicenseStrings.aHs(), version ?? LicenseStrings.cv());
                ClearSkipVersion();
                if (!string.IsNullOrEmpty(version))
                {
                    // The folder path is confined through GetReleaseDirectory before anything is
                    // deleted.
                    string releaseDir = GetReleaseDirectory(version);
                    if (releaseDir != null)
                        DeleteDirectory(releaseDir);
                }
                // The in-memory release is dropped only when it is the dismissed version; the
                // compare is ordinal.
                if (GetPendingRelease() != null && GetPendingRelease().GetVersion() == version)
                    SetPendingRelease(null);
            }
            catch
            {
            }
        }

        public static string GetUpdaterPath()
        {
            // A fixed location under LocalApplicationData; LaunchUpdater checks that the file
            // exists before starting it.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                LicenseStrings.d(), LicenseStrings.ahG(), LicenseStrings.ahg());
        }

        /// <summary>
        /// Starts the updater for the pending release when that version was chosen by the user.
        /// </summary>
        public static bool LaunchUpdater()
        {
            try
            {
                // The cache fallback re-verifies hashes, so a release loaded after a restart is
                // checked again before launch.
                StagedUpdate pending = GetPendingRelease() ?? LoadCachedRelease();
                if (pending == null)
                    return false;
                // Nothing is launched unless the pending version equals the one recorded through
                // SetSkipVersion.
                if (!IsSkippedVersion(pending.GetVersion()))
                    return false;

                string updaterPath = GetUpdaterPath();
                // Both the updater executable and the downloaded installer must still be on disk.
                if (!File.Exists(updaterPath) || !File.Exists(pending.GetLocalPath()))
                    return false;

                // Starts the updater directly with no window and without waiting. The argument is
                // the installer path between LicenseStrings.ahH() and LicenseStrings.jB().
                Process.Start(new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = LicenseStrings.ahH() + pending.GetLocalPath() + LicenseStrings.jB(),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(updaterPath) ?? LicenseStrings.cv()
                });
                // Cleared after a successful start, so a later launch needs the version recorded
                // again.
                ClearSkipVersion();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsNewerVersion(string version)
        {
            try
            {
                // Labels are ignored. "2.0.0-rc1" against a current "1.9.5+abc" compares 2.0.0
                // with 1.9.5 and is newer, while "2.0.0-rc1" against "2.0.0" is equal and so not
                // newer.
                return CompareVersions(version, GetCurrentVersion()) > 0;
            }
            catch
            {
                return false;
            }
        }

        private static int CompareVersions(string a, string b)
        {
            Version va, vb;
            // If either side fails to parse, the two are treated as equal, so IsNewerVersion
            // reports false.
            if (!Version.TryParse(StripLabels(a), out va))
                return 0;
            if (!Version.TryParse(StripLabels(b), out vb))
                return 0;
            // System.Version treats a missing component as lower than zero, so "2.0" sorts below
            // "2.0.0".
            return va.CompareTo(vb);
        }

        private static string StripLabels(string v)
        {
            v = (v ?? LicenseStrings.cv()).Trim();
            // Cuts at the first '+' or '-' after the first character, so " 1.4.2-beta+7 " becomes
            // "1.4.2". A leading '-' is kept, and the string then fails to parse.
            int idx = v.IndexOfAny(new[] { '+', '-' });
            if (idx > 0)
                v = v.Substring(0, idx);
            return v;
        }

        private static bool IsVersionString(string v)
        {
            v = StripLabels(v);
            if (v.Length == 0)
                return false;
            Version parsed;
            // System.Version needs two to four numeric parts, so a single number such as "3" is
            // rejected.
            return Version.TryParse(v, out parsed);
        }

        private static HttpWebRequest CreateRequest(string url, int timeoutMs)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            // Default method is LicenseStrings.TU(); PostJson replaces it.
            request.Method = LicenseStrings.TU();
            // Timeout bounds GetResponse and GetRequestStream, while ReadWriteTimeout bounds each
            // individual stream read or write, not the whole transfer.
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            // The user agent is LicenseStrings.Tq() followed by the running version.
            request.UserAgent = LicenseStrings.Tq() + GetCurrentVersion();
            request.AllowAutoRedirect = true;
            try
            {
                // Uses the system proxy with the signed-in user's network credentials. A failure
                // here leaves the request's existing proxy setting as it was.
                request.Proxy = WebRequest.DefaultWebProxy;
                if (request.Proxy != null)
                    request.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            catch
            {
            }
            return request;
        }

        private static string DownloadString(string url, int timeoutMs)
        {
            HttpWebRequest request = CreateRequest(url, timeoutMs);
            // Sends LicenseStrings.ahh() as the Cache-Control header on manifest requests only.
            request.Headers[HttpRequestHeader.CacheControl] = LicenseStrings.ahh();
            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                // A null stream yields a null body, which ParseManifest rejects.
                if (stream == null)
                    return null;
                // The body is decoded as UTF-8 whatever charset the response declares.
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static void DownloadFile(string url, string targetPath, int timeoutMs)
        {
            // FileMode.Create truncates any existing file. The file is opened before the
            // null-stream test, so that case leaves an empty file, which then fails the hash
            // check.
            using (var response = (HttpWebResponse)CreateRequest(url, timeoutMs).GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (var file = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                if (stream == null)
                    return;
                byte[] buffer = new byte[81920];
                int read;
                // Copies chunk by chunk until Read returns 0; error statuses have already thrown
                // from GetResponse.
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    file.Write(buffer, 0, read);
            }
        }

        private static string ComputeSha256(string path)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] hash = sha.ComputeHash(stream);
                    var sb = new StringBuilder(hash.Length * 2);
                    foreach (byte b in hash)
                        sb.Append(b.ToString(LicenseStrings.Oj(), CultureInfo.InvariantCulture));
                    return sb.ToString();
                }
            }
            catch
            {
                return LicenseStrings.cv();
            }
        }

        private static void DeleteDirectory(string path)
        {
            try
            {
                // Deletes recursively. A locked file makes the delete fail silently, so the folder
                // may remain.
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Carries the background callback to the startup thread and the timer, whose delegates
        /// cannot take it as a parameter.
        /// </summary>
        private sealed class BackgroundCheckRunner
        {
            public Action<StagedUpdate> OnReady;

            internal void Run()
            {
                UpdateManager.RunInitialCheck(OnReady);
            }

            internal void RunTimerTick(object state)
            {
                // Passes the in-memory pending release as the cached one, so a tick never
                // re-downloads it; ticks do not rescan the disk cache.
                UpdateManager.RunScheduledCheck(OnReady, UpdateManager.GetPendingRelease());
            }
        }

        /// <summary>
        /// Carries both explicit-check callbacks onto the worker thread.
        /// </summary>
        private sealed class UpdateCheckRunner
        {
            public Action<string> OnNewVersion;
            public Action<UpdateCheckResult> OnResult;

            internal void Run()
            {
                UpdateCheckResult result;
                try
                {
                    // Any exception that escapes CheckNow is reported as FailedToReachManifest.
                    result = UpdateManager.CheckNow(OnNewVersion);
                }
                catch
                {
                    result = new UpdateCheckResult();
                    result.SetStatus(UpdateCheckStatus.FailedToReachManifest);
                }
                finally
                {
                    // Cleared before the result callback runs, so that callback can start a new
                    // check without getting AlreadyChecking.
                    Interlocked.Exchange(ref UpdateManager.s_checkNowActive, 0);
                }

                // Runs on the worker thread, so UI code must marshal to its own thread.
                UpdateManager.Complete(OnResult, result);
            }
        }
    }

    /// <summary>
    /// Mutable outcome that CheckNow fills in step by step: a status, the manifest version as the
    /// message, and the staged release when one is ready.
    /// </summary>
    public class UpdateCheckResult
    {
        private UpdateCheckStatus _status;
        private StagedUpdate _release;
        /// <summary>
        /// Stays at LicenseStrings.cv() when no manifest was read, as with DisabledNoUrls or
        /// FailedToReachManifest.
        /// </summary>
        private string _message = LicenseStrings.cv();

        public UpdateCheckStatus GetStatus()
        {
            return _status;
        }

        public void SetStatus(UpdateCheckStatus status)
        {
            _status = status;
        }

        public string GetMessage()
        {
            return _message;
        }

        public void SetMessage(string message)
        {
            _message = message;
        }

        public StagedUpdate GetRelease()
        {
            return _release;
        }

        public void SetRelease(StagedUpdate release)
        {
            _release = release;
        }
    }
}
