/*
 * Finds Revit models to export, describes each one as an NwcExportRow, and exports a row's model
 * to a Navisworks file through a 3D view. Rows come from local files (BuildExportRows), from the
 * local cloud cache folders (CollectCloudExportRows), from an open document
 * (CreateRowFromDocument) or from raw GUIDs (CreateCloudRow). ExpandWithLinkedModels and
 * FillLinkTexts then add linked models and link counts by reading each model's transmission data,
 * and ReadLinkedRows opens the model only when that data yields no links. ExportRow reuses an
 * already open document or opens one, resolves or creates the export view, runs Document.Export
 * and then checks the written file. Lookups catch exceptions per item, so one unreadable file or
 * folder drops only that entry, and the class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using App.Resources;
using CadWallImport;
namespace ElementPlacement
{
    public static class NwcExporter
    {
        public const string OutFolderKey = "nwcOutFolder";
        public const string ViewNameKey = "nwcViewName";
        public const string LastFolderKey = "nwcLastFolder";
        public const string ViewTemplateKey = "nwcViewTemplate";
        /// <summary>
        /// Returns true as soon as any candidate profile folder holds at least one top-level file
        /// matching the string-table pattern. Folders that are missing or that throw while being
        /// listed are skipped, and false is returned only after every candidate has been tried.
        /// </summary>
        public static bool HasNwcFiles(string productName)
        {
            // EnumerateProfileFolders is lazy, so the search stops pulling folders as soon as one
            // match is found.
            foreach (var folder in EnumerateProfileFolders(productName))
            {
                try
                {
                    // The product-specific paths are yielded without an existence check, so the
                    // check has to happen here.
                    if (!Directory.Exists(folder))
                        continue;
                    if (Directory.EnumerateFiles(folder, StringTable.GetString2778(), SearchOption.TopDirectoryOnly).Any())
                        return true;
                }
                catch { }
            }
            return false;
        }
        /// <summary>
        /// Lazily yields folders to search. When the trimmed product name is non-empty, the product
        /// folder under common and under roaming application data comes first, and these are
        /// yielded even if they do not exist. After that come all subfolders of the shared root
        /// under both bases. A product folder can therefore appear twice, which is harmless for the
        /// Any() check in HasNwcFiles.
        /// </summary>
        private static IEnumerable<string> EnumerateProfileFolders(string productName)
        {
            // A null product name falls back to the string-table value cv() before trimming, so
            // Trim never sees null.
            productName = (productName ?? StringTable.cv()).Trim();
            var commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var roamingData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (productName.Length > 0)
            {
                yield return Path.Combine(
                    commonData,
                    StringTable.StringAt4299(),
                    StringTable.CachedString1797(),
                    StringTable.GetCachedString4510(),
                    productName);
                yield return Path.Combine(
                    roamingData,
                    StringTable.StringAt4299(),
                    StringTable.CachedString1797(),
                    StringTable.GetCachedString4510(),
                    productName);
            }
            // Common data is scanned before roaming data, and only roots that exist and can be
            // listed contribute subfolders.
            foreach (var baseFolder in new[] { commonData, roamingData })
            {
                var root = Path.Combine(
                    baseFolder,
                    StringTable.StringAt4299(),
                    StringTable.CachedString1797(),
                    StringTable.GetCachedString4510());
                if (!Directory.Exists(root))
                    continue;
                string[] folders;
                // A listing failure, such as denied access, skips just this base folder.
                try { folders = Directory.GetDirectories(root); } catch { continue; }
                foreach (var folder in folders)
                    yield return folder;
            }
        }
        /// <summary>
        /// Builds one row per distinct existing file path. Duplicates are removed
        /// case-insensitively, so "C:\A.rvt" and "c:\a.rvt" yield a single row. Blank or missing
        /// paths and paths that throw are dropped. The result is sorted by file name, ignoring
        /// case. A null input gives an empty list.
        /// </summary>
        public static List<PELBEZA.Models.NwcExportRow> BuildExportRows(IEnumerable<string> paths)
        {
            var rows = new List<PELBEZA.Models.NwcExportRow>();
            if (paths == null)
                return rows;
            // Distinct keeps the first spelling it meets, and that spelling becomes FullPath.
            var distinctPaths = paths.Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var path in distinctPaths)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                        continue;
                    var info = new FileInfo(path);
                    var row = new PELBEZA.Models.NwcExportRow
                    {
                        FullPath = path,
                        FileName = info.Name,
                        SizeText = FormatSize(info.Length)
                    };
                    // The kind text comes from the file's stored info summary. If reading it
                    // fails, the row still appears with the fallback text.
                    try { row.KindText = CloudModelHelper.ReadFileInfoSummary(path).GetStatusText(); } catch { row.KindText = StringTable.cv(); }
                    // A file saved by a later Revit version overrides both the kind text and the
                    // detail. When the format string is blank, a generic wording replaces it
                    // inside the detail message.
                    if (IsSavedInLaterVersion(path, out var format))
                    {
                        row.KindText = StringTable.GetString2779();
                        row.Detail = StringTable.GetString2780() + (string.IsNullOrWhiteSpace(format) ? StringTable.GetString2781() : format) + StringTable.GetString2782();
                    }
                    rows.Add(row);
                }
                catch { }
            }
            return rows.OrderBy(row => row.FileName, StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Scans the local cloud cache for models and builds cloud rows keyed by project and model
        /// GUID. Only folders whose own name parses as a GUID are used, and only files whose name
        /// without extension parses as a GUID. Duplicate project/model pairs found under different
        /// accounts collapse to the first one seen, and the rows are sorted by display name.
        /// </summary>
        public static List<PELBEZA.Models.NwcExportRow> CollectCloudExportRows(string searchPattern)
        {
            var rows = new List<PELBEZA.Models.NwcExportRow>();
            foreach (var projectFolder in EnumerateLocalCacheFolders(searchPattern))
            {
                // The folder yielded by EnumerateLocalCacheFolders supplies the project GUID
                // through its name. Non-GUID folders are ignored.
                if (!Guid.TryParse(Path.GetFileName(projectFolder), out var projectGuid))
                    continue;
                string[] files;
                try { files = Directory.GetFiles(projectFolder, StringTable.GetCachedString2148(), SearchOption.TopDirectoryOnly); }
                catch { continue; }
                foreach (var file in files)
                {
                    try
                    {
                        if (!Guid.TryParse(Path.GetFileNameWithoutExtension(file), out Guid modelGuid))
                            continue;
                        // The summary is read from the cached file itself. Its central path
                        // supplies both the region and the display name.
                        var summary = CloudModelHelper.ReadFileInfoSummary(file);
                        var centralPath = summary.CentralPath ?? StringTable.cv();
                        var row = new PELBEZA.Models.NwcExportRow
                        {
                            IsCloud = true,
                            ProjectGuid = projectGuid,
                            ModelGuid = modelGuid,
                            Region = ResolveRegion(centralPath),
                            FullPath = file,
                            FileName = GetDisplayFileName(centralPath, modelGuid),
                            KindText = summary.Extracted ? summary.GetStatusText() : StringTable.StringAt672(),
                            SourceText = StringTable.GetString2783()
                        };
                        // A size failure leaves SizeText unset but keeps the row.
                        try { row.SizeText = FormatSize(new FileInfo(file).Length) + StringTable.GetString2784(); } catch { }
                        rows.Add(row);
                    }
                    catch { }
                }
            }
            // The group key joins both GUIDs with a separator, so two rows match only when their
            // project and model both match.
            return rows
                .GroupBy(row => row.ProjectGuid.ToString() + StringTable.CachedString771() + row.ModelGuid.ToString())
                .Select(group => group.First())
                .OrderBy(row => row.FileName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        /// <summary>
        /// Lazily walks LocalApplicationData, then two fixed string-table segments, then account
        /// folders matching a string-table pattern, then each account's projects folder. It yields
        /// the folders two levels below that projects folder. A missing root, or a root that cannot
        /// be listed, yields nothing. Any other listing failure skips only the branch where it
        /// happened.
        /// </summary>
        private static IEnumerable<string> EnumerateLocalCacheFolders(string searchPattern)
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                StringTable.StringAt4299(),
                StringTable.CachedString1797());
            if (!Directory.Exists(root))
                yield break;
            string[] accountFolders;
            try { accountFolders = Directory.GetDirectories(root, StringTable.GetCachedString4509()); }
            catch { yield break; }
            foreach (var accountFolder in accountFolders)
            {
                // The optional filter is a case-insensitive substring test on the whole account
                // folder path, not only on its last segment. A blank filter accepts every account.
                if (!string.IsNullOrWhiteSpace(searchPattern)
                    && accountFolder.IndexOf(searchPattern, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                var projectsRoot = Path.Combine(accountFolder, StringTable.StringAt4300());
                if (!Directory.Exists(projectsRoot))
                    continue;
                string[] projectFolders;
                try { projectFolders = Directory.GetDirectories(projectsRoot); } catch { continue; }
                foreach (var projectFolder in projectFolders)
                {
                    string[] modelFolders;
                    try { modelFolders = Directory.GetDirectories(projectFolder); } catch { continue; }
                    foreach (var modelFolder in modelFolders)
                        yield return modelFolder;
                }
            }
        }
        /// <summary>
        /// Derives a readable model name from a cloud location and falls back to the model GUID
        /// text. For example, "a/b/Model%20A.rvt?x=1" is unescaped to "a/b/Model A.rvt?x=1", cut
        /// after the last slash to "Model A.rvt?x=1", and cut at '?' to "Model A.rvt".
        /// </summary>
        private static string GetDisplayFileName(string location, Guid modelGuid)
        {
            if (string.IsNullOrWhiteSpace(location))
                return modelGuid.ToString();
            var name = location.Trim();
            // Unescaping failures keep the raw text.
            try { name = Uri.UnescapeDataString(name); } catch { }
            int slash = name.LastIndexOfAny(new[] { '/', '\\' });
            // A trailing slash leaves the name uncut, because nothing follows it.
            if (slash >= 0 && slash < name.Length - 1)
                name = name.Substring(slash + 1);
            int query = name.IndexOf('?');
            // A '?' at index 0 is not treated as a query, so the text is kept.
            if (query > 0)
                name = name.Substring(0, query);
            name = name.Trim();
            if (name.Length == 0)
                return modelGuid.ToString();
            // A name that is itself a GUID (for example "<guid>.rvt") carries no more information
            // than the model GUID, so the GUID text is returned instead.
            if (Guid.TryParse(Path.GetFileNameWithoutExtension(name), out _))
                return modelGuid.ToString();
            return name;
        }
        /// <summary>
        /// Classifies a location as the CachedString869 region when it contains any one of three
        /// string-table markers, ignoring case, and as StringAt456 otherwise. ToModelPath and
        /// ExportRow map CachedString869 to ModelPathUtils.CloudRegionEMEA and every other value to
        /// CloudRegionUS. A null location counts as the fallback text.
        /// </summary>
        public static string ResolveRegion(string location)
        {
            var text = location ?? StringTable.cv();
            if (text.IndexOf(StringTable.CachedString868(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.CachedString869();
            if (text.IndexOf(StringTable.CachedString870(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.CachedString869();
            if (text.IndexOf(StringTable.GetString2785(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.CachedString869();
            return StringTable.StringAt456();
        }
        /// <summary>
        /// Builds a row for a document that is already open. On failure it returns null and puts a
        /// reason in error; on success error holds the string-table value cv(). Family documents
        /// are rejected. Cloud documents need both GUIDs from their cloud path, and local documents
        /// need a saved path that exists on disk. Unexpected exceptions are reported as the
        /// exception type name, a separator and the message.
        /// </summary>
        public static PELBEZA.Models.NwcExportRow CreateRowFromDocument(Document document, out string error)
        {
            error = StringTable.cv();
            if (document == null) { error = StringTable.GetString2786(); return null; }
            try
            {
                if (document.IsFamilyDocument)
                {
                    error = StringTable.GetString2787();
                    return null;
                }
                var title = StringTable.cv();
                // Reading Title can throw, and a failure then leaves the fallback text in place.
                try { title = (document.Title ?? StringTable.cv()).Trim(); } catch { }
                if (document.IsModelInCloud)
                {
                    ModelPath cloudPath = null;
                    try { cloudPath = document.GetCloudModelPath(); } catch { }
                    var cloudRow = CreateRowFromModelPath(cloudPath);
                    // IsCloudComplete must hold here, because ToModelPath and ExportRow refuse
                    // incomplete cloud rows later.
                    if (cloudRow == null || !cloudRow.IsCloudComplete)
                    {
                        error = StringTable.GetString2788();
                        return null;
                    }
                    // The open document's title is preferred over the name derived from the cloud
                    // path.
                    if (title.Length > 0) cloudRow.FileName = title;
                    cloudRow.SourceText = StringTable.GetString2789();
                    try { cloudRow.KindText = document.IsWorkshared ? StringTable.CachedString885() : StringTable.ca(); } catch { cloudRow.KindText = StringTable.ca(); }
                    // LinkText is filled from the open document here, so FillLinkTexts will skip
                    // this row.
                    cloudRow.LinkText = CountRevitLinks(document).ToString();
                    return cloudRow;
                }
                var path = StringTable.cv();
                try { path = document.PathName ?? StringTable.cv(); } catch { }
                // An unsaved document, or one whose file has since been removed, cannot be
                // exported from disk.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    error = StringTable.GetString2790();
                    return null;
                }
                var row = new PELBEZA.Models.NwcExportRow
                {
                    FullPath = path,
                    FileName = Path.GetFileName(path),
                    SourceText = StringTable.GetString2789()
                };
                // Size and kind share one try block, so a failing size read also leaves the kind
                // text unset.
                try
                {
                    row.SizeText = FormatSize(new FileInfo(path).Length);
                    row.KindText = CloudModelHelper.ReadFileInfoSummary(path).GetStatusText();
                }
                catch { }
                return row;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + StringTable.D() + ex.Message;
                return null;
            }
        }
        /// <summary>
        /// Adds linked models breadth-first, up to depth levels, and returns only the newly found
        /// rows, never the input rows. For example, with depth 2, level 0 reads the links of each
        /// input row and level 1 reads the links of the rows found at level 0. A depth below 1
        /// still runs one level. The loop stops early once a level finds nothing new.
        /// </summary>
        public static List<PELBEZA.Models.NwcExportRow> ExpandWithLinkedModels(Autodesk.Revit.ApplicationServices.Application application, IEnumerable<PELBEZA.Models.NwcExportRow> rows, int depth, Action<string> progress = null)
        {
            var added = new List<PELBEZA.Models.NwcExportRow>();
            if (rows == null)
                return added;
            // The set is seeded with the input rows' keys, so a link back to an input model, or a
            // cycle between models, is never added again.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
                seen.Add(GetRowKey(row));
            var current = rows.ToList();
            for (int level = 0; level < Math.Max(1, depth) && current.Count > 0; level++)
            {
                var next = new List<PELBEZA.Models.NwcExportRow>();
                foreach (var parent in current)
                {
                    progress?.Invoke(StringTable.GetString2791() + parent.FileName + StringTable.StringAt444());
                    foreach (var link in ReadLinkedRows(application, parent))
                    {
                        // HashSet.Add returns false for a key already present, which drops
                        // duplicates reached through more than one parent.
                        if (seen.Add(GetRowKey(link)))
                        {
                            // SourceText records which parent model first led to this link.
                            link.SourceText = StringTable.GetString2792() + parent.FileName;
                            added.Add(link);
                            next.Add(link);
                        }
                    }
                }
                current = next;
            }
            return added;
        }
        /// <summary>
        /// Counts the Revit-link references recorded in a model's last-saved transmission data,
        /// without opening the model. It returns -1 when no model path can be built, when there is
        /// no transmission data, or when reading throws. A failure on a single reference skips only
        /// that reference.
        /// </summary>
        public static int CountLinkedFileReferences(PELBEZA.Models.NwcExportRow row)
        {
            try
            {
                ModelPath modelPath = ToModelPath(row);
                if (modelPath == null)
                    return -1;
                var transmissionData = TransmissionData.ReadTransmissionData(modelPath);
                if (transmissionData == null)
                    return -1;
                int count = 0;
                foreach (ElementId referenceId in transmissionData.GetAllExternalFileReferenceIds())
                {
                    try
                    {
                        ExternalFileReference reference = transmissionData.GetLastSavedReferenceData(referenceId);
                        if (reference != null && reference.ExternalFileReferenceType == ExternalFileReferenceType.RevitLink)
                            count++;
                    }
                    catch { }
                }
                return count;
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Counts the link types in an open document that are external file references. A failure
        /// on a single type counts as false, and a failure of the whole query returns 0. Unlike
        /// CountLinkedFileReferences, this method never returns -1.
        /// </summary>
        public static int CountRevitLinks(Document document)
        {
            try
            {
                return new FilteredElementCollector(document)
                    .OfClass(typeof(RevitLinkType))
                    .Cast<RevitLinkType>()
                    .Count(linkType =>
                    {
                        try { return linkType.IsExternalFileReference(); }
                        catch { return false; }
                    });
            }
            catch { return 0; }
        }
        /// <summary>
        /// Lists the Revit links of an open document as rows, one per link type with an external
        /// file reference. Link types whose reference cannot be read, or whose path yields no row,
        /// are skipped.
        /// </summary>
        public static List<PELBEZA.Models.NwcExportRow> GetLinkedFileRows(Document document)
        {
            var rows = new List<PELBEZA.Models.NwcExportRow>();
            if (document == null)
                return rows;
            foreach (RevitLinkType linkType in new FilteredElementCollector(document).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
            {
                try
                {
                    if (!linkType.IsExternalFileReference())
                        continue;
                    ExternalFileReference reference = linkType.GetExternalFileReference();
                    if (reference == null)
                        continue;
                    var row = CreateRowFromModelPath(reference.GetAbsolutePath());
                    if (row == null)
                        continue;
                    // Cloud links often resolve only to a GUID. The link type's name without
                    // extension is then used as the readable file name.
                    if (string.IsNullOrWhiteSpace(row.FileName) || Guid.TryParse(Path.GetFileNameWithoutExtension(row.FileName), out _))
                    {
                        try { row.FileName = Path.GetFileNameWithoutExtension(linkType.Name); } catch { }
                    }
                    rows.Add(row);
                }
                catch { }
            }
            return rows;
        }
        /// <summary>
        /// Fills LinkText only for rows where it is still empty, so values set earlier, for example
        /// by CreateRowFromDocument, are kept. An unknown count (-1) is shown as the StringAt672
        /// text. Null rows are skipped.
        /// </summary>
        public static void FillLinkTexts(IEnumerable<PELBEZA.Models.NwcExportRow> rows, Action<string> progress = null)
        {
            if (rows == null)
                return;
            foreach (var row in rows)
            {
                if (row != null && string.IsNullOrEmpty(row.LinkText))
                {
                    progress?.Invoke(StringTable.GetString2791() + row.FileName + StringTable.StringAt444());
                    int count = CountLinkedFileReferences(row);
                    row.LinkText = count < 0 ? StringTable.StringAt672() : count.ToString();
                }
            }
        }
        /// <summary>
        /// Identity used to find duplicates in ExpandWithLinkedModels. Cloud rows are keyed by
        /// their GUID pair and local rows by full path, each with its own prefix so the two kinds
        /// cannot collide. Comparison ignores case through the HashSet's comparer.
        /// </summary>
        private static string GetRowKey(PELBEZA.Models.NwcExportRow row)
            => row.IsCloud
                ? StringTable.GetString2794() + row.ProjectGuid.ToString() + StringTable.CachedString771() + row.ModelGuid.ToString()
                : StringTable.GetString2793() + row.FullPath;
        /// <summary>
        /// Collects a model's Revit links in two stages. The first stage reads the last-saved
        /// transmission data, which does not open the model; if it yields any rows they are
        /// returned at once. Otherwise, and only when an application is supplied, the model is
        /// opened with the settings below, its link types are read, and the model is closed without
        /// saving.
        /// </summary>
        private static List<PELBEZA.Models.NwcExportRow> ReadLinkedRows(Autodesk.Revit.ApplicationServices.Application application, PELBEZA.Models.NwcExportRow parent)
        {
            var rows = new List<PELBEZA.Models.NwcExportRow>();
            ModelPath modelPath = ToModelPath(parent);
            if (modelPath == null)
                return rows;
            try
            {
                var transmissionData = TransmissionData.ReadTransmissionData(modelPath);
                if (transmissionData != null)
                {
                    foreach (ElementId referenceId in transmissionData.GetAllExternalFileReferenceIds())
                    {
                        try
                        {
                            var reference = transmissionData.GetLastSavedReferenceData(referenceId);
                            if (reference == null || reference.ExternalFileReferenceType != ExternalFileReferenceType.RevitLink)
                                continue;
                            var row = CreateRowFromModelPath(reference.GetAbsolutePath());
                            if (row != null)
                                rows.Add(row);
                        }
                        catch { }
                    }
                    // An empty result from transmission data, including no data at all, falls
                    // through to opening the model.
                    if (rows.Count > 0)
                        return rows;
                }
            }
            catch { }
            if (application == null)
                return rows;
            Document document = null;
            try
            {
                // Auditing is turned off, all worksets are closed and the model is detached with
                // worksets preserved, so no changes reach a central model. Link types can still be
                // read while worksets are closed.
                var openOptions = new OpenOptions
                {
                    Audit = false,
                    AllowOpeningLocalByWrongUser = true,
                    IgnoreExtensibleStorageSchemaConflict = true,
                    OpenForeignOption = OpenForeignOption.DoNotOpen,
                    DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets
                };
                openOptions.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets));
                document = application.OpenDocumentFile(modelPath, openOptions);
                if (document == null)
                    return rows;
                foreach (RevitLinkType linkType in new FilteredElementCollector(document).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
                {
                    try
                    {
                        if (!linkType.IsExternalFileReference())
                            continue;
                        ExternalFileReference reference = linkType.GetExternalFileReference();
                        if (reference == null)
                            continue;
                        var row = CreateRowFromModelPath(reference.GetAbsolutePath());
                        if (row == null)
                            continue;
                        if (string.IsNullOrWhiteSpace(row.FileName) || Guid.TryParse(Path.GetFileNameWithoutExtension(row.FileName), out _))
                        {
                            try { row.FileName = Path.GetFileNameWithoutExtension(linkType.Name); } catch { }
                        }
                        rows.Add(row);
                    }
                    catch { }
                }
            }
            catch { }
            finally
            {
                // The finally block runs on every path after the open attempt, including the early
                // return, so a document opened here is always closed without saving.
                try { document?.Close(false); } catch { }
            }
            return rows;
        }
        /// <summary>
        /// Turns a row back into a Revit ModelPath, returning null when that is not possible. Cloud
        /// rows need IsCloudComplete, and their region is chosen as EMEA for CachedString869 and US
        /// otherwise. Local rows need their file to exist. A null row throws inside the try block
        /// and also ends as null.
        /// </summary>
        private static ModelPath ToModelPath(PELBEZA.Models.NwcExportRow row)
        {
            try
            {
                if (row.IsCloud)
                {
                    if (!row.IsCloudComplete)
                        return null;
                    return ModelPathUtils.ConvertCloudGUIDsToCloudPath(
                        string.Equals(row.Region, StringTable.CachedString869(), StringComparison.OrdinalIgnoreCase)
                            ? ModelPathUtils.CloudRegionEMEA
                            : ModelPathUtils.CloudRegionUS,
                        row.ProjectGuid,
                        row.ModelGuid);
                }
                return File.Exists(row.FullPath)
                    ? ModelPathUtils.ConvertUserVisiblePathToModelPath(row.FullPath)
                    : null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Builds a row from a link or cloud path. Cloud paths with an empty project or model GUID
        /// give null. The file name starts as the model GUID text and is replaced by
        /// GetDisplayFileName's result when the user-visible path can be read. A local path that
        /// cannot be converted gives null, and a local file that does not exist still gives a row,
        /// marked with the GetString2796 kind text.
        /// </summary>
        private static PELBEZA.Models.NwcExportRow CreateRowFromModelPath(ModelPath modelPath)
        {
            if (modelPath == null)
                return null;
            try
            {
                if (modelPath.CloudPath)
                {
                    var projectGuid = modelPath.GetProjectGUID();
                    var modelGuid = modelPath.GetModelGUID();
                    if (projectGuid == Guid.Empty || modelGuid == Guid.Empty)
                        return null;
                    var fileName = modelGuid.ToString();
                    try
                    {
                        var displayName = GetDisplayFileName(ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath), modelGuid);
                        if (!string.IsNullOrWhiteSpace(displayName))
                            fileName = displayName;
                    }
                    catch { }
                    return new PELBEZA.Models.NwcExportRow
                    {
                        IsCloud = true,
                        ProjectGuid = projectGuid,
                        ModelGuid = modelGuid,
                        Region = string.IsNullOrWhiteSpace(modelPath.Region) ? StringTable.StringAt456() : modelPath.Region,
                        FileName = fileName,
                        KindText = StringTable.ca(),
                        SourceText = StringTable.GetString2795()
                    };
                }
                var path = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
                if (string.IsNullOrWhiteSpace(path))
                    return null;
                var row = new PELBEZA.Models.NwcExportRow
                {
                    FullPath = path,
                    FileName = Path.GetFileName(path),
                    SourceText = StringTable.GetString2795()
                };
                try
                {
                    if (File.Exists(path))
                    {
                        row.SizeText = FormatSize(new FileInfo(path).Length);
                        row.KindText = CloudModelHelper.ReadFileInfoSummary(path).GetStatusText();
                    }
                    else
                    {
                        row.KindText = StringTable.GetString2796();
                    }
                }
                catch { }
                return row;
            }
            catch { return null; }
        }
        /// <summary>
        /// Builds a cloud row from values the caller supplies. Any region other than
        /// CachedString869, ignoring case, is stored as StringAt456, so only two region values ever
        /// reach the row. A blank file name becomes the model GUID text.
        /// </summary>
        public static PELBEZA.Models.NwcExportRow CreateCloudRow(string region, Guid projectGuid, Guid modelGuid, string fileName)
            => new PELBEZA.Models.NwcExportRow
            {
                IsCloud = true,
                Region = string.Equals(region, StringTable.CachedString869(), StringComparison.OrdinalIgnoreCase) ? StringTable.CachedString869() : StringTable.StringAt456(),
                ProjectGuid = projectGuid,
                ModelGuid = modelGuid,
                FileName = string.IsNullOrWhiteSpace(fileName) ? modelGuid.ToString() : fileName.Trim(),
                KindText = StringTable.ca(),
                SizeText = StringTable.cv(),
                SourceText = StringTable.GetString2797()
            };
        /// <summary>
        /// Reports whether the file was saved by a later Revit version, and returns the format text
        /// read from the file info. Any failure to extract or read the info returns false with the
        /// fallback format text.
        /// </summary>
        private static bool IsSavedInLaterVersion(string path, out string format)
        {
            format = StringTable.cv();
            try
            {
                // BasicFileInfo is disposable, and the using block releases it even when a
                // property read throws.
                using (BasicFileInfo info = BasicFileInfo.Extract(path))
                {
                    if (info == null)
                        return false;
                    try { format = info.Format ?? StringTable.cv(); } catch { }
                    return info.IsSavedInLaterVersion;
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Picks the largest unit below which the size falls, using powers of 1024. For example,
        /// 512 bytes prints as an integer count, and 1,572,864 bytes is 1572864 / 1048576 = 1.5 in
        /// the MB unit, formatted with the string-table format.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024L * 1024L * 1024L)
            {
                if (bytes < 1024L * 1024L)
                {
                    if (bytes < 1024L)
                        return bytes.ToString() + StringTable.GetString2798();
                    return (bytes / 1024.0).ToString(StringTable.StringAt659()) + StringTable.GetString2799();
                }
                return (bytes / (1024.0 * 1024.0)).ToString(StringTable.GetCachedString2357()) + StringTable.CachedString878();
            }
            return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString(StringTable.GetCachedString2357()) + StringTable.GetString2800();
        }
        /// <summary>
        /// Exports one row's model to a Navisworks file in options.OutputFolder and records the
        /// view, output and any notes on the row. An already open matching document is reused and
        /// left open; otherwise the model is opened here and closed without saving at the end.
        /// Missing arguments, an incomplete cloud row, a missing or later-version local file, an
        /// open failure and a missing, empty or unchanged output file all throw.
        /// </summary>
        public static void ExportRow(Autodesk.Revit.ApplicationServices.Application application, PELBEZA.Models.NwcRunOptions options, PELBEZA.Models.NwcExportRow row)
        {
            if (application == null) throw new InvalidOperationException(StringTable.DG());
            if (options == null) throw new InvalidOperationException(StringTable.CachedString879());
            if (row == null) throw new InvalidOperationException(StringTable.CachedString882());
            if (string.IsNullOrWhiteSpace(options.OutputFolder))
                throw new InvalidOperationException(StringTable.GetString2801());
            // CreateDirectory does nothing when the folder already exists, and it creates any
            // missing parent folders.
            Directory.CreateDirectory(options.OutputFolder);
            Document document = FindOpenDocument(application, row);
            bool openedHere = false;
            bool isWorkshared;
            if (document != null)
            {
                // If IsWorkshared cannot be read, the model is assumed to be workshared, which
                // later prevents saving the view into it.
                try { isWorkshared = document.IsWorkshared; }
                catch { isWorkshared = true; }
            }
            else
            {
                ModelPath modelPath;
                if (row.IsCloud)
                {
                    if (!row.IsCloudComplete)
                        throw new InvalidOperationException(StringTable.GetString2802());
                    // Cloud models are always treated as workshared.
                    isWorkshared = true;
                    modelPath = ModelPathUtils.ConvertCloudGUIDsToCloudPath(
                        string.Equals(row.Region, StringTable.CachedString869(), StringComparison.OrdinalIgnoreCase)
                            ? ModelPathUtils.CloudRegionEMEA
                            : ModelPathUtils.CloudRegionUS,
                        row.ProjectGuid,
                        row.ModelGuid);
                }
                else
                {
                    if (!File.Exists(row.FullPath))
                        throw new FileNotFoundException(StringTable.CachedString883(), row.FullPath);
                    if (IsSavedInLaterVersion(row.FullPath, out string format))
                        throw new InvalidOperationException(StringTable.GetString2780() + (string.IsNullOrWhiteSpace(format) ? StringTable.GetString2803() : format) + StringTable.GetString2804());
                    var summary = CloudModelHelper.ReadFileInfoSummary(row.FullPath);
                    // A summary that could not be extracted counts as not workshared.
                    isWorkshared = summary.Extracted && summary.IsWorkshared;
                    modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(row.FullPath);
                }
                // keepAttached can only be true for a model that is not workshared. The open
                // therefore detaches exactly when options.DetachWorkshared is set and the model is
                // workshared.
                bool keepAttached = options.SaveViewIntoModel && !isWorkshared;
                var openOptions = new OpenOptions
                {
                    Audit = false,
                    AllowOpeningLocalByWrongUser = true,
                    IgnoreExtensibleStorageSchemaConflict = true,
                    OpenForeignOption = OpenForeignOption.DoNotOpen,
                    DetachFromCentralOption = keepAttached || !options.DetachWorkshared || !isWorkshared
                        ? DetachFromCentralOption.DoNotDetach
                        : DetachFromCentralOption.DetachAndPreserveWorksets
                };
                // All worksets are opened so that the exported view contains the whole model.
                openOptions.SetOpenWorksetsConfiguration(
                    new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets));
                document = application.OpenDocumentFile(modelPath, openOptions);
                if (document == null)
                    throw new InvalidOperationException(StringTable.CachedString884());
                openedHere = true;
            }
            // The view may be saved back into the model only when the model is not workshared, the
            // same condition that kept it attached on open.
            bool canSave = options.SaveViewIntoModel && !isWorkshared;
            try
            {
                // This call may create a view inside its own transaction, so the document must not
                // already have an open transaction.
                View3D view = ResolveExportView(document, options, out string message, out bool created);
                if (view == null)
                    throw new InvalidOperationException(message);
                row.ViewText = view.Name + (created ? StringTable.GetString2806() : StringTable.GetString2805());
                if (!string.IsNullOrEmpty(message))
                    row.Detail = message;
                // Cloud rows take their base name from the display file name and local rows from
                // the path, and the document title is used when either is blank.
                string baseName = row.IsCloud
                    ? Path.GetFileNameWithoutExtension(row.FileName ?? StringTable.cv())
                    : Path.GetFileNameWithoutExtension(row.FullPath);
                if (string.IsNullOrWhiteSpace(baseName))
                    baseName = document.Title;
                string exportName = SanitizeFileName(baseName + options.FileSuffix);
                string outputPath = Path.Combine(options.OutputFolder, exportName + StringTable.GetString2807());
                // The old output is deleted first and its write time is remembered. If the delete
                // failed and the export wrote nothing new, the unchanged time reveals that.
                long previousTicks = 0;
                try
                {
                    if (File.Exists(outputPath))
                    {
                        previousTicks = new FileInfo(outputPath).LastWriteTimeUtc.Ticks;
                        File.Delete(outputPath);
                    }
                }
                catch { }
                // Document.Export writes into the folder under exportName. outputPath assumes the
                // export adds the string-table extension to that name.
                document.Export(options.OutputFolder, exportName, CreateExportOptions(options, view));
                var output = new FileInfo(outputPath);
                if (!output.Exists)
                    throw new InvalidOperationException(StringTable.GetString2808() + outputPath + StringTable.GetString2809());
                if (output.Length == 0)
                    throw new InvalidOperationException(StringTable.GetString2810());
                // previousTicks is non-zero only when an earlier file existed. A matching time
                // means the file on disk is still the old one.
                if (previousTicks != 0 && output.LastWriteTimeUtc.Ticks == previousTicks)
                    throw new InvalidOperationException(StringTable.GetString2811());
                row.OutputText = output.Name + StringTable.StringAt640() + FormatSize(output.Length);
                // The model is saved only when a new view was created and saving was requested.
                // For a workshared model, the detail explains instead why the view was not saved.
                if (created && options.SaveViewIntoModel)
                {
                    if (!canSave) row.Detail = StringTable.GetString2812();
                    else
                    {
                        try { document.Save(); row.Detail = StringTable.GetString2813(); }
                        catch (Exception ex) { row.Detail = StringTable.GetString2814() + ex.Message; }
                    }
                }
                // A note is appended to any existing detail, through a separator, when the
                // document was already open and so was not reopened.
                if (!openedHere)
                    row.Detail = (string.IsNullOrEmpty(row.Detail) ? StringTable.cv() : row.Detail + StringTable.CachedString784()) + StringTable.GetString2815();
            }
            finally
            {
                // A document that was already open belongs to the user and stays open.
                if (openedHere)
                    try { document.Close(false); } catch { }
            }
        }
        /// <summary>
        /// Finds an open, valid, non-linked project document matching the row: cloud rows by
        /// project and model GUID, local rows by a case-insensitive full-path match. A document
        /// that throws while being checked is skipped, and null is returned when nothing matches.
        /// </summary>
        private static Document FindOpenDocument(Autodesk.Revit.ApplicationServices.Application application, PELBEZA.Models.NwcExportRow row)
        {
            if (application == null || row == null)
                return null;
            try
            {
                foreach (Document document in application.Documents)
                {
                    try
                    {
                        if (document == null || !document.IsValidObject)
                            continue;
                        if (document.IsLinked || document.IsFamilyDocument)
                            continue;
                        if (row.IsCloud)
                        {
                            if (!document.IsModelInCloud)
                                continue;
                            ModelPath cloudPath = document.GetCloudModelPath();
                            if (cloudPath == null || !cloudPath.CloudPath)
                                continue;
                            if (cloudPath.GetProjectGUID() == row.ProjectGuid && cloudPath.GetModelGUID() == row.ModelGuid)
                                return document;
                        }
                        else
                        {
                            if (string.IsNullOrWhiteSpace(row.FullPath))
                                continue;
                            if (string.Equals(document.PathName, row.FullPath, StringComparison.OrdinalIgnoreCase))
                                return document;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Returns the view to export, or null with a reason in message. created reports whether a
        /// new view was made. ExistingOnly returns the best match or null. ReusePreferExisting
        /// returns the best match when there is one. Every other case creates a new isometric view,
        /// named after the requested name and set up from a template or from default settings.
        /// </summary>
        private static View3D ResolveExportView(Document document, PELBEZA.Models.NwcRunOptions options, out string message, out bool created)
        {
            message = StringTable.cv();
            created = false;
            string viewName = (options.ViewName ?? StringTable.cv()).Trim();
            if (viewName.Length == 0)
            {
                message = StringTable.GetString2816();
                return null;
            }
            List<View3D> matches = FindView3Ds(document, viewName, options.MatchViewNameContains);
            View3D existing = matches.FirstOrDefault();
            // When several views match, message names the chosen view and up to four others,
            // adding an extra marker when there are more than five matches. A successful export
            // later copies this note into row.Detail.
            if (matches.Count > 1)
                message = matches.Count.ToString() + StringTable.GetString2817() + viewName + StringTable.GetString2818() + existing.Name + StringTable.GetString2819() + string.Join(StringTable.CachedString716(), matches.Skip(1).Take(4).Select(match => match.Name)) + (matches.Count > 5 ? StringTable.GetString2820() : StringTable.cv());
            if (options.ViewMode == PELBEZA.Models.NwcViewMode.ExistingOnly)
            {
                if (existing == null)
                    message = options.MatchViewNameContains ? StringTable.GetString2823() + viewName + StringTable.GetString2824() : StringTable.GetString2821() + viewName + StringTable.GetString2822();
                return existing;
            }
            if (options.ViewMode == PELBEZA.Models.NwcViewMode.ReusePreferExisting && existing != null)
                return existing;
            ViewFamilyType viewFamilyType = new FilteredElementCollector(document)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(familyType => familyType.ViewFamily == ViewFamily.ThreeDimensional);
            // A new 3D view needs a three-dimensional view family type, and a model without one
            // cannot get a created view.
            if (viewFamilyType == null)
            {
                message = StringTable.GetString2825();
                return null;
            }
            string newName = viewName;
            // When a matching view exists, a numbered name is tried from 2 upward. The first
            // candidate is the plain name, so under a contains match the plain name is kept if no
            // view has exactly that name. The loop stops at suffix 100, so the last name it can
            // produce ends in 99.
            if (existing != null)
            {
                int suffix = 2;
                while (FindViewByName(document, newName) != null && suffix < 100)
                    newName = viewName + StringTable.StringAt698() + (suffix++).ToString();
            }
            View3D view;
            using (Transaction transaction = new Transaction(document, StringTable.GetString2826()))
            {
                transaction.Start();
                view = View3D.CreateIsometric(document, viewFamilyType.Id);
                if (view == null)
                {
                    transaction.RollBack();
                    message = StringTable.GetString2827();
                    return null;
                }
                // A failed rename, for example when the name is taken, leaves the view with its
                // default name.
                try { view.Name = newName; } catch { }
                bool templateApplied = false;
                string templateName = (options.ViewTemplateName ?? StringTable.cv()).Trim();
                if (templateName.Length > 0)
                {
                    List<View> templates = new FilteredElementCollector(document)
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .Where(candidate => candidate.IsTemplate)
                        .ToList();
                    // In contains mode, template candidates are ranked with an exact name first,
                    // then the shortest name, then alphabetically. In exact mode, the first
                    // case-insensitive equal name is taken.
                    View template = options.MatchViewNameContains
                        ? templates
                            .Where(candidate => (candidate.Name ?? StringTable.cv()).IndexOf(templateName, StringComparison.OrdinalIgnoreCase) >= 0)
                            .OrderBy(candidate => string.Equals(candidate.Name, templateName, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                            .ThenBy(candidate => (candidate.Name ?? StringTable.cv()).Length)
                            .ThenBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
                            .FirstOrDefault()
                        : templates.FirstOrDefault(candidate => string.Equals(candidate.Name, templateName, StringComparison.OrdinalIgnoreCase));
                    if (template != null)
                    {
                        try { view.ViewTemplateId = template.Id; templateApplied = true; }
                        catch { }
                    }
                }
                // Default settings and visibility options are applied only when no template was
                // applied.
                if (!templateApplied)
                {
                    try { view.DetailLevel = ViewDetailLevel.Fine; } catch { }
                    try { view.Discipline = ViewDiscipline.Coordination; } catch { }
                    try { view.DisplayStyle = DisplayStyle.Shading; } catch { }
                    ApplyVisibilityOptions(view, options);
                }
                transaction.Commit();
            }
            created = true;
            return view;
        }
        /// <summary>
        /// Hides annotation and imported categories when asked. Link categories are hidden only
        /// when HideRevitLinks is set and links are not being exported, so exported links are never
        /// hidden.
        /// </summary>
        private static void ApplyVisibilityOptions(View3D view, PELBEZA.Models.NwcRunOptions options)
        {
            if (options.HideAnnotation)
            {
                try { view.AreAnnotationCategoriesHidden = true; }
                catch { }
            }
            if (options.HideCadImports)
            {
                try { view.AreImportCategoriesHidden = true; }
                catch { }
            }
            if (!options.HideRevitLinks || options.ExportLinks)
                return;
            // The second category is given by its numeric value, and each category is hidden only
            // when the view allows it.
            foreach (var category in new[]
                     {
                         BuiltInCategory.OST_RvtLinks,
                         (BuiltInCategory)(-2000982)
                     })
            {
                try
                {
                    ElementId categoryId = new ElementId(category);
                    if (view.CanCategoryBeHidden(categoryId))
                        view.SetCategoryHidden(categoryId, true);
                }
                catch { }
            }
        }
        /// <summary>
        /// Returns non-template 3D views matching the name, ignoring case. Exact mode keeps the
        /// collector's order. Contains mode ranks an exact match first, then names starting with
        /// the text, then shorter names, then alphabetically. For example, searching "Coord" orders
        /// "Coord", "Coord 2", "Coord Export", "My Coord".
        /// </summary>
        private static List<View3D> FindView3Ds(Document document, string viewName, bool matchContains)
        {
            var views = new FilteredElementCollector(document)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .Where(view => !view.IsTemplate)
                .ToList();
            if (!matchContains)
                return views
                    .Where(view => string.Equals(view.Name, viewName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            return views
                .Where(view => (view.Name ?? StringTable.cv()).IndexOf(viewName, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(view => string.Equals(view.Name, viewName, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(view => (view.Name ?? StringTable.cv()).StartsWith(viewName, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(view => (view.Name ?? StringTable.cv()).Length)
                .ThenBy(view => view.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        /// <summary>
        /// Checks every view, including templates and non-3D views, so a new name cannot clash with
        /// any existing view name, ignoring case.
        /// </summary>
        private static View FindViewByName(Document document, string viewName)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(View))
                .Cast<View>()
                .FirstOrDefault(view => string.Equals(view.Name, viewName, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Maps the run options onto Navisworks export options that limit the export to the given
        /// view, using shared or internal coordinates.
        /// </summary>
        private static NavisworksExportOptions CreateExportOptions(PELBEZA.Models.NwcRunOptions options, View3D view)
        {
            var exportOptions = new NavisworksExportOptions
            {
                ExportScope = NavisworksExportScope.View,
                ViewId = view.Id,
                Coordinates = options.UseSharedCoordinates
                    ? NavisworksCoordinates.Shared
                    : NavisworksCoordinates.Internal,
                ConvertElementProperties = options.ConvertElementProperties,
                DivideFileIntoLevels = options.DivideFileIntoLevels,
                ExportElementIds = options.ExportElementIds,
                ExportLinks = options.ExportLinks,
                ExportParts = options.ExportParts,
                ExportRoomAsAttribute = options.ExportRoomAsAttribute,
                ExportRoomGeometry = options.ExportRoomGeometry,
                ExportUrls = options.ExportUrls,
                ConvertLights = options.ConvertLights,
                ConvertLinkedCADFormats = options.ConvertLinkedCadFormats,
                FindMissingMaterials = options.FindMissingMaterials,
                Parameters = ParseParameterScope(options.ParameterScope)
            };
            // The faceting factor is kept within 1 to 10 where needed. For example, 0 or NaN
            // becomes 1.0, 25 becomes 10.0 and 3.5 stays as it is.
            double facetingFactor = options.FacetingFactor;
            if (facetingFactor <= 0 || double.IsNaN(facetingFactor))
                facetingFactor = 1.0;
            if (facetingFactor > 10.0)
                facetingFactor = 10.0;
            try { exportOptions.FacetingFactor = facetingFactor; } catch { }
            return exportOptions;
        }
        /// <summary>
        /// Two string-table values select None and All, ignoring case. Anything else, including
        /// null, selects Elements.
        /// </summary>
        private static NavisworksParameters ParseParameterScope(string scope)
        {
            if (string.Equals(scope, StringTable.GetString2828(), StringComparison.OrdinalIgnoreCase))
                return NavisworksParameters.None;
            if (string.Equals(scope, StringTable.e(), StringComparison.OrdinalIgnoreCase))
                return NavisworksParameters.All;
            return NavisworksParameters.Elements;
        }
        /// <summary>
        /// Replaces each character that is not valid in a file name with '_' and trims the result.
        /// For example, "A/B:C" becomes "A_B_C". Blank input, or a result that trims to nothing,
        /// returns the string-table default name.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return StringTable.GetString2829();
            char[] invalidChars = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(name.Length);
            foreach (char character in name)
                builder.Append(Array.IndexOf(invalidChars, character) >= 0 ? '_' : character);
            string result = builder.ToString().Trim();
            return result.Length == 0 ? StringTable.GetString2829() : result;
        }
    }
}
