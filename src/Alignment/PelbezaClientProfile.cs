/*
 * Stores user preferences as key=value lines in a text file under the roaming application data
 * folder. All access goes through GetValue and SetValue, which take one lock, load the file lazily
 * into an ignore-case dictionary and rewrite the whole file whenever a value changes. Typed
 * properties wrap fixed keys, the Set helpers store a value only after it passes validation, and
 * the path helpers return a stored path only if it still exists on disk. SheetInfo is a separate
 * plain holder of a sheet's name, path and code.
 */
namespace Alignment
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using App.Resources;

    public static class UserSettings
    {
        /// <summary>
        /// Key names for callers of GetValue, SetValue and the path helpers; the properties below
        /// do not use these constants and pass keys from StringTable instead.
        /// </summary>
        public const string OriginatorKey = "originator";
        public const string OwnerKey = "owner";
        public const string DisciplineKey = "discipline";
        public const string CodeSheetPathKey = "codeSheetPath";
        public const string BridgePathKey = "bridgePath";
        public const string ExportDirKey = "exportDir";
        public const string CostCodeParameterKey = "costCodeParameter";
        public const string HealthBaselinePathKey = "healthBaselinePath";
        public const string BuildingCodeKey = "buildingCode";
        public const string LevelSheetPathKey = "levelSheetPath";
        public const string NamingSchemaPathKey = "namingSchemaPath";
        public const string AuditRulesPathKey = "auditRulesPath";
        public const string PbiRunsFolderKey = "pbiRunsFolder";
        public const string RequesterNameKey = "requesterName";
        public const string RequesterPhoneKey = "requesterPhone";
        public const string RequesterEmailKey = "requesterEmail";

        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Null until the first GetValue or SetValue; after that it holds every loaded or set
        /// value.
        /// </summary>
        private static Dictionary<string, string> values;

        /// <summary>
        /// True after a read of the file threw; while it is set, each access retries the read and
        /// Save writes nothing.
        /// </summary>
        private static bool loadFailed;

        /// <summary>
        /// Roaming ApplicationData, unlike LogStore, which uses the local folder.
        /// </summary>
        private static string SettingsDirectory
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), StringTable.d());
            }
        }

        private static string SettingsFilePath
        {
            get
            {
                return Path.Combine(SettingsDirectory, StringTable.CachedString1801());
            }
        }

        public static string Originator
        {
            get
            {
                // Returns the StringTable default when the key is absent or stored empty.
                return GetValue(StringTable.CachedString1802(), StringTable.CachedString1803());
            }
            set
            {
                SetValue(StringTable.CachedString1802(), value);
            }
        }

        public static string Owner
        {
            get
            {
                return GetValue(StringTable.StringAt540(), StringTable.CachedString1804());
            }
            set
            {
                SetValue(StringTable.StringAt540(), value);
            }
        }

        public static string Discipline
        {
            get
            {
                return GetValue(StringTable.CachedString1805(), StringTable.cv());
            }
            set
            {
                SetValue(StringTable.CachedString1805(), value);
            }
        }

        /// <summary>
        /// Each code is checked and stored on its own, so a valid owner is saved even if the
        /// originator is rejected; rejected values are skipped silently.
        /// </summary>
        public static void SetOriginatorAndOwner(string originator, string owner)
        {
            if (IsValidCode(originator))
            {
                Originator = originator.Trim();
            }
            if (IsValidCode(owner))
            {
                Owner = owner.Trim();
            }
        }

        /// <summary>
        /// After trimming, a code must be 2 to 12 characters of letters, digits, hyphens or
        /// underscores: " AB-1 " passes as "AB-1", "A" is too short and "AB 1" fails on the space.
        /// char.IsLetterOrDigit also accepts non-Latin letters.
        /// </summary>
        private static bool IsValidCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return false;
            }
            code = code.Trim();
            if (code.Length < 2 || code.Length > 12)
            {
                return false;
            }
            string text = code;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (!(char.IsLetterOrDigit(c) || c == '-' || c == '_'))
                {
                    return false;
                }
            }
            return true;
        }

        public static string RequesterName
        {
            get
            {
                return GetValue(StringTable.CachedString1806(), StringTable.cv());
            }
            set
            {
                SetValue(StringTable.CachedString1806(), value);
            }
        }

        public static string RequesterPhone
        {
            get
            {
                return GetValue(StringTable.CachedString1807(), StringTable.cv());
            }
            set
            {
                SetValue(StringTable.CachedString1807(), value);
            }
        }

        public static string RequesterEmail
        {
            get
            {
                return GetValue(StringTable.CachedString1808(), StringTable.cv());
            }
            set
            {
                SetValue(StringTable.CachedString1808(), value);
            }
        }

        /// <summary>
        /// As in SetOriginatorAndOwner, each field is validated and saved independently; any
        /// exception is discarded.
        /// </summary>
        public static void SetRequester(string name, string phone, string email)
        {
            try
            {
                if (IsValidName(name))
                {
                    RequesterName = name.Trim();
                }
                if (IsValidPhone(phone))
                {
                    RequesterPhone = phone.Trim();
                }
                if (IsValidEmail(email))
                {
                    RequesterEmail = email.Trim();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The whitespace check already guarantees at least one character after trimming, so the
        /// limit that matters is the 80-character maximum.
        /// </summary>
        public static bool IsValidName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            name = name.Trim();
            if (name.Length >= 1)
            {
                return name.Length <= 80;
            }
            return false;
        }

        /// <summary>
        /// Accepts 5 to 40 characters after trimming, with at least four digits anywhere: "+1 (555)
        /// 0100" passes, while "ext. 12" fails for having only two digits.
        /// </summary>
        public static bool IsValidPhone(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone))
            {
                return false;
            }
            phone = phone.Trim();
            if (phone.Length < 5 || phone.Length > 40)
            {
                return false;
            }
            int num = 0;
            string text = phone;
            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsDigit(text[i]))
                {
                    num++;
                }
            }
            return num >= 4;
        }

        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }
            email = email.Trim();
            if (email.Length < 5 || email.Length > 120)
            {
                return false;
            }
            int num = email.IndexOf('@');
            if (num <= 0 || num != email.LastIndexOf('@'))
            {
                return false;
            }
            if (num == email.Length - 1)
            {
                return false;
            }
            string value = email.Substring(num + 1);
            int num2 = value.IndexOf('.');
            if (num2 <= 0 || num2 == value.Length - 1)
            {
                return false;
            }
            string text = email;
            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsWhiteSpace(text[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the stored path only if that directory exists at the time of the call;
        /// otherwise, or if the check throws, the default is returned.
        /// </summary>
        public static string GetExistingDirectory(string key)
        {
            string text = GetValue(key, StringTable.cv());
            try
            {
                if (text.Length > 0 && Directory.Exists(text))
                {
                    return text;
                }
            }
            catch
            {
            }
            return StringTable.cv();
        }

        /// <summary>
        /// Directory keys are a StringTable prefix followed by name, so each name gets its own
        /// remembered folder.
        /// </summary>
        public static string GetDirectoryPath(string name)
        {
            return GetExistingDirectory(StringTable.CachedString1809() + name);
        }

        /// <summary>
        /// A blank path is ignored, so this cannot clear a remembered folder.
        /// </summary>
        public static void SetDirectoryPath(string name, string path)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                SetValue(StringTable.CachedString1809() + name, path);
            }
        }

        public static string GetExistingFile(string key)
        {
            string text = GetValue(key, StringTable.cv());
            try
            {
                if (text.Length > 0 && File.Exists(text))
                {
                    return text;
                }
            }
            catch
            {
            }
            return StringTable.cv();
        }

        /// <summary>
        /// Besides the file itself, the file's parent folder is saved under one shared key, so the
        /// last file set through here decides that folder for every caller.
        /// </summary>
        public static void SetFilePath(string key, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            SetValue(key, path);
            try
            {
                string directoryName = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directoryName))
                {
                    SetValue(StringTable.CachedString1810(), directoryName);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A stored empty value is treated as absent and the default is returned; an empty key
        /// returns the default without loading the file.
        /// </summary>
        public static string GetValue(string key, string defaultValue = "")
        {
            if (string.IsNullOrEmpty(key))
            {
                return defaultValue;
            }
            lock (SyncRoot)
            {
                EnsureLoaded();
                if (values.TryGetValue(key, out var value) && value.Length > 0)
                {
                    return value;
                }
                return defaultValue;
            }
        }

        public static void SetValue(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            lock (SyncRoot)
            {
                EnsureLoaded();
                // Null becomes the default, two StringTable substrings are replaced with a third,
                // and the result is trimmed before comparison.
                string text = (value ?? StringTable.cv()).Replace(StringTable.CachedString901(), StringTable.StringAt698()).Replace(StringTable.CachedString902(), StringTable.StringAt698()).Trim();
                // The file is rewritten only when the normalized value differs from the stored
                // one. An empty value stays in memory, but Save skips it, so it drops out of the
                // file.
                if (!values.TryGetValue(key, out var current) || !(current == text))
                {
                    values[key] = text;
                    Save();
                }
            }
        }

        private static void EnsureLoaded()
        {
            if (values != null && !loadFailed)
            {
                return;
            }
            // Read into a separate set. A failed read is retried on the next access, and the file
            // is not rewritten until a read succeeds; values set meanwhile then go over the file's.
            Dictionary<string, string> loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A missing file counts as a successful read with no lines.
                string[] array = File.Exists(SettingsFilePath) ? File.ReadAllLines(SettingsFilePath, Encoding.UTF8) : new string[0];
                foreach (string text in array)
                {
                    // Blank lines and lines whose first character is '#' are skipped. The split is
                    // at the first '=', so "a = b=c" gives key "a" and value "b=c"; a line with no
                    // '=' or one starting with '=' is dropped, and a repeated key keeps its last
                    // value.
                    if (text.Length != 0 && text[0] != '#')
                    {
                        int num = text.IndexOf('=');
                        if (num > 0)
                        {
                            loaded[text.Substring(0, num).Trim()] = text.Substring(num + 1).Trim();
                        }
                    }
                }
            }
            catch
            {
                // The dictionary is created on the first failure so callers can still read and set
                // values in memory.
                if (values == null)
                {
                    values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                loadFailed = true;
                return;
            }
            // Once merged, the combined set is saved at once so the file catches up with values
            // set while reads were failing.
            bool pending = values != null && values.Count > 0;
            if (pending)
            {
                foreach (KeyValuePair<string, string> item in values)
                {
                    loaded[item.Key] = item.Value;
                }
            }
            values = loaded;
            loadFailed = false;
            if (pending)
            {
                Save();
            }
        }

        /// <summary>
        /// Writes a header line and then one key=value line per non-empty value, in dictionary
        /// order, replacing the whole file; any failure is discarded and memory keeps the values.
        /// </summary>
        private static void Save()
        {
            if (loadFailed)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(SettingsDirectory);
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.AppendLine(StringTable.CachedString1811());
                foreach (KeyValuePair<string, string> item in values)
                {
                    if (!string.IsNullOrEmpty(item.Value))
                    {
                        stringBuilder.Append(item.Key).Append('=').AppendLine(item.Value);
                    }
                }
                // UTF-8 without a byte order mark; EnsureLoaded reads it back as UTF-8.
                File.WriteAllText(SettingsFilePath, stringBuilder.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Plain holder of a sheet's name, path and code; ImportBundle keys these by name.
    /// </summary>
    public class SheetInfo
    {
        private string name;

        private string path;

        private string code;

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        public string Path
        {
            get
            {
                return path;
            }
            set
            {
                path = value;
            }
        }

        public string Code
        {
            get
            {
                return code;
            }
            set
            {
                code = value;
            }
        }
    }
}
