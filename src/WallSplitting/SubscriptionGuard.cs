/*
 * Keeps a process-wide, lock-guarded set of registered tool keys and a bypass flag, and gates tool
 * use on them. RequireSubscription builds a key from the tool name and returns false at once when
 * that key is not registered. For a registered key it shows the subscription window, in a state
 * chosen from the device's subscription status. Register and EnableBypass change what later
 * IsRegistered calls report, and Reset clears both.
 */
using System;
using System.Collections.Generic;
using App.Resources;

namespace WallSplitting
{
    public static class SubscriptionGuard
    {
        /// <summary>
        /// Register, Reset, EnableBypass and IsRegistered all take this lock before touching the
        /// set or the flag.
        /// </summary>
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Keys compare case-insensitively, so "ToolA" and "toola" register only once.
        /// </summary>
        private static readonly HashSet<string> registeredTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static bool IsBypassed { get; private set; }

        /// <summary>
        /// Null or empty keys are ignored, and adding a key that is already present changes
        /// nothing.
        /// </summary>
        public static void Register(string toolKey)
        {
            if (string.IsNullOrEmpty(toolKey))
            {
                return;
            }

            lock (SubscriptionGuard.syncRoot)
            {
                SubscriptionGuard.registeredTools.Add(toolKey);
            }
        }

        public static void Reset()
        {
            lock (SubscriptionGuard.syncRoot)
            {
                SubscriptionGuard.registeredTools.Clear();
                SubscriptionGuard.IsBypassed = false;
            }
        }

        public static void EnableBypass()
        {
            lock (SubscriptionGuard.syncRoot)
            {
                SubscriptionGuard.IsBypassed = true;
            }
        }

        /// <summary>
        /// While bypass is on, this returns true for any key, including null.
        /// </summary>
        public static bool IsRegistered(string toolKey)
        {
            lock (SubscriptionGuard.syncRoot)
            {
                return SubscriptionGuard.IsBypassed || (toolKey != null && SubscriptionGuard.registeredTools.Contains(toolKey));
            }
        }

        public static bool RequireSubscription(string toolName)
        {
            // Removes a table substring from the name and adds a table prefix to form the registry
            // key, which is also passed to the window.
            string text = (toolName ?? StringTable.Fallback()).Replace(StringTable.GetString3212(), StringTable.Fallback());
            string text2 = StringTable.GetString3213() + text;
            if (!SubscriptionGuard.IsRegistered(text2))
            {
                return false;
            }

            // If showing the window throws, the exception is swallowed and flag stays false, so
            // the method returns true.
            bool flag = false;
            try
            {
                string tool = SubscriptionGuard.SplitWords(text);
                if (SubscriptionGuard.IsBypassed)
                {
                    // Under bypass the state is Expired when the device has no subscription or its
                    // status equals a table value, and NotActivated otherwise.
                    PELBEZA.UI.SubscriptionState state;
                    if (!global::Alignment.DeviceIdentity.HasSubscription())
                    {
                        state = PELBEZA.UI.SubscriptionState.Expired;
                    }
                    else if (global::Alignment.DeviceIdentity.GetStatus() == StringTable.CachedString2013())
                    {
                        state = PELBEZA.UI.SubscriptionState.Expired;
                    }
                    else
                    {
                        state = PELBEZA.UI.SubscriptionState.NotActivated;
                    }
                    flag = PELBEZA.UI.SubscriptionWindow.Show(state, tool, null, global::Alignment.DeviceIdentity.GetDeviceId(), text2);
                }
                else
                {
                    flag = PELBEZA.UI.SubscriptionWindow.Show(PELBEZA.UI.SubscriptionState.ToolLocked, tool, null, global::Alignment.DeviceIdentity.GetDeviceId(), text2);
                }
            }
            catch
            {
            }

            // Returns true unless the window returned true and the key is no longer registered
            // afterwards.
            return !flag || SubscriptionGuard.IsRegistered(text2);
        }

        /// <summary>
        /// Inserts a space before each uppercase letter that follows a non-uppercase one, so
        /// "SplitWalls" becomes "Split Walls" while "ABCTool" stays unchanged.
        /// </summary>
        private static string SplitWords(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return StringTable.Fallback();
            }

            global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder(text.Length + 6);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(text[i - 1]))
                {
                    stringBuilder.Append(' ');
                }

                stringBuilder.Append(c);
            }
            return stringBuilder.ToString();
        }
    }
}
