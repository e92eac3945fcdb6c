/*
 * Funnels user-facing reports through one path: the message text is built, kept as LastMessage,
 * appended to LogStore, and only then shown. Error, warning and info differ only in the SizeClass
 * they pass. Setting IsUiSuppressed keeps the logging but skips the dialogs; the flag and
 * LastMessage are plain static fields shared by all callers without a lock.
 */
namespace Alignment
{
    using PELBEZA.UI;
    using System;
    using System.Reflection;
    using System.Windows;
    using App.Resources;

    public static class Notifier
    {
        private static bool isUiSuppressed;

        private static string lastMessage;

        public static bool IsUiSuppressed
        {
            get
            {
                return isUiSuppressed;
            }
            set
            {
                isUiSuppressed = value;
            }
        }

        public static string LastMessage
        {
            get
            {
                return lastMessage;
            }
            private set
            {
                lastMessage = value;
            }
        }

        public static void ShowError(string source, string message, Exception exception = null, object context = null)
        {
            Report(SizeClass.Large, source, message, exception, context);
        }

        public static void ShowWarning(string source, string message, Exception exception = null, object context = null)
        {
            Report(SizeClass.Medium, source, message, exception, context);
        }

        public static void ShowInfo(string source, string message, object context = null)
        {
            Report(SizeClass.Small, source, message, null, context);
        }

        /// <summary>
        /// Logging comes before display, so a report is recorded even when the UI is suppressed or
        /// both dialogs fail.
        /// </summary>
        private static void Report(SizeClass level, string source, string message, Exception exception, object context)
        {
            string text = message ?? StringTable.cv();
            if (exception != null)
            {
                string text2 = ErrorMessages.SummarizeException(exception);
                if (!string.IsNullOrEmpty(text2))
                {
                    // With message "Save failed" and summary "Access denied", the text becomes
                    // "Save failed", a blank line, then "Access denied"; an empty message yields
                    // the summary alone, and an empty summary leaves the message unchanged.
                    text = ((!string.IsNullOrEmpty(text)) ? (text + Environment.NewLine + Environment.NewLine + text2) : text2);
                }
            }
            LastMessage = text;
            LogEntry item = new LogEntry
            {
                Level = level,
                Source = (source ?? StringTable.cv()),
                Message = text,
                ExceptionType = ((exception == null) ? StringTable.cv() : exception.GetType().FullName),
                ExceptionMessage = ((exception != null) ? (exception.Message ?? StringTable.cv()) : StringTable.cv()),
                StackTrace = ((exception != null) ? (exception.StackTrace ?? StringTable.cv()) : StringTable.cv()),
                AppVersion = GetAppVersion(),
                InformationalVersion = GetInformationalVersion(),
                Detail = GetDetail(context)
            };
            LogStore.Append(item);
            if (IsUiSuppressed)
            {
                return;
            }
            try
            {
                // If the custom window throws, a standard MessageBox is tried; a failure there too
                // is ignored.
                PelbezaMessageWindow.Show(level, source, text, exception);
            }
            catch
            {
                try
                {
                    // Only SizeClass.Large gets the error icon; warnings and info both get the
                    // exclamation icon.
                    MessageBox.Show(text, StringTable.d(), MessageBoxButton.OK, (level == SizeClass.Large) ? MessageBoxImage.Hand : MessageBoxImage.Exclamation);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads one public property from the context object by reflection; a missing property, a
        /// non-string value or an exception yields the default.
        /// </summary>
        private static string GetDetail(object context)
        {
            if (context == null)
            {
                return StringTable.cv();
            }
            try
            {
                PropertyInfo property = context.GetType().GetProperty(StringTable.CachedString1778());
                if (property != null)
                {
                    return property.GetValue(context, null) as string ?? StringTable.cv();
                }
            }
            catch
            {
            }
            return StringTable.cv();
        }

        /// <summary>
        /// Returns the version of the first loaded assembly whose simple name matches, or the
        /// default if none is loaded.
        /// </summary>
        private static string GetAppVersion()
        {
            try
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.GetName().Name == StringTable.CachedString1800())
                    {
                        return assembly.GetName().Version.ToString();
                    }
                }
            }
            catch
            {
            }
            return StringTable.cv();
        }

        /// <summary>
        /// GetExecutingAssembly is the assembly containing this class; without the attribute the
        /// default is returned.
        /// </summary>
        private static string GetInformationalVersion()
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? StringTable.cv();
            }
            catch
            {
                return StringTable.cv();
            }
        }
    }
}
