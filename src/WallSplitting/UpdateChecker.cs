/*
 * Offers an available update to the user at most once per process, and only when the cached update
 * passes every gate in GetUpdateState. The static offered flag is shared by all callers. It is
 * read once without a lock, then read again and set under SyncRoot, so only one caller goes on to
 * show the offer.
 */
using System;
using System.Text;
using App.Resources;

namespace WallSplitting
{
    public static class UpdateChecker
    {
        private static readonly object SyncRoot = new object();
        private static bool offered;

        /// <summary>
        /// All exceptions are swallowed. source is split into spaced words before it is passed to
        /// the update window.
        /// </summary>
        public static void CheckForUpdates(string source)
        {
            try
            {
                if (offered) return;

                var update = UpdateManager.CachedUpdate;
                if (update == null) return;

                // Only the Current state leads to an offer; every other state returns.
                if (GetUpdateState(update, offered) != UpdateState.Current) return;

                lock (SyncRoot)
                {
                    if (offered) return;
                    offered = true;
                }

                string version = update.Version;

                PELBEZA.UI.UpdateWindow.Offer(SplitCamelCase(source));

                // After the offer, an armed version is shown in the status text. Otherwise the
                // status is reset, but only if the cached update has gone.
                if (UpdateManager.IsArmed(version))
                {
                    PELBEZA.App.SetStatusText(version);
                }
                else if (UpdateManager.CachedUpdate == null)
                {
                    PELBEZA.App.ResetStatusText();
                }
            }
            catch { }
        }

        internal enum UpdateState
        {
            Current,
            Forced,
            Missing,
            Expired,
            Available,
            Blocked,
            Restricted,
        }

        /// <summary>
        /// The gates are checked in order and the first hit wins; for example, a version that is
        /// both armed and skipped yields Available.
        /// </summary>
        internal static UpdateState GetUpdateState(UpdateInfo info, bool alreadyOffered)
        {
            if (alreadyOffered) return UpdateState.Forced;
            if (info == null || string.IsNullOrEmpty(info.Version)) return UpdateState.Missing;
            if (UpdateManager.ChecksDisabled) return UpdateState.Expired;
            if (UpdateManager.IsArmed(info.Version)) return UpdateState.Available;
            if (UpdateManager.IsSkipped(info.Version)) return UpdateState.Blocked;
            if (UpdateManager.IsSnoozed()) return UpdateState.Restricted;
            return UpdateState.Current;
        }

        internal static string SplitCamelCase(string text)
        {
            if (string.IsNullOrEmpty(text)) return StringTable.GetString303();
            var cleaned = text.Replace(StringTable.GetString3212(), StringTable.GetString303());
            var builder = new StringBuilder(cleaned.Length + 6);
            for (int index = 0; index < cleaned.Length; index++)
            {
                char current = cleaned[index];
                // A space goes before an uppercase letter only when the previous character is not
                // uppercase. So "roomStamp" becomes "room Stamp", while a run of capitals such as
                // "ABC" stays joined.
                if (index > 0 && char.IsUpper(current) && !char.IsUpper(cleaned[index - 1]))
                {
                    builder.Append(' ');
                }
                builder.Append(current);
            }
            return builder.ToString();
        }
    }
}
