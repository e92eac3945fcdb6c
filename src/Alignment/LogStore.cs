/*
 * Keeps a capped history of LogEntry records in one XML file under the user's local application
 * data folder. Every file access takes the same lock, so calls within this process do not
 * interleave. Append loads the document, adds an element, drops the oldest beyond the cap and
 * saves through a side file; ReadEntries parses each element back and sorts newest first. Nearly
 * all failures are swallowed: reads yield an empty or partial list, and the other methods return
 * false or do nothing.
 */
namespace Alignment
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using App.Resources;

    public static class LogStore
    {
        /// <summary>
        /// One lock for all reads and writes of the log file; it covers only threads of this
        /// process.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// The most entries the log keeps; Append removes the oldest beyond this.
        /// </summary>
        private const int MaxEntries = 500;

        public static string LogDirectory
        {
            get
            {
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), StringTable.d(), StringTable.CachedString1783());
            }
        }

        public static string LogFilePath
        {
            get
            {
                return Path.Combine(LogDirectory, StringTable.CachedString1784());
            }
        }

        public static List<LogEntry> ReadEntries()
        {
            List<LogEntry> list = new List<LogEntry>();
            try
            {
                lock (SyncRoot)
                {
                    if (!File.Exists(LogFilePath))
                        return list;
                    // A file that fails to parse or has no root throws here, and the catch below
                    // then leaves the list empty.
                    foreach (XElement element in XDocument.Load(LogFilePath).Root.Elements(StringTable.CachedString1785()))
                        list.Add(FromElement(element));
                }
            }
            catch
            {
            }
            // Sorting happens after the lock is released; entries whose time could not be parsed
            // carry DateTime.MinValue and so come last.
            return list.OrderByDescending((LogEntry e) => e.CreatedUtc).ToList();
        }

        public static void Append(LogEntry entry)
        {
            if (entry == null)
                return;
            try
            {
                lock (SyncRoot)
                {
                    Directory.CreateDirectory(LogDirectory);
                    XDocument document;
                    try
                    {
                        // An unreadable file is replaced by a fresh document, so its earlier
                        // entries are lost on the save below.
                        document = File.Exists(LogFilePath) ? XDocument.Load(LogFilePath) : CreateDocument();
                    }
                    catch
                    {
                        document = CreateDocument();
                    }
                    if (document.Root == null)
                        document = CreateDocument();
                    document.Root.Add(ToElement(entry));
                    // New elements are added at the end, so document order is oldest first. With
                    // 502 elements and a cap of 500, the loop runs for i = 0 and 1 and removes the
                    // two oldest.
                    List<XElement> list = document.Root.Elements(StringTable.CachedString1785()).ToList();
                    for (int i = 0; i < list.Count - MaxEntries; i++)
                        list[i].Remove();
                    // Saving to a side file first means a failed Save leaves the current log as it
                    // was; the old file is then deleted because File.Move does not overwrite an
                    // existing file.
                    string tempPath = LogFilePath + StringTable.CachedString1786();
                    document.Save(tempPath);
                    if (File.Exists(LogFilePath))
                        File.Delete(LogFilePath);
                    File.Move(tempPath, LogFilePath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes a new empty document over any existing log, which clears it; returns false if the
        /// folder or file cannot be written.
        /// </summary>
        public static bool InitializeFile()
        {
            try
            {
                object syncRoot = SyncRoot;
                lock (syncRoot)
                {
                    Directory.CreateDirectory(LogDirectory);
                    CreateDocument().Save(LogFilePath);
                }
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Creates an empty log first if none exists, so the export has a file to copy, then copies
        /// it over any file at targetPath. Creating the target's folder is skipped when the path
        /// has no directory part.
        /// </summary>
        public static bool ExportTo(string targetPath)
        {
            try
            {
                object syncRoot = SyncRoot;
                lock (syncRoot)
                {
                    if (!File.Exists(LogFilePath))
                        CreateDocument().Save(LogFilePath);
                    string directoryName = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrEmpty(directoryName))
                        Directory.CreateDirectory(directoryName);
                    File.Copy(LogFilePath, targetPath, overwrite: true);
                }
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// The root element carries an attribute holding the UTC time the document was created.
        /// </summary>
        private static XDocument CreateDocument()
        {
            return new XDocument(new XDeclaration(StringTable.CachedString1787(), StringTable.CachedString1788(), null), new XElement(StringTable.CachedString1789(), new XAttribute(StringTable.CachedString1790(), System.DateTime.UtcNow.ToString(StringTable.StringAt463()))));
        }

        /// <summary>
        /// Null string fields are written with the StringTable default, so every child element is
        /// present in the output.
        /// </summary>
        private static XElement ToElement(LogEntry entry)
        {
            return new XElement(StringTable.CachedString1785(), new XAttribute(StringTable.CachedString1791(), entry.CreatedUtc.ToString(StringTable.StringAt463())), new XAttribute(StringTable.CachedString1792(), entry.Level.ToString()), new XElement(StringTable.CachedString1793(), entry.Source ?? StringTable.cv()), new XElement(StringTable.CachedString1794(), entry.Message ?? StringTable.cv()), new XElement(StringTable.CachedString1795(), entry.ExceptionType ?? StringTable.cv()), new XElement(StringTable.CachedString1772(), entry.ExceptionMessage ?? StringTable.cv()), new XElement(StringTable.CachedString1796(), entry.StackTrace ?? StringTable.cv()), new XElement(StringTable.CachedString1797(), entry.AppVersion ?? StringTable.cv()), new XElement(StringTable.CachedString1798(), entry.InformationalVersion ?? StringTable.cv()), new XElement(StringTable.CachedString1799(), entry.Detail ?? StringTable.cv()));
        }

        /// <summary>
        /// Inverse of ToElement. A missing or unparsable timestamp becomes DateTime.MinValue and an
        /// unknown level becomes SizeClass.Large; RoundtripKind keeps the time's kind as it was
        /// written.
        /// </summary>
        private static LogEntry FromElement(XElement element)
        {
            DateTime result;
            SizeClass level;
            return new LogEntry
            {
                CreatedUtc = (DateTime.TryParse((string)element.Attribute(StringTable.CachedString1791()), null, DateTimeStyles.RoundtripKind, out result) ? result : DateTime.MinValue),
                Level = (Enum.TryParse<SizeClass>((string)element.Attribute(StringTable.CachedString1792()), out level) ? level : SizeClass.Large),
                Source = ElementValue(element, StringTable.CachedString1793()),
                Message = ElementValue(element, StringTable.CachedString1794()),
                ExceptionType = ElementValue(element, StringTable.CachedString1795()),
                ExceptionMessage = ElementValue(element, StringTable.CachedString1772()),
                StackTrace = ElementValue(element, StringTable.CachedString1796()),
                AppVersion = ElementValue(element, StringTable.CachedString1797()),
                InformationalVersion = ElementValue(element, StringTable.CachedString1798()),
                Detail = ElementValue(element, StringTable.CachedString1799())
            };
        }

        /// <summary>
        /// A missing child element yields the same default as an unset field, so files written with
        /// fewer elements still load.
        /// </summary>
        private static string ElementValue(XElement parent, string name)
        {
            XElement xElement = parent.Element(name);
            if (xElement != null)
                return xElement.Value;
            return StringTable.cv();
        }
    }
}
