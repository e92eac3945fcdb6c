/*
 * Audit checks over a Revit document, each taking an AuditContext and writing rows, counts, notes
 * or a skip reason to an AuditSectionWriter. WorksetAudits counts levels, grids and CAD imports.
 * It also resolves a datum workset by configured name or by a name heuristic, then lists elements
 * wrongly on it or datums off it. ParameterAudits measures each non-in-place family by saving a
 * temporary copy of it. It also scans the cached element list once per rules object into
 * empty-value and filled-value groups for six parameter kinds, and the Report wrappers all read
 * that one scan. Long loops poll context.Cancelled and context.OverBudget and stop with a skip or
 * a note.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;
using WallSplitting;

namespace Audit.Checks
{
    /// <summary>
    /// Datum and CAD checks; the two datum-workset checks each resolve the workset again on every
    /// call.
    /// </summary>
    public static class WorksetAudits
    {
        // ── Levels / grids ───────────────────────────────────────────────
        public static void CountLevels(AuditContext context, AuditSectionWriter writer)
        {
            // GetElementCount counts without building element objects; OfClass(Level) yields only
            // level instances, since level types are a separate class.
            int count = new FilteredElementCollector(context.Doc)
                .OfClass(typeof(global::Autodesk.Revit.DB.Level)).GetElementCount();
            // No rows are added here, so the count reaches the writer only through the override.
            writer.SetCountOverride(count);
        }

        public static void CountGrids(AuditContext context, AuditSectionWriter writer)
        {
            int count = new FilteredElementCollector(context.Doc)
                .OfClass(typeof(global::Autodesk.Revit.DB.Grid)).GetElementCount();
            writer.SetCountOverride(count);
        }

        // ── Imported CAD instances ───────────────────────────────────────
        public static void CountCategoryElements(AuditContext context, AuditSectionWriter writer)
        {
            // All rows go under one Element-kind finding, and seen is shared by every
            // AddElementRow call, so the reported count is the size of that set rather than the
            // number of collected instances.
            var finding = AuditRowFactory.GetFinding(writer, SubjectKind.Element);
            var seen = new HashSet<long>();
            // Every ImportInstance in the document is taken, with no category or view filter
            // applied.
            foreach (Element element in new FilteredElementCollector(context.Doc)
                .OfClass(typeof(ImportInstance))
                .WhereElementIsNotElementType())
                AuditRowFactory.AddElementRow(writer, finding, seen, context.Doc, element);
            writer.SetCountOverride(seen.Count);
        }

        // ── Datum objects vs datum workset ───────────────────────────────
        /// <summary>
        /// The datum workset found by the bundled name heuristic. On failure
        /// the reason note is placed in reason.
        /// </summary>
        public static Workset FindWorkset(Document doc, out string reason)
            => FindWorksetByName(doc, null, out reason);

        /// <summary>
        /// Resolves the datum workset from a configured name or, when none
        /// is configured, from the bundled name heuristic. On failure the
        /// reason note is placed in reason.
        /// </summary>
        public static Workset FindWorksetByName(Document doc, string worksetName, out string reason)
        {
            // reason stays null only on success; every path that returns null below sets it.
            reason = null;
            try
            {
                // A non-workshared document stops here, and the datum workset summary is not
                // appended to this reason.
                if (!doc.IsWorkshared)
                {
                    reason = StringTable.StringAt4248();
                    return null;
                }
                // Only user worksets are candidates, so view, family and standard worksets can
                // never be returned.
                var worksets = new FilteredWorksetCollector(doc)
                    .OfKind(WorksetKind.UserWorkset).ToList();
                // A blank or whitespace-only configured name counts as none and falls through to
                // the heuristic.
                if (!string.IsNullOrWhiteSpace(worksetName))
                {
                    // A configured name is used exactly.
                    var match = worksets.FirstOrDefault(candidate => string.Equals(candidate.Name,
                        worksetName.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (match != null) return match;
                    // The reason quotes the trimmed configured name between two table strings.
                    reason = StringTable.StringAt4249() + worksetName.Trim() + StringTable.StringAt4250();
                }
                else
                {
                    // The first user workset in collector order whose name contains both table
                    // substrings, compared case-insensitively, is returned; when several match,
                    // collector order decides.
                    foreach (var workset in worksets)
                    {
                        // A null workset name is replaced by the fallback string so IndexOf can't
                        // throw.
                        string name = workset.Name ?? StringTable.cv();
                        if (name.IndexOf(StringTable.CachedString1792(), StringComparison.OrdinalIgnoreCase) >= 0
                            && name.IndexOf(StringTable.StringAt4251(), StringComparison.OrdinalIgnoreCase) >= 0)
                            return workset;
                    }
                    reason = StringTable.StringAt4252();
                }
                // Both failure branches append a separator and the Level/Grid workset summary to
                // their reason.
                reason += StringTable.GetStringAt1606() + DescribeDatumWorksets(doc);
            }
            catch (Exception ex)
            {
                // Any exception replaces the whole reason with its message, and null is returned.
                reason = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Which worksets the Level and Grid instances live on (up to three
        /// names each).
        /// </summary>
        private static string DescribeDatumWorksets(Document doc)
        {
            try
            {
                // One workset table serves every lookup in both describe calls.
                var table = doc.GetWorksetTable();
                // For one element class: each element's workset name, duplicates removed, sorted
                // with the default string comparer, first three kept and joined by the table
                // separator; e.g. names B, A, C, D, A become A, B, C.
                Func<System.Type, string> describe = type => string.Join(StringTable.CachedString716(), new FilteredElementCollector(doc)
                    .OfClass(type)
                    .Select(element =>
                    {
                        // An element whose workset can't be read contributes a placeholder name
                        // instead of failing the whole description.
                        try { return table.GetWorkset(element.WorksetId).Name; }
                        catch { return StringTable.StringAt672(); }
                    })
                    .Distinct()
                    .OrderBy(n => n)
                    .Take(3));
                // Level names come first, then Grid names, each between table strings.
                return StringTable.StringAt4253() + describe(typeof(Level)) + StringTable.StringAt4254() + describe(typeof(Grid));
            }
            catch
            {
                // Any failure yields a fixed note, so the caller still gets a complete reason.
                return StringTable.StringAt4255();
            }
        }

        private static string GetDatumWorksetName(AuditContext context)
        {
            // Null Rules and a null ModelChecker section both give null, which FindWorksetByName
            // treats as no configured name.
            return context.Rules == null ? null : context.Rules.ModelChecker?.DatumWorksetName;
        }

        /// <summary>
        /// True for the datum instances themselves (Level/Grid).
        /// </summary>
        private static bool IsDatumElement(Element element)
            => element is global::Autodesk.Revit.DB.Level || element is Grid;

        /// <summary>
        /// Lists elements other than levels and grids that sit on the datum workset.
        /// </summary>
        public static void CountElementsOnDatumWorkset(AuditContext context, AuditSectionWriter writer)
        {
            // When no workset is found, the section is skipped with whatever reason the lookup
            // produced.
            Workset datumWorkset = FindWorksetByName(context.Doc, GetDatumWorksetName(context), out string reason);
            if (datumWorkset == null)
            {
                writer.MarkSkipped(reason);
                return;
            }
            // Worksets are compared by integer id value, resolved once before the loop.
            int datumWorksetId = datumWorkset.Id.IntegerValue;
            var finding = AuditRowFactory.GetFinding(writer, SubjectKind.Element);
            var seen = new HashSet<long>();
            int counter = 0;
            foreach (Element element in ElementCache.GetCachedElements(context))
            {
                // The counter is polled at 1024, 2048 and so on; on cancel or budget overrun the
                // section is marked skipped and the count override is never set.
                if ((++counter & 1023) == 0 && (context.Cancelled || context.OverBudget))
                {
                    writer.MarkSkipped(StringTable.StringAt4256());
                    return;
                }
                try
                {
                    // Elements on other worksets and the Level/Grid instances themselves are
                    // passed over; an exception on one element drops only that element.
                    if (element.WorksetId.IntegerValue != datumWorksetId || IsDatumElement(element)) continue;
                    AuditRowFactory.AddElementRow(writer, finding, seen, context.Doc, element);
                }
                catch
                {
                }
            }
            writer.SetCountOverride(seen.Count);
        }

        /// <summary>
        /// Lists level and grid instances whose workset is not the datum workset; this loop does no
        /// cancel polling.
        /// </summary>
        public static void CountLevelsGridsOffDatumWorkset(AuditContext context, AuditSectionWriter writer)
        {
            Workset datumWorkset = FindWorksetByName(context.Doc, GetDatumWorksetName(context), out string reason);
            if (datumWorkset == null)
            {
                writer.MarkSkipped(reason);
                return;
            }
            int datumWorksetId = datumWorkset.Id.IntegerValue;
            var finding = AuditRowFactory.GetFinding(writer, SubjectKind.Element);
            var seen = new HashSet<long>();
            // Levels precede grids in the rows because the two collectors are concatenated in that
            // order.
            foreach (Element element in new FilteredElementCollector(context.Doc)
                .OfClass(typeof(global::Autodesk.Revit.DB.Level))
                .Concat(new FilteredElementCollector(context.Doc)
                .OfClass(typeof(Grid))))
            {
                try
                {
                    if (element.WorksetId.IntegerValue == datumWorksetId) continue;
                    AuditRowFactory.AddElementRow(writer, finding, seen, context.Doc, element);
                }
                catch
                {
                }
            }
            writer.SetCountOverride(seen.Count);
        }
    }

    /// <summary>
    /// The model's family file sizes, and the checks of the configured and
    /// bundled metadata parameters for empty or filled values.
    /// </summary>
    public static class ParameterAudits
    {
        // The six parameter-check kinds - display names and the candidate
        // parameter names per kind.
        public enum ParameterKind
        {
            BoqCode,
            ActivityId,
            ElementId,
            MaterialBoq,
            ExtraOver,
            Description
        }

        /// <summary>
        /// Each display name is the same table string as the first candidate name of its kind.
        /// </summary>
        private static readonly Dictionary<ParameterKind, string> DisplayNames
            = new Dictionary<ParameterKind, string>
            {
                [ParameterKind.BoqCode] = StringTable.StringAt4273(),
                [ParameterKind.ActivityId] = StringTable.StringAt4274(),
                [ParameterKind.ElementId] = StringTable.StringAt4275(),
                [ParameterKind.MaterialBoq] = StringTable.StringAt4276(),
                [ParameterKind.ExtraOver] = StringTable.StringAt4277(),
                [ParameterKind.Description] = StringTable.StringAt4278(),
            };

        /// <summary>
        /// Two candidate names per kind, compared after NormalizeName with the model's parameter
        /// names; a kind's skip message lists them unnormalized.
        /// </summary>
        private static readonly Dictionary<ParameterKind, string[]> CandidateNames
            = new Dictionary<ParameterKind, string[]>
            {
                [ParameterKind.BoqCode] = new[] { StringTable.StringAt4273(), StringTable.StringAt4279() },
                [ParameterKind.ActivityId] = new[] { StringTable.StringAt4274(), StringTable.StringAt4280() },
                [ParameterKind.ElementId] = new[] { StringTable.StringAt4275(), StringTable.CachedString906() },
                [ParameterKind.MaterialBoq] = new[] { StringTable.StringAt4276(), StringTable.StringAt4281() },
                [ParameterKind.ExtraOver] = new[] { StringTable.StringAt4277(), StringTable.StringAt4282() },
                [ParameterKind.Description] = new[] { StringTable.StringAt4278(), StringTable.StringAt4283() },
            };

        /// <summary>
        /// Scan result cached per rules object - every check of the category
        /// reuses it instead of re-collecting the model. Cleared on a re-audit.
        /// </summary>
        private static readonly object CacheLock = new object();
        /// <summary>
        /// The Rules object the cached scan was built for, compared by reference and never by
        /// content.
        /// </summary>
        private static object cachedRules;

        /// <summary>
        /// One model scan's results keyed by kind; GetParameterGroups fills every kind's lists, so
        /// a lookup by any kind finds an entry.
        /// </summary>
        private sealed class ParameterGroups
        {
            /// <summary>
            /// Parameter names searched for each kind, in priority order.
            /// </summary>
            public readonly Dictionary<ParameterKind, List<string>> NamesByKind
                = new Dictionary<ParameterKind, List<string>>();
            /// <summary>
            /// Elements whose first found parameter of the kind shows a blank value after trimming.
            /// </summary>
            public readonly Dictionary<ParameterKind, List<Element>> ElementsWithEmptyValue
                = new Dictionary<ParameterKind, List<Element>>();
            /// <summary>
            /// Elements whose first found parameter shows a non-blank value; per kind, an element
            /// lands in at most one of the two lists.
            /// </summary>
            public readonly Dictionary<ParameterKind, List<Element>> ElementsWithValue
                = new Dictionary<ParameterKind, List<Element>>();
            // True when the scan stopped early on cancel/over-budget.
            public bool IsCancelled;
        }

        /// <summary>
        /// Guarded by CacheLock together with cachedRules; null means no scan is cached.
        /// </summary>
        private static ParameterGroups cachedGroups;

        /// <summary>
        /// Saves a copy of each non-in-place family, lists them largest first, and reports the
        /// total of the measured sizes.
        /// </summary>
        public static void AuditFamilySizes(AuditContext context, AuditSectionWriter writer)
        {
            Document doc = context.Doc;
            // EditFamily can't be called while the document is modifiable, such as inside an open
            // transaction, so the whole check is skipped instead.
            if (doc.IsModifiable)
            {
                writer.MarkSkipped(StringTable.StringAt4257());
                return;
            }
            // In-place families are excluded, and so is any family whose IsInPlace throws.
            var families = new FilteredElementCollector(doc).OfClass(typeof(Family))
                .Cast<Family>().Where(family =>
                {
                    try { return !family.IsInPlace; } catch { return false; }
                }).ToList();
            // Temp copies go in a nested folder under the user temp path; a failure to create it
            // is ignored here.
            string tempFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                StringTable.d(), StringTable.StringAt4258());
            try { System.IO.Directory.CreateDirectory(tempFolder); } catch { }
            var sizes = new List<KeyValuePair<Family, long>>();
            int failedCount = 0;
            int processed = 0;
            long totalBytes = 0;
            bool stopped = false;
            foreach (Family family in families)
            {
                // processed counts every family, measured or not, so progress can reach
                // families.Count.
                processed++;
                // Once cancelled or over budget, the remaining families are
                // listed without being measured.
                if (!stopped && (context.Cancelled || context.OverBudget)) stopped = true;
                // -1 marks both unmeasured and failed families, so once stopped, every remaining
                // family also adds to failedCount.
                long size = stopped ? -1 : MeasureFamilyFileSize(doc, family, tempFolder);
                if (size < 0) failedCount++; else totalBytes += size;
                sizes.Add(new KeyValuePair<Family, long>(family, size));
                // Progress is sent every tenth family; e.g. with 25 families only at 10 and 20, so
                // the last five send no update.
                if (processed % 10 == 0) context.Progress(writer.GetSection().Title, 0, 0, processed, families.Count);
            }
            var finding = AuditRowFactory.GetFinding(writer, SubjectKind.Element);
            // Largest first; failed or unmeasured entries at -1 sort last, and equal sizes are
            // ordered by family name with ordinal comparison.
            foreach (var entry in sizes.OrderByDescending(p => p.Value)
                .ThenBy(p => GetFamilyName(p.Key), StringComparer.Ordinal))
            {
                // A negative size prints a fixed table text instead of a kilobyte figure.
                string sizeText = entry.Value < 0 ? StringTable.StringAt4259()
                    : Formatting.FormatKilobytes(entry.Value);
                writer.AddRow(finding, AuditRowFactory.CreateRow(SubjectKind.Element,
                    ElementSelection.ToIdValue(entry.Key.Id), GetFamilyName(entry.Key), sizeText));
            }
            // The count covers all families, measured or not, while the result message totals only
            // the measured bytes.
            writer.SetCountOverride(families.Count);
            writer.SetResultMessage(Formatting.FormatKilobytes(totalBytes));
            if (stopped) writer.AddNote(StringTable.StringAt4260());
            // The note gives the count in a table format, then a singular or plural word chosen by
            // failedCount == 1.
            if (failedCount > 0)
                writer.AddNote(failedCount.ToString(StringTable.CachedString955()) + StringTable.StringAt4261()
                    + (failedCount == 1 ? StringTable.GetStringAt1478() : StringTable.GetString2875()) + StringTable.StringAt4262());
        }

        /// <summary>
        /// Name access is guarded, so sorting and row building get a string even when reading one
        /// family's name throws.
        /// </summary>
        private static string GetFamilyName(Family family)
        {
            try { return family.Name ?? StringTable.cv(); } catch { return StringTable.cv(); }
        }

        /// <summary>
        /// Serializes the family's RFA via EditFamily + Document.SaveAs to a
        /// temp file - the family document is closed without saving and the
        /// temp file deleted. Returns the file size in bytes, or -1 when the
        /// family can't be accessed.
        /// </summary>
        private static long MeasureFamilyFileSize(Document doc, Family family, string folder)
        {
            // A non-editable family, or one whose IsEditable throws, returns -1 without opening
            // anything.
            try { if (!family.IsEditable) return -1; }
            catch { return -1; }
            Document familyDoc = null;
            // A new GUID per call gives each measurement its own file name.
            string filePath = System.IO.Path.Combine(folder, Guid.NewGuid().ToString(StringTable.StringAt699())
                + StringTable.StringAt4263());
            try
            {
                familyDoc = doc.EditFamily(family);
                // OverwriteExistingFile lets SaveAs proceed even if a file of that name already
                // exists.
                familyDoc.SaveAs(filePath, new SaveAsOptions { OverwriteExistingFile = true });
                // The length is read before the finally block closes the family document and
                // deletes the file.
                return new FileInfo(filePath).Length;
            }
            catch
            {
                return -1;
            }
            finally
            {
                // Runs on success and failure alike: the family document is closed without saving,
                // then the temp file removed; errors in either are swallowed, so the size or -1
                // already chosen is returned.
                if (familyDoc != null) { try { familyDoc.Close(false); } catch { } }
                try { if (System.IO.File.Exists(filePath)) System.IO.File.Delete(filePath); }
                catch { }
            }
        }

        /// <summary>
        /// Drops the scan cache - called when a new audit session starts.
        /// </summary>
        public static void ClearCache()
        {
            // Both fields are reset inside the lock, so GetParameterGroups never sees one without
            // the other.
            lock (CacheLock)
            {
                cachedGroups = null;
                cachedRules = null;
            }
        }

        /// <summary>
        /// Returns the shared scan or builds it: name lists per kind first, then one pass over the
        /// cached elements that sorts each into the empty or filled list of every kind it carries.
        /// </summary>
        private static ParameterGroups GetParameterGroups(AuditContext context)
        {
            // The whole build runs inside the lock, so concurrent callers wait and then reuse the
            // one scan.
            lock (CacheLock)
            {
                // Reuse needs the very same Rules instance; with unchanged rules a changed model
                // still gets the old result until ClearCache runs, and a cancelled scan is reused
                // as cancelled too.
                if (cachedGroups != null && cachedRules == (object)context.Rules) return cachedGroups;
                var groups = new ParameterGroups();
                // Every kind gets its three lists up front, even kinds that end with no names.
                foreach (ParameterKind kind in Enum.GetValues(typeof(ParameterKind)))
                {
                    groups.NamesByKind[kind] = new List<string>();
                    groups.ElementsWithEmptyValue[kind] = new List<Element>();
                    groups.ElementsWithValue[kind] = new List<Element>();
                }
                // Configured names first; code-rule parameters after.
                var rules = context.Rules == null ? null : context.Rules.ModelChecker;
                // Configured names come first in each list, trimmed, with blank ones ignored.
                if (rules != null)
                {
                    AddConfiguredName(groups, ParameterKind.BoqCode, rules.BoqCodeParameter);
                    AddConfiguredName(groups, ParameterKind.ActivityId, rules.ActivityIdParameter);
                    AddConfiguredName(groups, ParameterKind.ElementId, rules.ElementIdParameter);
                    AddConfiguredName(groups, ParameterKind.MaterialBoq, rules.MaterialBoqParameter);
                    AddConfiguredName(groups, ParameterKind.ExtraOver, rules.ExtraOverParameter);
                    AddConfiguredName(groups, ParameterKind.Description, rules.DescriptionParameter);
                }
                // Code-rule parameters exist only for BoqCode and ActivityId and are added after
                // any configured name.
                AddCodeRuleParameter(context, groups, ParameterKind.BoqCode, StringTable.StringAt4266());
                AddCodeRuleParameter(context, groups, ParameterKind.ActivityId, StringTable.StringAt4267());
                // Model parameters matching a kind's candidate names, for the
                // kinds without a configured name.
                foreach (string name in CollectModelParameterNames(context))
                {
                    // A model name joins every kind whose candidates it matches, but a kind with a
                    // configured name takes no model names.
                    foreach (ParameterKind kind in Enum.GetValues(typeof(ParameterKind)))
                    {
                        if (IsConfigured(rules, kind)) continue;
                        if (IsNameInGroup(name, kind) && !groups.NamesByKind[kind].Contains(name))
                            groups.NamesByKind[kind].Add(name);
                    }
                }
                // Mask 1023 makes the cancel check run at counters 1024, 2048 and so on.
                const int pollMask = (1 << 10) - 1;
                int counter = 0;
                foreach (Element element in ElementCache.GetCachedElements(context))
                {
                    if ((++counter & pollMask) == 0 && (context.Cancelled || context.OverBudget))
                    {
                        // The partial lists are kept and cached with IsCancelled set, and Report
                        // skips on that flag.
                        groups.IsCancelled = true;
                        break;
                    }
                    // Linked model instances and CAD imports are never grouped.
                    if (element is RevitLinkInstance || element is ImportInstance) continue;
                    // A null Category throws inside this try, and the catch skips that element.
                    try
                    {
                        // Model elements only, no view-specific ones.
                        if (element.ViewSpecific
                            || element.Category.CategoryType != CategoryType.Model)
                            continue;
                        // Elements with a type only.
                        if (element.GetTypeId() == ElementId.InvalidElementId) continue;
                        // The family-and-type parameter must exist, have a value and name a valid
                        // id, or the element is left out.
                        Parameter typeParameter = element.get_Parameter(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM);
                        if (typeParameter == null || !typeParameter.HasValue
                            || typeParameter.AsElementId() == ElementId.InvalidElementId) continue;
                    }
                    catch { continue; }
                    // The element's type, looked up once when first needed.
                    Element elementType = null;
                    // Each kind is decided on its own, so one element can appear in lists of
                    // several kinds.
                    foreach (var entry in groups.NamesByKind)
                    {
                        if (entry.Value.Count == 0) continue;
                        // The instance parameter wins; the type's is used
                        // when the instance has none.
                        Parameter parameter = null;
                        // Names are tried in list order, each on the instance and then on its
                        // type; the first name found ends the search, so a configured name beats
                        // the names added after it.
                        foreach (string name in entry.Value)
                        {
                            parameter = element.LookupParameter(name);
                            if (parameter == null)
                            {
                                // The type is fetched only when an instance lookup first misses,
                                // and then reused for later names and kinds while it is non-null.
                                if (elementType == null)
                                {
                                    try { elementType = context.Doc.GetElement(element.GetTypeId()); }
                                    catch { }
                                }
                                if (elementType != null) parameter = elementType.LookupParameter(name);
                            }
                            if (parameter != null) break;
                        }
                        if (parameter == null) continue; // not on this element type either
                        (AuditChecks3.GetParameterDisplayValue(parameter).Trim().Length == 0 ? groups.ElementsWithEmptyValue[entry.Key] : groups.ElementsWithValue[entry.Key])
                            .Add(element);
                    }
                }
                // Stored after the full pass or after a cancel break, together with the rules
                // object it was built for.
                cachedGroups = groups;
                cachedRules = context.Rules;
                return groups;
            }
        }

        /// <summary>
        /// Duplicates are checked on the trimmed name with ordinal string equality.
        /// </summary>
        private static void AddConfiguredName(ParameterGroups groups, ParameterKind kind, string name)
        {
            if (!string.IsNullOrWhiteSpace(name) && !groups.NamesByKind[kind].Contains(name.Trim()))
                groups.NamesByKind[kind].Add(name.Trim());
        }

        /// <summary>
        /// A kind counts as configured when its rules property is not blank; Description is the
        /// default branch.
        /// </summary>
        private static bool IsConfigured(ModelCheckerRules rules, ParameterKind kind)
        {
            if (rules == null) return false;
            switch (kind)
            {
                case ParameterKind.BoqCode: return !string.IsNullOrWhiteSpace(rules.BoqCodeParameter);
                case ParameterKind.ActivityId: return !string.IsNullOrWhiteSpace(rules.ActivityIdParameter);
                case ParameterKind.ElementId: return !string.IsNullOrWhiteSpace(rules.ElementIdParameter);
                case ParameterKind.MaterialBoq: return !string.IsNullOrWhiteSpace(rules.MaterialBoqParameter);
                case ParameterKind.ExtraOver: return !string.IsNullOrWhiteSpace(rules.ExtraOverParameter);
                default: return !string.IsNullOrWhiteSpace(rules.DescriptionParameter);
            }
        }

        /// <summary>
        /// The name trimmed, with two pattern replacements applied, and
        /// lower-cased - the one normalizer the name matching shares.
        /// </summary>
        public static string NormalizeName(string name)
        {
            // Null or empty input returns the fallback string without running either pattern.
            if (string.IsNullOrEmpty(name)) return StringTable.cv();
            // Trims, applies the first table pattern, then the second, each replaced by the
            // fallback string, then lower-cases with invariant rules.
            return Regex.Replace(Regex.Replace(name.Trim(),
                StringTable.StringAt4264(), StringTable.cv()), StringTable.StringAt4265(), StringTable.cv()).ToLowerInvariant();
        }

        /// <summary>
        /// True when the normalized name equals one of the kind's normalized
        /// candidate names.
        /// </summary>
        public static bool IsNameInGroup(string name, ParameterKind kind)
        {
            // An empty normalized name never matches, even when a candidate also normalizes to
            // empty.
            string normalized = NormalizeName(name);
            return normalized.Length > 0
                && CandidateNames[kind].Any(candidate => NormalizeName(candidate) == normalized);
        }

        /// <summary>
        /// The model's own parameter names: the project parameter bindings,
        /// plus the instance and type parameters of one element per model
        /// category.
        /// </summary>
        private static HashSet<string> CollectModelParameterNames(AuditContext context)
        {
            // Ordinal set, so names differing only in case are kept as separate entries.
            var names = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // Project and shared parameter bindings add their definition names whether or not
                // any element is sampled.
                DefinitionBindingMapIterator iterator = context.Doc.ParameterBindings.ForwardIterator();
                while (iterator.MoveNext())
                {
                    // A binding whose name can't be read is skipped without ending the iteration.
                    try { names.Add(iterator.Key.Name); } catch { }
                }
            }
            catch { }
            // Only the first model element met for each category is sampled, so parameters found
            // only on other elements of that category are not collected.
            var seenCategories = new HashSet<long>();
            foreach (Element element in ElementCache.GetCachedElements(context))
            {
                if (element is RevitLinkInstance || element is ImportInstance) continue;
                try
                {
                    Category category = element.Category;
                    if (category.CategoryType != CategoryType.Model || element.ViewSpecific) continue;
                    // Add returns false for a category already sampled, which moves on to the next
                    // element.
                    if (!seenCategories.Add(ElementSelection.ToIdValue(category.Id))) continue;
                    foreach (Parameter parameter in element.Parameters)
                    {
                        try { names.Add(parameter.Definition.Name); } catch { }
                    }
                    // The sampled element's type parameters are added too; GetElement gives null
                    // for an invalid type id, and then nothing is added.
                    Element elementType = context.Doc.GetElement(element.GetTypeId());
                    if (elementType != null) foreach (Parameter parameter in elementType.Parameters)
                        try { names.Add(parameter.Definition.Name); } catch { }
                }
                catch { }
            }
            return names;
        }

        /// <summary>
        /// Adds the name of the code rule's parameter when it is set; any exception leaves the
        /// kind's list unchanged, and no duplicate check is made here.
        /// </summary>
        private static void AddCodeRuleParameter(AuditContext context, ParameterGroups groups, ParameterKind kind, string code)
        {
            try
            {
                var rule = context.Rules == null ? null : context.Rules.Code(code);
                if (rule != null && rule.Parameter != null && rule.Parameter.IsSet)
                    groups.NamesByKind[kind].Add(rule.Parameter.Name);
            }
            catch { }
        }

        /// <summary>
        /// Reads the shared scan; missingValues true selects ElementsWithEmptyValue and false
        /// selects ElementsWithValue.
        /// </summary>
        private static void Report(AuditContext context, AuditSectionWriter writer, ParameterKind kind, bool missingValues)
        {
            ParameterGroups groups = GetParameterGroups(context);
            // A kind with no names to search is skipped, and the reason lists its candidate names.
            if (groups.NamesByKind[kind].Count == 0)
            {
                writer.MarkSkipped(StringTable.StringAt4268() + string.Join(StringTable.StringAt4269(), CandidateNames[kind]) + StringTable.StringAt4270());
                return;
            }
            // Tested after the name check, so a kind with no names gets the no-names reason even
            // when the scan was cancelled.
            if (groups.IsCancelled)
            {
                writer.MarkSkipped(StringTable.StringAt4271());
                return;
            }
            var finding = AuditRowFactory.GetFinding(writer, SubjectKind.Element);
            var seen = new HashSet<long>();
            // Rows go through the seen set, so the count below is that set's size.
            foreach (Element element in missingValues ? groups.ElementsWithEmptyValue[kind] : groups.ElementsWithValue[kind])
                AuditRowFactory.AddElementRow(writer, finding, seen, context.Doc, element);
            writer.SetCountOverride(seen.Count);
            // The note lists the names searched for this kind, in priority order.
            writer.AddNote(StringTable.StringAt4272() + string.Join(StringTable.CachedString716(), groups.NamesByKind[kind]) + StringTable.StringAt434());
        }

        /// <summary>
        /// Each wrapper fixes one kind and the missingValues flag passed to Report.
        /// </summary>
        public static void ReportBoqCodeFilled(AuditContext context, AuditSectionWriter writer) => Report(context, writer, ParameterKind.BoqCode, true);
        public static void ReportBoqCodeEmpty(AuditContext context, AuditSectionWriter writer) => Report(context, writer, ParameterKind.BoqCode, false);
        public static void ReportActivityIdFilled(AuditContext context, AuditSectionWriter writer) => Report(context, writer, ParameterKind.ActivityId, true);
        public static void ReportActivityIdEmpty(AuditContext context, AuditSectionWriter writer) => Report(context, writer, ParameterKind.ActivityId, false);
        public static void ReportElementIdFilled(AuditContext context, AuditSectionWriter writer) => Report(context, writer, ParameterKind.ElementId, true);

        public static void ReportMaterialBoqFilled(AuditContext context, AuditSectionWriter writer) => Report(context, writer, ParameterKind.MaterialBoq, true);
        public static void ReportMaterialBoqEmpty(AuditContext context, AuditSectionWriter writer) => Report(context, writer, ParameterKind.MaterialBoq, false);
        public static void ReportExtraOverFilled(AuditContext context, AuditSectionWriter writer) => Report(context, writer, ParameterKind.ExtraOver, true);
        public static void ReportExtraOverEmpty(AuditContext context, AuditSectionWriter writer) => Report(context, writer, ParameterKind.ExtraOver, false);
        public static void ReportDescriptionFilled(AuditContext context, AuditSectionWriter writer) => Report(context, writer, ParameterKind.Description, true);
        public static void ReportDescriptionEmpty(AuditContext context, AuditSectionWriter writer) => Report(context, writer, ParameterKind.Description, false);
    }

    /// <summary>
    /// Finding-text formatting shared by the audits.
    /// </summary>
    public static class Formatting
    {
        /// <summary>
        /// One culture, named by a table string, is used by every method here so output does not
        /// follow the machine's locale; e.g. FormatKilobytes(1536) divides to 1.5, which rounds
        /// away from zero to 2 before formatting.
        /// </summary>
        private static readonly CultureInfo Culture
            = CultureInfo.GetCultureInfo(StringTable.StringAt4288());

        /// <summary>Date and time in the shared format.</summary>
        public static string FormatDate(DateTime value)
            => value.ToString(StringTable.StringAt4284(), Culture);

        /// <summary>Bytes as rounded kilobytes.</summary>
        public static string FormatKilobytes(long bytes)
            => ((long)Math.Round(bytes / 1024d, MidpointRounding.AwayFromZero))
                .ToString(StringTable.StringAt4285(), Culture) + StringTable.GetString2799();

        /// <summary>Bytes as megabytes.</summary>
        public static string FormatMegabytes(long bytes)
            => (bytes / 1048576d).ToString(StringTable.StringAt695(), Culture) + StringTable.CachedString878();

        /// <summary>A number in the shared format.</summary>
        public static string FormatNumber(double value)
            => value.ToString(StringTable.StringAt674(), Culture);

        /// <summary>Two values as a from/to pair.</summary>
        public static string FormatRange(double from, double to)
            => from.ToString(StringTable.StringAt695(), Culture) + StringTable.StringAt4286()
            + to.ToString(StringTable.StringAt695(), Culture) + StringTable.StringAt4287();
    }
}
