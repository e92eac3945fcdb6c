/*
 * Lists a document's project and shared parameters for renaming, applies renames inside one Revit
 * transaction, and patches matching names in the shared parameter text file. BuildRenameRows joins
 * three sources: the document's ParameterElements, the binding map keyed by parameter name, and
 * the GUIDs found in the application's shared parameter file. RenameParameters takes element ids
 * with new names and changes the model. UpdateSharedParameterFile takes a GUID-to-name map and
 * rewrites only the file, after first copying it to a backup. The file is decoded and re-encoded
 * with its detected encoding, keeping its BOM and its line ending style.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using PELBEZA.Models;

namespace ElementPlacement
{
    public class ParameterRenamer
    {
        /// <summary>
        /// Builds one row per non-global parameter element, sorted by the row's KindText and then
        /// by Name, both case-insensitively. Elements whose name cannot be read or is blank are
        /// dropped. A failed GUID or definition read only leaves that field null or "-". Name
        /// starts equal to OriginalName, so the two differ only once a caller edits Name.
        /// </summary>
        public List<ParameterRenameRow> BuildRenameRows(Document doc, Autodesk.Revit.ApplicationServices.Application app)
        {
            List<ParameterRenameRow> rows = new List<ParameterRenameRow>();
            Dictionary<string, string> boundText = BindingsByName(doc);
            HashSet<string> sharedFileGuids = SharedFileGuids(app);
            List<ParameterElement> paramElements = new FilteredElementCollector(doc)
                .OfClass(typeof(ParameterElement))
                .Cast<ParameterElement>()
                .ToList();
            foreach (ParameterElement pe in paramElements)
            {
                if (pe is GlobalParameter) continue;
                string name;
                try { name = pe.Name; } catch { continue; }
                if (string.IsNullOrWhiteSpace(name)) continue;
                SharedParameterElement spe = pe as SharedParameterElement;
                string guid = null;
                if (spe != null) { try { guid = spe.GuidValue.ToString(); } catch { } }
                InternalDefinition def = null;
                try { def = pe.GetDefinition(); } catch { }
                string spec = SpecTypeIdString(def);
                string bound;
                // The binding lookup is by name and ignores case, and a parameter with no binding
                // shows "-". InSharedFile needs a GUID, so a project parameter, which has none, is
                // never marked as being in the shared file.
                rows.Add(new ParameterRenameRow
                {
                    ParameterId = pe.Id,
                    Guid = guid,
                    IsShared = spe != null,
                    SpecName = spec,
                    OriginalName = name,
                    Name = name,
                    BoundText = boundText.TryGetValue(name, out bound) ? bound : "-",
                    InSharedFile = guid != null && sharedFileGuids.Contains(guid),
                });
            }
            return rows.OrderBy(r => r.KindText, StringComparer.OrdinalIgnoreCase)
                       .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                       .ToList();
        }

        /// <summary>
        /// Reduces a definition's data type id to its middle word. For "abc:length-xyz", the part
        /// after the last colon is "length-xyz", and the text before its first dash gives "length".
        /// If the dash is at position 0 or missing, the whole tail is kept. A null definition, a
        /// null data type or any exception gives "-".
        /// </summary>
        private static string SpecTypeIdString(Definition def)
        {
            if (def == null) return "-";
            try
            {
                string tid = def.GetDataType()?.TypeId ?? "-";
                string tail = tid.Split(':').LastOrDefault() ?? tid;
                int dash = tail.IndexOf('-');
                return dash > 0 ? tail.Substring(0, dash) : tail;
            }
            catch { return "-"; }
        }

        // Parameter name -> "Instance, bound to N categories" / "Type, bound to ...".
        private static Dictionary<string, string> BindingsByName(Document doc)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    Definition def = it.Key;
                    if (def == null) continue;
                    string kind = it.Current is InstanceBinding ? "Instance" : "Type";
                    int catCount = 0;
                    try
                    {
                        ElementBinding eb = it.Current as ElementBinding;
                        if (eb != null) foreach (Category c in eb.Categories) catCount++;
                    }
                    catch { }
                    // An instance binding to 3 categories gives "Instance, bound to 3 categories",
                    // and one category gives "Instance, bound to 1 category". With no countable
                    // categories only the kind is stored. Names are matched case-insensitively, so
                    // a later binding with the same name overwrites an earlier one.
                    map[def.Name] = catCount > 0 ? $"{kind}, bound to {catCount} categor{(catCount == 1 ? "y" : "ies")}" : kind;
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Collects the GUID of every external definition in the application's shared parameter
        /// file, compared case-insensitively with the GUID strings built in BuildRenameRows. No
        /// file, or a failure while opening or walking it, yields an empty or partial set rather
        /// than an error.
        /// </summary>
        private static HashSet<string> SharedFileGuids(Autodesk.Revit.ApplicationServices.Application app)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                DefinitionFile file = app.OpenSharedParameterFile();
                if (file == null) return set;
                foreach (DefinitionGroup group in file.Groups)
                    foreach (Definition d in group.Definitions)
                        if (d is ExternalDefinition ed) { try { set.Add(ed.GUID.ToString()); } catch { } }
            }
            catch { }
            return set;
        }

        /// <summary>
        /// Renames all given parameter elements in one transaction, which is committed even when
        /// some renames fail, so the successful ones are kept. A failure or a missing element adds
        /// a warning instead of stopping the loop. The returned count covers only names that
        /// actually changed.
        /// </summary>
        public (int applied, List<string> warnings) RenameParameters(Document doc, List<(ElementId Id, string NewName)> changes)
        {
            int applied = 0;
            List<string> warnings = new List<string>();
            using (Transaction tx = new Transaction(doc, "PELBEZA - Parameter Rename"))
            {
                tx.Start();
                foreach (var (id, newName) in changes)
                {
                    string original = "(unknown)";
                    try
                    {
                        ParameterElement pe = doc.GetElement(id) as ParameterElement;
                        if (pe == null) { warnings.Add("A parameter no longer exists in the model."); continue; }
                        original = pe.Name;
                        // The comparison is ordinal, so a change of case only, such as "width" to
                        // "Width", is still applied.
                        if (string.Equals(original, newName, StringComparison.Ordinal)) continue;
                        pe.Name = newName;
                        applied++;
                    }
                    catch (Exception ex) { warnings.Add($"Could not rename '{original}' to '{newName}': {TrimMessage(ex.Message)}"); }
                }
                tx.Commit();
            }
            return (applied, warnings);
        }

        /// <summary>
        /// Keeps only the first line of an exception message, trimmed, so "Bad name\r\nat ..."
        /// becomes "Bad name". A null or empty message gives "-".
        /// </summary>
        private static string TrimMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return "-";
            int nl = message.IndexOfAny(new[] { '\r', '\n' });
            return (nl >= 0 ? message.Substring(0, nl) : message).Trim();
        }

        /// <summary>
        /// Returns the number of PARAM rows renamed, or 0 when nothing was written; an early exit
        /// leaves the file unchanged. Rows are tab-separated, with the GUID in the second cell and
        /// the name in the third. The steps run in order: read, decode, patch in memory, back up,
        /// then overwrite. A failed backup therefore stops before any write, and a failed write
        /// reports where the backup is.
        /// </summary>
        public int UpdateSharedParameterFile(string path, Dictionary<string, string> guidToName, out string backupPath, out List<string> warnings)
        {
            backupPath = null;
            warnings = new List<string>();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                warnings.Add("Shared parameter file not found: " + (path ?? "(none)"));
                return 0;
            }
            if (guidToName == null || guidToName.Count == 0) return 0;

            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception ex) { warnings.Add("Could not read the shared parameter file (it may be locked): " + TrimMessage(ex.Message)); return 0; }

            Encoding encoding = DetectEncoding(bytes);
            string text;
            try { text = encoding.GetString(bytes).TrimStart('\uFEFF'); }
            catch (Exception ex) { warnings.Add("Could not decode the shared parameter file: " + TrimMessage(ex.Message)); return 0; }

            // If any CRLF appears, every line is rejoined with CRLF on write, so a file mixing
            // both endings comes back with CRLF throughout.
            string newline = text.Contains("\r\n") ? "\r\n" : "\n";
            string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

            // Gathers every name already in the file so that a rename cannot create a duplicate.
            // The set is updated as rows are patched, so a name freed by one row can be taken by a
            // later one.
            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int scan = 0; scan < lines.Length; scan++)
            {
                string[] scanCells = lines[scan].Split('\t');
                if (scanCells.Length > 2 && scanCells[0] == "PARAM") existing.Add(scanCells[2]);
            }

            int patched = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                string[] cells = lines[i].Split('\t');
                if (cells.Length <= 2 || cells[0] != "PARAM") continue;
                string guid = cells[1];
                string newName;
                if (!guidToName.TryGetValue(guid, out newName)) continue;
                string current = cells[2];
                if (string.Equals(current, newName, StringComparison.Ordinal)) continue;
                // A rename that changes only case skips the clash check, since the name it
                // collides with case-insensitively is its own.
                if (!string.Equals(current, newName, StringComparison.OrdinalIgnoreCase) && existing.Contains(newName))
                {
                    warnings.Add($"Could not rename '{current}' to '{newName}': name already used" + " by another parameter - file row skipped.");
                    continue;
                }
                existing.Remove(current);
                existing.Add(newName);
                cells[2] = newName;
                lines[i] = string.Join("\t", cells);
                patched++;
            }

            if (patched == 0) return 0;

            try
            {
                // The backup name adds a local timestamp. File.Copy with overwrite false fails
                // rather than replace an existing backup made in the same second.
                backupPath = path + ".pelbeza-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak";
                File.Copy(path, backupPath, false);
            }
            catch (Exception ex) { warnings.Add("Shared file backup failed; file left untouched: " + TrimMessage(ex.Message)); backupPath = null; return 0; }

            try { File.WriteAllBytes(path, EncodeWithPreamble(string.Join(newline, lines), encoding, bytes)); }
            catch (Exception ex) { warnings.Add("Could not rewrite the shared parameter file: " + TrimMessage(ex.Message) + " Backup kept at " + backupPath); return 0; }

            return patched;
        }

        /// <summary>
        /// The UTF-32 LE check must come before the UTF-16 LE check, because both start with FF FE.
        /// Without a recognised BOM, the bytes are read as UTF-8. The UTF-16 and UTF-32 encodings
        /// throw on invalid bytes, and the caller reports that as a decode failure.
        /// </summary>
        private static Encoding DetectEncoding(byte[] data)
        {
            if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xFE && data[2] == 0x00 && data[3] == 0x00) return new UTF32Encoding(false, true);
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE) return new UnicodeEncoding(false, true);
            if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF) return new UnicodeEncoding(true, true);
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) return new UTF8Encoding(true);
            return new UTF8Encoding(false);
        }

        /// <summary>
        /// Re-adds a BOM only when the original bytes started with one, using the detected
        /// encoding's own preamble. A UTF-32 LE file matches the FF FE test, and its encoding's
        /// preamble restores all four bytes. Files without a BOM are written back without one.
        /// </summary>
        private static byte[] EncodeWithPreamble(string text, Encoding encoding, byte[] original)
        {
            bool hadBom = (original.Length >= 2 && original[0] == 0xFF && original[1] == 0xFE)
                       || (original.Length >= 2 && original[0] == 0xFE && original[1] == 0xFF)
                       || (original.Length >= 3 && original[0] == 0xEF && original[1] == 0xBB && original[2] == 0xBF);
            byte[] body = encoding.GetBytes(text);
            if (!hadBom) return body;
            byte[] preamble = encoding.GetPreamble();
            if (preamble.Length == 0) return body;
            byte[] result = new byte[preamble.Length + body.Length];
            Buffer.BlockCopy(preamble, 0, result, 0, preamble.Length);
            Buffer.BlockCopy(body, 0, result, preamble.Length, body.Length);
            return result;
        }
    }
}
