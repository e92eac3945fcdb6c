/*
 * Finds string parameter values that contain or equal a search text across a chosen set of
 * elements, and writes edited values back. CollectScopeElements supplies the elements, and
 * SearchParameters turns matching writable parameters into ParamHitRow entries. ReplaceText
 * computes a new value for a row, and ApplyReplacements sets each row's NewValue in its own
 * subtransaction within one transaction. During a search, a small text file in local application
 * data names the element being read. It is deleted when the search ends, so ReadAndClearLog finds
 * text only if a search did not finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PELBEZA.Models;

namespace ElementPlacement
{
    public static class ParameterSearch
    {
        /// <summary>
        /// Shared by WriteStash, ClearStash and ReadAndClearLog. A search overwrites it once for
        /// every element and type it reads.
        /// </summary>
        private static readonly string stashPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PELBEZA", "revit_update_stash.txt");

        /// <summary>
        /// Overwrites the stash with the element's id, category, CLR type, family name and local
        /// time, using "-" for any part that cannot be read. All failures are swallowed, including
        /// creating the folder, so the search carries on.
        /// </summary>
        private static void WriteStash(Element element)
        {
            try
            {
                string folder = Path.GetDirectoryName(stashPath);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                string elementId = "-";
                string category = "-";
                string clrType = "-";
                string family = "-";
                try { elementId = ElementSelection.ToIdText(element.Id); } catch { }
                try { category = element.Category != null ? element.Category.Name : "-"; } catch { }
                try { clrType = element.GetType().Name; } catch { }
                try { family = (element as FamilyInstance)?.Symbol?.Family?.Name ?? "-"; } catch { }

                string text = "ElementId=" + elementId + Environment.NewLine
                            + "Category=" + category + Environment.NewLine
                            + "Type=" + clrType + Environment.NewLine
                            + "Family=" + family + Environment.NewLine
                            + "Saved=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                File.WriteAllText(stashPath, text);
            }
            catch { }
        }

        /// <summary>
        /// Returns the stash text once and deletes the file. It returns null when there is no file
        /// or when the file cannot be read or deleted.
        /// </summary>
        public static string ReadAndClearLog()
        {
            try
            {
                if (!File.Exists(stashPath)) return null;
                string text = File.ReadAllText(stashPath);
                File.Delete(stashPath);
                return text;
            }
            catch { return null; }
        }

        private static void ClearStash()
        {
            try { if (File.Exists(stashPath)) File.Delete(stashPath); } catch { }
        }

        /// <summary>
        /// Selection scope returns the selected elements as they are, element types included.
        /// ActiveView uses the active view's collector and falls back to the whole document when
        /// there is no active view. Any other scope scans the whole document. Both collector scopes
        /// exclude element types, link instances and elements without a category.
        /// </summary>
        public static List<Element> CollectScopeElements(UIDocument uidoc, ReplaceScope scope)
        {
            List<Element> list = new List<Element>();
            if (uidoc == null) return list;
            Document doc = uidoc.Document;

            if (scope == ReplaceScope.Selection)
            {
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                {
                    Element e = doc.GetElement(id);
                    if (e != null) list.Add(e);
                }
                return list;
            }

            FilteredElementCollector fec = scope == ReplaceScope.ActiveView && uidoc.ActiveView != null
                ? new FilteredElementCollector(doc, uidoc.ActiveView.Id)
                : new FilteredElementCollector(doc);
            return fec.WhereElementIsNotElementType()
                      .ToElements()
                      .Where(e => !(e is RevitLinkInstance))
                      .Where(HasCategory)
                      .ToList();
        }

        private static bool HasCategory(Element e)
        {
            try { return e.Category != null; }
            catch { return false; }
        }

        /// <summary>
        /// Returns an empty result when the document, the element list or the find text is missing.
        /// Progress is reported every 500 elements and on the last one. Cancel is checked before
        /// each element; if it fires, the partial result is returned with Cancelled set. The name
        /// filter, if given, matches parameter names case-insensitively, while caseSensitive
        /// governs only the value test. With includeTypes, each element's type is scanned the first
        /// time it is seen, and the instance that led to it becomes the row's ShowIdText.
        /// </summary>
        public static ParamSearchResult SearchParameters(Document doc, List<Element> elements, string find, bool caseSensitive, bool exactTextMatch, bool includeTypes, ICollection<string> onlyParamNames, Func<bool> cancel, Action<int, int> progress)
        {
            ParamSearchResult rr = new ParamSearchResult();
            if (doc == null || elements == null || string.IsNullOrEmpty(find)) return rr;
            StringComparison comp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            HashSet<string> nameFilter = null;
            if (onlyParamNames != null && onlyParamNames.Count > 0)
                nameFilter = new HashSet<string>(onlyParamNames, StringComparer.OrdinalIgnoreCase);
            Dictionary<long, int> typeCounts = null;
            HashSet<long> doneTypes = new HashSet<long>();
            int scanned = 0;

            foreach (Element e in elements)
            {
                if (cancel != null && cancel()) { rr.Cancelled = true; ClearStash(); return rr; }
                scanned++;
                if (progress != null && (scanned % 500 == 0 || scanned == elements.Count)) progress(scanned, elements.Count);
                rr.ElementsScanned++;
                // The stash is written before each parameter read. ClearStash removes it on both
                // the normal and the cancelled exit.
                WriteStash(e);
                ScanParameterSet(e, e, ParamOwner.Instance, 0, find, comp, exactTextMatch, nameFilter, rr);

                if (!includeTypes) continue;
                ElementId typeId;
                try { typeId = e.GetTypeId(); }
                catch { continue; }
                if (typeId == null || typeId == ElementId.InvalidElementId) continue;
                long typeIdValue = ElementSelection.ToIdValue(typeId);
                if (!doneTypes.Add(typeIdValue)) continue;
                Element type = doc.GetElement(typeId);
                if (type == null) continue;

                // The instance count table is built once, on the first type, by walking every
                // non-type element in the document. A type missing from the table counts as 1.
                if (typeCounts == null) typeCounts = BuildTypeInstanceCounts(doc);
                int count;
                if (!typeCounts.TryGetValue(typeIdValue, out count)) count = 1;
                rr.TypesScanned++;

                WriteStash(type);
                ScanParameterSet(type, e, ParamOwner.Type, count, find, comp, exactTextMatch, nameFilter, rr);
            }

            ClearStash();
            return rr;
        }

        /// <summary>
        /// Counts non-type elements per type id across the whole document, not only the search
        /// scope; three walls of one type give that type a count of 3. Elements whose type id
        /// cannot be read or is invalid are ignored.
        /// </summary>
        private static Dictionary<long, int> BuildTypeInstanceCounts(Document doc)
        {
            Dictionary<long, int> counts = new Dictionary<long, int>();
            FilteredElementCollector fec = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            foreach (Element inst in fec)
            {
                ElementId typeId;
                try { typeId = inst.GetTypeId(); }
                catch { continue; }
                if (typeId == null || typeId == ElementId.InvalidElementId) continue;
                long key = ElementSelection.ToIdValue(typeId);
                int c;
                counts[key] = counts.TryGetValue(key, out c) ? c + 1 : 1;
            }
            return counts;
        }

        /// <summary>
        /// Reads the owner's parameters, but each row also carries the show element's id, so a type
        /// hit can point at the instance it came from. Affected is 0 for instance hits.
        /// ParametersRead counts every non-null parameter before the name and storage filters
        /// apply. Only non-empty string values are tested.
        /// </summary>
        private static void ScanParameterSet(Element owner, Element show, ParamOwner ownerKind, int affected, string find, StringComparison comp, bool exactTextMatch, HashSet<string> nameFilter, ParamSearchResult rr)
        {
            ParameterSet set;
            try { set = owner.Parameters; }
            catch { return; }
            if (set == null) return;

            foreach (Parameter p in set)
            {
                if (p == null) continue;
                rr.ParametersRead++;

                if (nameFilter != null)
                {
                    string nm;
                    try { nm = p.Definition != null ? p.Definition.Name : null; } catch { nm = null; }
                    if (nm == null || !nameFilter.Contains(nm)) continue;
                }

                if (p.StorageType != StorageType.String) continue;

                string val;
                try { val = p.AsString(); }
                catch { continue; }
                if (string.IsNullOrEmpty(val)) continue;
                // Exact mode compares the whole value, while substring mode needs only a match
                // inside it. Find "A1" matches the value "A1" in both modes, but matches "Room A1"
                // only in substring mode.
                if (exactTextMatch ? !string.Equals(val, find, comp) : val.IndexOf(find, comp) < 0) continue;

                string name;
                try { name = p.Definition != null ? p.Definition.Name : "(unnamed)"; }
                catch { name = "(unnamed)"; }

                bool ro = false;
                bool noModify = false;
                // A parameter whose read-only state cannot be read is treated as read-only. One
                // whose modifiable flag cannot be read is not blocked by that flag.
                try { ro = p.IsReadOnly; }
                catch { ro = true; }
                try { noModify = !p.UserModifiable; }
                catch { }

                // Unwritable matches become Skipped text entries instead of hits, and each
                // parameter name and element display name pair is listed once.
                if (ro || noModify)
                {
                    string why = ro ? "read-only" : "not modifiable";
                    string entry = name + " on " + ElementDisplayName(owner) + " (" + why + ")";
                    if (!rr.Skipped.Contains(entry)) rr.Skipped.Add(entry);
                    continue;
                }

                // NewValue starts as the current value, so a row left unedited writes the same
                // text back.
                rr.Hits.Add(new ParamHitRow
                {
                    TargetIdText = ElementSelection.ToIdText(owner.Id),
                    ShowIdText = ElementSelection.ToIdText(show.Id),
                    ParameterName = name,
                    ElementName = ElementDisplayName(owner),
                    CategoryName = ElementCategoryName(owner),
                    Owner = ownerKind,
                    AffectedInstances = affected,
                    CurrentValue = val,
                    NewValue = val
                });
            }
        }

        /// <summary>
        /// Falls back to an id-based label when the name is empty or cannot be read.
        /// </summary>
        private static string ElementDisplayName(Element e)
        {
            try
            {
                string n = e.Name;
                return string.IsNullOrEmpty(n) ? "(unnamed, id " + ElementSelection.ToIdText(e.Id) + ")" : n;
            }
            catch { return "(unnamed, id " + ElementSelection.ToIdText(e.Id) + ")"; }
        }

        private static string ElementCategoryName(Element e)
        {
            try { return e.Category != null ? e.Category.Name : "-"; }
            catch { return "-"; }
        }

        /// <summary>
        /// Returns currentValue unchanged when it or find is empty, and a null replace removes the
        /// matches. In exact mode the whole value is replaced only when it equals find.
        /// Case-sensitive substring mode uses string.Replace. Otherwise the loop copies the text
        /// between matches found with an ordinal, case-insensitive search. For "Door door" with
        /// find "door" and replace "Gate", it finds 0, jumps to 4, finds 5, jumps to 9 and returns
        /// "Gate Gate".
        /// </summary>
        public static string ReplaceText(string currentValue, string find, string replace, bool caseSensitive, bool exactTextMatch)
        {
            if (string.IsNullOrEmpty(currentValue) || string.IsNullOrEmpty(find)) return currentValue;
            if (replace == null) replace = "";
            if (exactTextMatch)
            {
                StringComparison ec = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                return string.Equals(currentValue, find, ec) ? replace : currentValue;
            }
            if (caseSensitive) return currentValue.Replace(find, replace);

            StringBuilder sb = new StringBuilder();
            int pos = 0;
            while (pos < currentValue.Length)
            {
                int found = currentValue.IndexOf(find, pos, StringComparison.OrdinalIgnoreCase);
                if (found < 0)
                {
                    sb.Append(currentValue, pos, currentValue.Length - pos);
                    break;
                }
                sb.Append(currentValue, pos, found - pos);
                sb.Append(replace);
                // The search resumes after the match, so replacement text is never searched again.
                // Replacing "a" with "aa" therefore ends after one pass.
                pos = found + find.Length;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes each hit's NewValue in its own subtransaction inside one transaction, so a failed
        /// row is rolled back alone while the rest are kept. A row is found again by parsing
        /// TargetIdText and taking the element's first string parameter whose name matches exactly.
        /// Each row's Status is set to "Set" or to a reason. If the outer commit does not succeed,
        /// Written is reset to 0 and RolledBack is set. At the end, all collected failure texts are
        /// also copied to Warnings.
        /// </summary>
        public static ParamReplaceResult ApplyReplacements(Document doc, List<ParamHitRow> hits, Action<int, int> progress)
        {
            ParamReplaceResult rr = new ParamReplaceResult();
            if (doc == null || hits == null || hits.Count == 0)
            {
                rr.Warnings.Add("Nothing to write.");
                return rr;
            }

            FailureCollector failures = new FailureCollector();
            using (Transaction t = new Transaction(doc, "PELBEZA Update Parameter"))
            {
                t.Start();
                // Routes this transaction's failure handling to FailureCollector and clears the
                // failure state if the transaction is rolled back.
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(failures);
                fho.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(fho);

                int n = 0;
                foreach (ParamHitRow row in hits)
                {
                    n++;
                    if (progress != null && (n % 50 == 0 || n == hits.Count)) progress(n, hits.Count);

                    // Messages added after this mark are reported for this row only. When none
                    // arrive, the row's own error or the subtransaction status is used instead.
                    int failuresBefore = failures.Messages.Count;
                    SubTransaction st = new SubTransaction(doc);
                    st.Start();
                    bool ok = false;
                    string error = null;

                    Element elem = null;
                    // A TargetIdText that does not parse as a number is treated like a deleted
                    // element.
                    try { elem = doc.GetElement(ElementSelection.ToElementId(long.Parse(row.TargetIdText))); }
                    catch { elem = null; }

                    if (elem == null)
                    {
                        error = "Element no longer exists.";
                    }
                    else
                    {
                        Parameter p = null;
                        try
                        {
                            foreach (Parameter q in elem.Parameters)
                                if (q != null && q.Definition != null && q.StorageType == StorageType.String && q.Definition.Name == row.ParameterName) { p = q; break; }
                        }
                        catch { }

                        if (p == null)
                        {
                            error = "Parameter not found on the element.";
                        }
                        else
                        {
                            try
                            {
                                ok = p.Set(row.NewValue ?? "");
                                if (!ok) error = "Parameter rejected the new value.";
                            }
                            catch (Exception ex)
                            {
                                error = ex.GetType().Name + ": " + ex.Message;
                            }
                        }
                    }

                    TransactionStatus stStatus;
                    try
                    {
                        // Only a successful Set is committed, and every other outcome rolls the
                        // subtransaction back. If the commit or rollback throws, the row still
                        // counts as failed.
                        stStatus = ok ? st.Commit() : st.RollBack();
                    }
                    catch (Exception ex)
                    {
                        ok = false;
                        stStatus = TransactionStatus.RolledBack;
                        error = error ?? (ex.GetType().Name + ": " + ex.Message);
                    }

                    if (ok && stStatus == TransactionStatus.Committed)
                    {
                        rr.Written++;
                        row.Status = "Set";
                    }
                    else
                    {
                        rr.Failed++;
                        List<string> newFailures = failures.Messages.Skip(failuresBefore).ToList();
                        string detail = newFailures.Count > 0
                            ? string.Join("; ", newFailures)
                            : (error ?? ("subtransaction ended " + stStatus.ToString() + ". Nothing was changed."));
                        row.Status = detail;
                        rr.Failures.Add(row.ParameterName + " on " + row.ElementName + " -> " + detail);
                    }
                }

                TransactionStatus outer = t.Commit();
                if (outer != TransactionStatus.Committed)
                {
                    rr.RolledBack = true;
                    rr.Written = 0;
                    rr.Failures.Add("The transaction ended with status " + outer.ToString() + ". Nothing was changed.");
                }
            }

            foreach (string w in failures.Messages) rr.Warnings.Add(w);
            return rr;
        }

        /// <summary>
        /// Records the text of each warning and deletes the warning, so it does not stop the
        /// commit. Errors are recorded with an "Error: " prefix but left in place. Each text is
        /// stored once, and processing always continues.
        /// </summary>
        private sealed class FailureCollector : IFailuresPreprocessor
        {
            public readonly List<string> Messages = new List<string>();

            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                foreach (FailureMessageAccessor fm in fa.GetFailureMessages())
                {
                    string text;
                    try { text = fm.GetDescriptionText(); }
                    catch { text = "(failure)"; }

                    if (fm.GetSeverity() == FailureSeverity.Warning)
                    {
                        if (!Messages.Contains(text)) Messages.Add(text);
                        fa.DeleteWarning(fm);
                    }
                    else
                    {
                        if (!Messages.Contains("Error: " + text)) Messages.Add("Error: " + text);
                    }
                }
                return FailureProcessingResult.Continue;
            }
        }
    }
}
