/*
 * Keeps a per-user device id and licence seat in UserSettings and exchanges one-word answers with
 * a licence server. Ask is the only network path: VerifyAsync, NotifyAccessRequest and
 * EnrolWithCode call it, then store or report its verdict. Each Ask also resets and sets the
 * shared serverReached flag, which EnrolWithCode and CouldReachServer read afterwards. SyncRoot
 * guards the subscriber list, and VerifyAsync notifies every subscriber after each verdict.
 */
namespace Alignment
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// This machine's device id and the seat the licence server gave it. The id, the stored
    /// status, the seat and the last access request are kept in UserSettings. The server's address
    /// is the setting LicenseServerKey; with none set the server counts as unreachable. Only the
    /// server's answer "granted" gives a seat; "revoked" takes it away; anything else is a refusal.
    /// </summary>
    public static class DeviceIdentity
    {
        public const string LicenseServerKey = "licenseServer";
        private const string DeviceIdKey = "deviceId";
        private const string StatusKey = "seatStatus";
        private const string SeatKey = "seatCode";
        private const string AccessRequestKey = "accessRequestUtc";
        private const string ActiveStatus = "active";

        /// <summary>
        /// Guards Subscribers and the create-once step in GetDeviceId, so two threads cannot each
        /// make and store a different id.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static readonly List<Action<ChangeKind>> Subscribers = new List<Action<ChangeKind>>();
        /// <summary>
        /// Written by every Ask and read without the lock, so with overlapping calls it reflects
        /// whichever call finished last.
        /// </summary>
        private static bool serverReached;

        /// <summary>A random id made once for this machine and user, then kept: 4 groups of 4 hex digits.</summary>
        public static string GetDeviceId()
        {
            lock (SyncRoot)
            {
                string id = UserSettings.GetValue(DeviceIdKey);
                // Any non-empty stored id is returned unchanged, so a new id is made only on the
                // first call.
                if (id.Length > 0) return id;
                // The new Guid makes every generated id random; the machine name is only mixed
                // into the hash.
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Guid.NewGuid().ToString("N")));
                string hex = Convert.ToHexString(hash, 0, 8);
                // The first 8 hash bytes give 16 uppercase hex characters, split four by four,
                // e.g. "A1B2C3D4E5F60718" becomes "A1B2-C3D4-E5F6-0718".
                id = string.Join("-", hex.Substring(0, 4), hex.Substring(4, 4), hex.Substring(8, 4), hex.Substring(12, 4));
                UserSettings.SetValue(DeviceIdKey, id);
                return id;
            }
        }

        public static string GetStatus() => UserSettings.GetValue(StatusKey);

        /// <summary>
        /// Any non-empty stored status counts here, not only "active".
        /// </summary>
        public static bool HasSubscription() => GetStatus().Length > 0;

        public static bool SeatIsBound() => UserSettings.GetValue(SeatKey).Length > 0;

        public static bool IsRegistered() => SeatIsBound() && GetStatus() == ActiveStatus;

        public static bool CouldReachServer() => serverReached;

        public static DateTime? LastAccessRequest()
        {
            // RoundtripKind keeps the UTC kind written by the "o" format in NoteAccessRequest; an
            // empty or malformed value gives null.
            return DateTime.TryParse(UserSettings.GetValue(AccessRequestKey), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime asked)
                ? asked
                : (DateTime?)null;
        }

        public static void NoteAccessRequest(DateTime utc) => UserSettings.SetValue(AccessRequestKey, utc.ToString("o", CultureInfo.InvariantCulture));

        public static void SubscribeChanges(Action<ChangeKind> handler)
        {
            if (handler == null) return;
            // Handlers are never removed, and one added twice is called twice.
            lock (SyncRoot) Subscribers.Add(handler);
        }

        /// <summary>Asks the server about this device on a background thread, then tells the caller and every subscriber.</summary>
        public static void VerifyAsync(Action<ChangeKind> onVerdict)
        {
            var thread = new Thread(() =>
            {
                // Ask blocks for up to ten seconds, which is why this runs on its own thread;
                // callbacks also run on this thread.
                ChangeKind verdict = Ask("verify", new Dictionary<string, string>());
                // A Failed verdict, including an unreachable server, changes nothing, so an
                // offline device keeps its stored seat and status.
                if (verdict == ChangeKind.Revoked)
                {
                    UserSettings.SetValue(SeatKey, "");
                    UserSettings.SetValue(StatusKey, "");
                }
                else if (verdict == ChangeKind.Succeeded)
                {
                    // Success only marks the status active; the seat code stays as it was.
                    UserSettings.SetValue(StatusKey, ActiveStatus);
                }

                // Swallowing callback exceptions keeps one failing handler from stopping the rest
                // or ending the thread.
                try { onVerdict?.Invoke(verdict); } catch { }
                Action<ChangeKind>[] handlers;
                // Iterating a copy lets handlers subscribe during notification without altering
                // the list being enumerated.
                lock (SyncRoot) handlers = Subscribers.ToArray();
                foreach (var handler in handlers)
                {
                    try { handler(verdict); } catch { }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public static bool NotifyAccessRequest(string tool, string name, string phone, string email)
        {
            return Ask("request", new Dictionary<string, string> { ["tool"] = tool, ["name"] = name, ["phone"] = phone, ["email"] = email }) == ChangeKind.Succeeded;
        }

        public static bool EnrolWithCode(string code, string name, out string why)
        {
            why = "";
            if (string.IsNullOrWhiteSpace(code))
            {
                why = "Enter the code support sent for this Device ID.";
                return false;
            }

            if (Ask("enrol", new Dictionary<string, string> { ["code"] = code.Trim(), ["name"] = name }) != ChangeKind.Succeeded)
            {
                // serverReached separates an answer other than "granted" from no answer at all: no
                // address, timeout or error.
                why = serverReached ? "The server did not accept this code." : "Could not reach the server.";
                return false;
            }

            // The trimmed code is stored as the seat, matching what was sent.
            UserSettings.SetValue(SeatKey, code.Trim());
            UserSettings.SetValue(StatusKey, ActiveStatus);
            return true;
        }

        /// <summary>Posts the action with the device id to the configured server and reads its one-word answer.</summary>
        private static ChangeKind Ask(string action, Dictionary<string, string> fields)
        {
            string server = UserSettings.GetValue(LicenseServerKey);
            // Reset first, so a success left over from an earlier call cannot survive this one.
            serverReached = false;
            if (server.Length == 0) return ChangeKind.Failed;
            try
            {
                // These keys overwrite any caller fields with the same names.
                fields["action"] = action;
                fields["device"] = GetDeviceId();
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                using (var content = new FormUrlEncodedContent(fields))
                {
                    // The body is read whatever the HTTP status, so an error page is just an
                    // unmatched answer; matching is exact and case-sensitive.
                    string answer = client.PostAsync(server, content).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult().Trim();
                    serverReached = true;
                    if (answer == "granted") return ChangeKind.Succeeded;
                    return answer == "revoked" ? ChangeKind.Revoked : ChangeKind.Failed;
                }
            }
            catch
            {
                return ChangeKind.Failed;
            }
        }
    }
}
