/*
 * Caches one parsed naming-standard workbook behind a lock, keyed by its path and its last-write
 * time in UTC, and re-checks the path stored in user settings each time Current is read. TryLoad
 * and Unload change both the cache and that stored path, and the lookup methods all read through
 * Current, so any of them may trigger a reload. The Build methods flatten the active set into
 * dictionaries by scanning lookup tables whose name, sheet or headers contain a given fragment.
 * SyncDictionaries pushes those dictionaries into CategoryNames, WorksetService and
 * MaterialLookup, and ClearDictionaries resets those consumers when no standard is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alignment;
using App.Resources;
using PELBEZA.Models;
using WallSplitting;

namespace ElementPlacement
{
    /// <summary>
    /// Single source of truth for the currently active naming standard workbook.
    /// Loaded standards are cached so sync and the code resolvers don't re-parse the workbook on every run.
    /// </summary>
    public static class NamingSchemaStore
    {
        /// <summary>
        /// Guards the three cache fields below, which must change together so that a reader never
        /// pairs one file's schemas with another file's path or stamp.
        /// </summary>
        private static readonly object _lock = new object();
        private static NamingSchemaSet _activeSet;
        private static string _activePath;
        /// <summary>
        /// Last-write time of _activePath when it was parsed; a different on-disk stamp forces a
        /// reparse in RefreshFromSettingsLocked.
        /// </summary>
        private static DateTime _activeStamp;

        public static string SchemaPath()
        {
            // Returns an empty string rather than null when nothing is loaded, so callers such as
            // DescribeTarget can pass it straight to path helpers.
            lock (_lock) { return _activePath ?? StringTable.Empty(); }
        }

        /// <summary>True when a standard is loaded and holds at least one schema.</summary>
        public static bool IsLoaded
        {
            // Reads only the in-memory cache and does not refresh from settings the way Current
            // does, so a file that was replaced on disk is not noticed here.
            get { lock (_lock) { return _activeSet != null && _activeSet.Schemas.Count > 0; } }
        }

        /// <summary>The active schema set, refreshed from settings.</summary>
        public static NamingSchemaSet Current
        {
            get
            {
                lock (_lock)
                {
                    // The refresh runs inside the lock, so concurrent readers wait for any
                    // workbook parse instead of parsing it twice.
                    RefreshFromSettingsLocked();
                    return _activeSet;
                }
            }
        }

        /// <summary>
        /// Load the workbook at <paramref name="path"/> and make it the active standard.
        /// Returns false (with <paramref name="error"/>) when the workbook can't be loaded, in which
        /// case nothing is changed or saved.
        /// </summary>
        public static bool TryLoad(string path, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(path))
            {
                error = StringTable.GetString2759();
                return false;
            }
            // A missing file gets its own message with the path appended, distinct from the
            // blank-path message above.
            if (!System.IO.File.Exists(path))
            {
                error = StringTable.GetString2760() + path;
                return false;
            }
            try
            {
                // Parsing happens outside the lock so other readers are not blocked; only the
                // finished set is swapped in below.
                NamingSchemaSet loaded = new NamingWorkbookExporter().ImportFromFile(path);
                // A workbook that parses but holds zero schemas is rejected like an unreadable
                // one, which keeps IsLoaded true whenever a set is cached.
                if (loaded == null || loaded.Schemas.Count == 0)
                {
                    error = StringTable.GetString2761();
                    return false;
                }
                lock (_lock)
                {
                    _activeSet = loaded;
                    _activePath = path;
                    _activeStamp = FileStampUtc(path);
                }
                // The stored path is what later reads of Current compare against, so a standard
                // loaded here is kept across sessions.
                UserSettings.SetFilePath(StringTable.GetString2762(), path);
                return true;
            }
            catch (Exception ex)
            {
                // Any import exception is reported through error and yields false instead of
                // propagating.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Forget the active standard and its stored path.</summary>
        public static void Unload()
        {
            lock (_lock)
            {
                _activeSet = null;
                _activePath = null;
                _activeStamp = DateTime.MinValue;
            }
            // Blanking the stored path makes the next refresh see no declared file, so the cleared
            // cache is not reloaded.
            UserSettings.SetValue(StringTable.GetString2762(), StringTable.Empty());
        }

        /// <summary>
        /// Re-read the stored path if the file was replaced (by its on-disk timestamp) or the cache
        /// is empty. Called with the lock held.
        /// </summary>
        private static void RefreshFromSettingsLocked()
        {
            // The declared path from settings decides whether the cache still matches, so the
            // stored setting, not the last TryLoad call, determines what Current returns.
            string declared = UserSettings.GetExistingFile(StringTable.GetString2762());
            if (string.IsNullOrWhiteSpace(declared))
            {
                // With no declared path, the cache is dropped only when its own file is gone;
                // otherwise the in-memory set stays in use.
                if (_activePath != null && !System.IO.File.Exists(_activePath))
                {
                    _activeSet = null;
                    _activePath = null;
                }
                return;
            }

            // Paths are compared case-insensitively, so the same file stored with different casing
            // still counts as a cache hit.
            bool sameFile = string.Equals(_activePath, declared, StringComparison.OrdinalIgnoreCase);
            DateTime stamp = FileStampUtc(declared);
            // A hit needs all three: a cached set, the same path, and an identical stamp; if
            // FileStampUtc failed for both reads, both stamps are MinValue and still match.
            if (_activeSet != null && sameFile && stamp == _activeStamp) return; // cache still valid

            try
            {
                // A failed or empty import leaves the previous cache in place, even when that
                // cache came from a different path.
                NamingSchemaSet loaded = new NamingWorkbookExporter().ImportFromFile(declared);
                if (loaded != null && loaded.Schemas.Count > 0)
                {
                    _activeSet = loaded;
                    _activePath = declared;
                    _activeStamp = stamp;
                }
            }
            catch { /* keep the last good cache; next call retries */ }
        }

        private static DateTime FileStampUtc(string path)
        {
            // MinValue on failure means an unreadable stamp never blocks a load, and TryLoad still
            // records it.
            try { return System.IO.File.GetLastWriteTimeUtc(path); }
            catch { return DateTime.MinValue; }
        }

        public static NamingSchema GetSchema(SchemaTarget target)
        {
            // Goes through Current, so this lookup may re-read the workbook if the file changed
            // since the last call.
            NamingSchemaSet set = Current;
            return set == null ? null : set.For(target);
        }

        public static NamingSchema GetSchemaFor(SchemaTarget target, string discipline)
        {
            NamingSchemaSet set = Current;
            return set == null ? null : set.For(target, discipline);
        }

        public static BrowserPlan GetBrowserPlan(string discipline)
        {
            NamingSchemaSet set = Current;
            return set == null ? null : set.BrowserPlanFor(discipline);
        }

        public static System.Collections.Generic.List<BrowserPlan> GetBrowserPlans()
        {
            NamingSchemaSet set = Current;
            return set == null ? new System.Collections.Generic.List<BrowserPlan>()
                               : set.BrowserPlans;
        }

        public static Dictionary<string, string> BuildAbbreviationMap()
        {
            // Case-insensitive keys, trimmed codes; when two plans share a code, the plan listed
            // first keeps it, and its meaning is stored untrimmed.
            Dictionary<string, string> all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (BrowserPlan p in GetBrowserPlans())
                foreach (SegmentValue sv in p.Abbreviations)
                    if (!string.IsNullOrWhiteSpace(sv.Code) && !all.ContainsKey(sv.Code.Trim()))
                        all[sv.Code.Trim()] = sv.Meaning ?? StringTable.Empty();
            return all;
        }

        public static List<NamingSchema> GetAllSchemas(SchemaTarget target)
        {
            NamingSchemaSet set = Current;
            return set == null ? new List<NamingSchema>() : set.AllFor(target);
        }

        /// <summary>
        /// Push the active standard's code tables into every consumer (category labels, workset
        /// settings, material aliases). Returns a one-line summary of what was pushed, or null.
        /// </summary>
        public static string SyncDictionaries()
        {
            var parts = new System.Collections.Generic.List<string>();
            // An exception partway stops the remaining pushes, but the parts already collected are
            // still summarized below.
            try
            {
                NamingSchemaSet active = Current;
                // With no active standard the consumers are reset rather than left holding tables
                // from an earlier workbook.
                if (active == null) { ClearDictionaries(); return null; }

                Dictionary<string, string> meanings = BuildMeaningIndex(active);
                // An empty table is not pushed, so category and workset consumers keep whatever
                // they held before; only material aliases are cleared explicitly.
                if (meanings.Count > 0) { CategoryNames.SetOverrides(meanings); parts.Add(meanings.Count.ToString() + StringTable.GetString2763()); }

                Dictionary<string, string> worksets = BuildWorksetCodes(active);
                if (worksets.Count > 0) { WorksetService.ApplySettings(worksets); parts.Add(worksets.Count.ToString() + StringTable.GetString2764()); }

                Dictionary<string, string> codes = BuildCodeLookup(active);
                if (codes.Count > 0) { MaterialLookup.SetAliases(codes); parts.Add(codes.Count.ToString() + StringTable.GetString2765()); } else { MaterialLookup.ClearAliases(); }
            }
            catch { }

            // Summary parts are joined with one separator; when all three tables are empty there
            // are no parts and null is returned.
            return parts.Count > 0 ? string.Join(StringTable.CachedString716(), parts) : null;
        }

        public static void ClearDictionaries()
        {
            // All four resets share one try block, so an exception in an early reset skips the
            // later ones.
            try { CategoryNames.ResetOverrides(); WorksetService.ResetSettings(); LevelNamer.ResetTables(); MaterialLookup.ClearAliases(); } catch { }
        }

        /// <summary>
        /// Names × codes from the matching embedded lookups plus every segment value of the
        /// annotations schema.
        /// </summary>
        public static Dictionary<string, string> BuildMeaningIndex(NamingSchemaSet set)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (set == null) return result;

            // Only lookups whose joined name, sheet and headers contain this fragment contribute;
            // GetCategoryMappings uses the same fragment, so both read the same tables.
            foreach (LookupTable lk in set.Lookups)
                if (LookupMatches(lk, StringTable.GetString2766()))
                    foreach (SegmentValue v in lk.Values) AddCodePair(result, v.Meaning, v.Code);

            // Annotation segment values are added after the lookups, and AddCodePair never
            // overwrites, so a name already mapped from a lookup keeps that code.
            NamingSchema ann = set.For(SchemaTarget.Annotations);
            if (ann != null)
                foreach (NamingSegment s in ann.Segments)
                    foreach (SegmentValue v in s.Values) AddCodePair(result, v.Meaning, v.Code);

            return result;
        }

        /// <summary>
        /// Meaning × code (codes up to 8 characters) read from the matching embedded lookups.
        /// </summary>
        public static Dictionary<string, string> BuildCodeLookup(NamingSchemaSet set)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (set == null) return result;

            foreach (LookupTable lk in set.Lookups)
            {
                // Tables matching the workset fragment are excluded even if they match the
                // material fragment, so a table feeding BuildWorksetCodes never becomes a material
                // alias source.
                if (!LookupMatches(lk, StringTable.GetString2669()) || LookupMatches(lk, StringTable.CachedString1805())) continue;
                foreach (SegmentValue v in lk.Values)
                {
                    if (v == null) continue;
                    string meaning = (v.Meaning ?? StringTable.Empty()).Trim();
                    string code = (v.Code ?? StringTable.Empty()).Trim();
                    // Codes are limited to 8 characters: a 9-character code is skipped, an
                    // 8-character one is kept.
                    if (meaning.Length == 0 || code.Length == 0 || code.Length > 8) continue;
                    // The first code seen for a meaning wins; later rows with the same meaning, in
                    // any letter case, are ignored.
                    if (!result.ContainsKey(meaning)) result[meaning] = code;
                }
            }

            return result;
        }

        /// <summary>
        /// Category mappings for one discipline: rows whose group names the discipline, or, when a
        /// row names none, rows whose code and category match the discipline.
        /// </summary>
        public static System.Collections.Generic.List<CategoryMapping> GetCategoryMappings(string discipline)
        {
            var result = new System.Collections.Generic.List<CategoryMapping>();
            if (string.IsNullOrWhiteSpace(discipline)) return result;

            NamingSchemaSet set = Current;
            if (set == null) return result;

            string wanted = discipline.Trim();
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                foreach (LookupTable lk in set.Lookups)
                {
                    if (!LookupMatches(lk, StringTable.GetString2766())) continue;

                    // An indexed loop is used because lk.Groups runs parallel to lk.Values, and
                    // row i's group is read by the same index.
                    for (int i = 0; i < lk.Values.Count; i++)
                    {
                        SegmentValue sv = lk.Values[i];
                        if (sv == null) continue;
                        string category = (sv.Meaning ?? StringTable.Empty()).Trim();
                        string code = (sv.Code ?? StringTable.Empty()).Trim();
                        if (category.Length == 0 || code.Length == 0 || code.Length > 8) continue;

                        // When Groups is null or shorter than Values, the row has no group, parses
                        // to an empty list, and falls through to the category-match test.
                        System.Collections.Generic.List<string> rowDisciplines =
                            ParseDisciplineGroup(lk.Groups != null && i < lk.Groups.Count ? lk.Groups[i] : null);

                        // List.Contains compares with case-sensitive ordinal equality, so wanted
                        // must match the exact casing that ParseDisciplineGroup returns.
                        bool belongs = rowDisciplines.Count > 0
                            ? rowDisciplines.Contains(wanted)
                            : CategoryMapper.IsCategoryMatch(wanted, code, category);

                        // seen keeps only the first code for each category name, compared
                        // case-insensitively across all matching lookups.
                        if (belongs && seen.Add(category))
                            result.Add(new CategoryMapping { Discipline = wanted, CategoryName = category, Code = code });
                    }
                }
            }
            catch { return new System.Collections.Generic.List<CategoryMapping>(); }

            // Sorted by category name with the default string comparer before returning.
            return result.OrderBy(c => c.CategoryName).ToList();
        }

        private static System.Collections.Generic.List<string> ParseDisciplineGroup(string group)
        {
            var result = new System.Collections.Generic.List<string>();
            if (string.IsNullOrWhiteSpace(group)) return result;

            // Fragments are matched on the lowered text, and the checks are independent, so one
            // group that contains two fragments adds two disciplines.
            string lower = group.ToLowerInvariant();
            if (lower.Contains(StringTable.GetString2675())) result.Add(StringTable.GetString2651());
            if (lower.Contains(StringTable.GetString2767())) result.Add(StringTable.GetString2653());
            if (lower.Contains(StringTable.GetString2681()) || lower.Contains(StringTable.GetString2768()) || lower.Contains(StringTable.GetString2769())) result.Add(StringTable.GetString2655());
            if (lower.Contains(StringTable.GetString2770()) || lower.Contains(StringTable.GetString2771())) result.Add(StringTable.StringAt615());

            return result;
        }

        private static bool LookupMatches(LookupTable lk, string fragment)
        {
            if (lk == null) return false;
            // The four descriptive fields are joined with a separator so a single case-insensitive
            // search covers all of them; null fields join as empty.
            string hay = string.Join(StringTable.StringAt698(), new[] { lk.Name, lk.SourceSheet, lk.CodeHeader, lk.MeaningHeader });
            return hay.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void AddCodePair(Dictionary<string, string> map, string name, string code)
        {
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(code)) return;
            name = name.Trim();
            code = code.Trim();
            // Same 8-character ceiling as BuildCodeLookup, checked after trimming.
            if (code.Length > 8) return;

            // Every alias of the name maps to the same code, and keys already present are not
            // overwritten.
            foreach (string key in AliasKeys(name))
            {
                if (!map.ContainsKey(key))
                    map[key] = code;
            }
        }

        private static IEnumerable<string> AliasKeys(string name)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Produces two base forms: the trimmed name and the name with two substrings removed;
            // each then also yields a variant with its ending toggled.
            foreach (string raw in new[] { name, name.Replace(StringTable.StringAt598(), StringTable.Empty()).Replace(StringTable.GetCachedString4508(), StringTable.Empty()) })
            {
                string t = raw.Trim();
                if (t.Length == 0) continue;
                if (seen.Add(t)) yield return t;

                // If the name ends with the suffix, its final character is dropped; otherwise the
                // suffix is appended.
                string alt = t.EndsWith(StringTable.GetString2895(), StringComparison.OrdinalIgnoreCase) ? t.Substring(0, t.Length - 1) : t + StringTable.GetString2895();
                // The length check avoids yielding an empty or single-character alias, and seen
                // suppresses any variant that repeats an earlier key.
                if (alt.Length > 1 && seen.Add(alt)) yield return alt;
            }
        }

        public static Dictionary<string, string> BuildWorksetCodes(NamingSchemaSet set)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (set == null) return result;

            foreach (LookupTable lk in set.Lookups)
            {
                // Uses lookups matching the workset fragment but skips those matching either of
                // two exclusion fragments.
                if (!LookupMatches(lk, StringTable.CachedString1805()) || LookupMatches(lk, StringTable.GetString2772()) || LookupMatches(lk, StringTable.GetString2773())) continue;
                foreach (SegmentValue v in lk.Values)
                {
                    // Keys are trimmed codes of at most 4 characters, so "ABCDE" is skipped and
                    // "AB" kept; a blank meaning falls back to the code itself.
                    if (!string.IsNullOrWhiteSpace(v.Code) && v.Code.Trim().Length <= 4 && !result.ContainsKey(v.Code.Trim()))
                        result[v.Code.Trim()] = string.IsNullOrWhiteSpace(v.Meaning) ? v.Code.Trim() : v.Meaning.Trim();
                }
            }
            // The Worksets schema is consulted only when no lookup table produced any entry.
            if (result.Count > 0) return result;

            NamingSchema main = set.For(SchemaTarget.Worksets);
            if (main == null) return result;
            // Picks the first segment whose name contains the same workset fragment; without one,
            // the empty result is returned.
            NamingSegment discSeg = main.Segments.FirstOrDefault(s =>
                s.Name != null && s.Name.IndexOf(StringTable.CachedString1805(), StringComparison.OrdinalIgnoreCase) >= 0);
            if (discSeg == null) return result;
            foreach (SegmentValue v in discSeg.Values)
            {
                if (!string.IsNullOrWhiteSpace(v.Code) && !result.ContainsKey(v.Code.Trim()))
                    result[v.Code.Trim()] = v.Meaning ?? v.Code;
            }
            return result;
        }

        /// <summary>
        /// One-line heading: which workbook and schemas apply to the given target.
        /// </summary>
        public static string DescribeTarget(SchemaTarget target)
        {
            NamingSchemaSet set = Current;
            // A null set or one with zero schemas gets a fixed message instead of a heading.
            if (set == null || set.Schemas.Count == 0)
                return StringTable.GetString2774();

            List<NamingSchema> all = set.AllFor(target);
            string book = StringTable.Empty();
            // GetFileName can throw on a malformed path; the heading then shows an empty workbook
            // name.
            try { book = System.IO.Path.GetFileName(SchemaPath()); } catch { }

            if (all.Count == 0)
                return book + StringTable.GetString2775() + target.ToString() + StringTable.GetString2776();

            // Each schema is titled by its source sheet, with its disciplines appended inside
            // wrapper strings when present.
            IEnumerable<string> titles = all.Select(s =>
                string.IsNullOrWhiteSpace(s.Disciplines) ? s.SourceSheet : s.SourceSheet + StringTable.StringAt696() + s.Disciplines + StringTable.StringAt697());

            return StringTable.GetString2777() + book + StringTable.CachedString982() + string.Join(StringTable.CachedString716(), titles);
        }
    }
}
