using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;
using WallSplitting;

namespace Alignment
{
    /// <summary>
    /// Side-engine for the Level Renamer: scans the model's levels, derives each level's
    /// building, level type and floor code, composes the proposed names, and writes the
    /// renames back.
    /// </summary>
    public class LevelNamer
    {
        public const string OrganizationPrefix = "ORG";
        public const string DefaultBuildingCode = "BL01";
        public const string FinishedFloorLabel = "F.F.L.";

        /// <summary>Floor code rows and level type rows the renamer matches against.
        /// Start from the bundled seed and can be replaced for the session.</summary>
        private static List<LevelCodeRow> _loadedLevelCodes = BuildSeedLevelCodes();
        private static List<LevelCodeRow> _loadedLevelTypes = BuildSeedLevelTypes();

        private static List<LevelCodeRow> BuildSeedLevelCodes()
        {
            return new List<LevelCodeRow>
            {
                new LevelCodeRow { Code = StringTable.StringAt610(), Meaning = StringTable.CachedString1880(), Kind = StringTable.CachedString1813() },
                new LevelCodeRow { Code = StringTable.CachedString1881(), Meaning = StringTable.CachedString1882(), Kind = StringTable.CachedString1813() },
                new LevelCodeRow { Code = StringTable.CachedString1883(), Meaning = StringTable.CachedString1884(), Kind = StringTable.CachedString1813() },
                new LevelCodeRow { Code = StringTable.CachedString1885(), Meaning = StringTable.CachedString1886(), Kind = StringTable.CachedString1813() },
                new LevelCodeRow { Code = StringTable.CachedString1887(), Meaning = StringTable.CachedString1888(), Kind = StringTable.CachedString1813() },
                new LevelCodeRow { Code = StringTable.CachedString1889(), Meaning = StringTable.CachedString1890(), Kind = StringTable.CachedString1813() },
                new LevelCodeRow { Code = StringTable.CachedString1891(), Meaning = StringTable.CachedString1892(), Kind = StringTable.CachedString1813() },
                new LevelCodeRow { Code = StringTable.CachedString1893(), Meaning = StringTable.CachedString1894(), Kind = StringTable.CachedString1813() },
                new LevelCodeRow { Code = StringTable.CachedString1895(), Meaning = StringTable.StringAt607(), Kind = StringTable.CachedString1813() },
                new LevelCodeRow { Code = StringTable.CachedString1896(), Meaning = StringTable.CachedString1897(), Kind = StringTable.CachedString1813() },
                new LevelCodeRow { Code = StringTable.CachedString1898(), Meaning = StringTable.CachedString1899(), Kind = StringTable.CachedString1813() },
                new LevelCodeRow { Code = StringTable.StringAt602(), Meaning = StringTable.CachedString1900(), Kind = StringTable.CachedString1813() },
                new LevelCodeRow { Code = StringTable.CachedString1901(), Meaning = StringTable.CachedString1902(), Kind = StringTable.CachedString1813() }
            };
        }

        private static List<LevelCodeRow> BuildSeedLevelTypes()
        {
            return new List<LevelCodeRow>
            {
                new LevelCodeRow { Code = StringTable.CachedString1843(), Meaning = StringTable.CachedString1903(), Kind = StringTable.CachedString918() },
                new LevelCodeRow { Code = StringTable.CachedString1904(), Meaning = StringTable.CachedString1905(), Kind = StringTable.CachedString918() }
            };
        }

        /// <summary>
        /// These return the live tables, and editing them changes matching for the whole session.
        /// </summary>
        public static List<LevelCodeRow> GetCodeRows() { return _loadedLevelCodes; }
        public static List<LevelCodeRow> GetKindRows() { return _loadedLevelTypes; }

        /// <summary>Apply (possibly user-edited) grid rows for the session.</summary>
        public static void ApplyLevelTaxonomy(List<LevelCodeRow> codes, List<LevelCodeRow> types)
        {
            // A null or empty list leaves the current table in place. Lists are stored as given,
            // not copied, so later edits by the caller change what the renamer matches.
            if (codes != null && codes.Count > 0) _loadedLevelCodes = codes;
            if (types != null && types.Count > 0) _loadedLevelTypes = types;
        }

        /// <summary>Reset the in-memory taxonomy to the bundled seed.</summary>
        public static void ResetTables()
        {
            _loadedLevelCodes = BuildSeedLevelCodes();
            _loadedLevelTypes = BuildSeedLevelTypes();
        }

        /// <summary>
        /// Promote a loaded Naming Schema to the floor code and level type values the renamer
        /// matches against. The segments are found by label first, with the positional index as
        /// a fallback. Returns true and sets the summary when at least one floor value was found.
        /// </summary>
        public static bool TryLoadSchema(NamingSchema schema, out string summary)
        {
            summary = null;
            if (schema == null || schema.Segments.Count == 0) return false;

            // Each hint is a case-insensitive substring tried in order across all segments. The
            // first hint that matches any segment wins, and the index is used only when no hint
            // matches.
            NamingSegment floorSeg = FindSegment(schema, 4, "Secondary Sys./Floor", "Floor", "Level Number");
            NamingSegment typeSeg = FindSegment(schema, 3, "Block Plan", "Type");

            List<LevelCodeRow> codes = RowsFromSegment(floorSeg, StringTable.CachedString1813());
            List<LevelCodeRow> types = RowsFromSegment(typeSeg, StringTable.CachedString918());

            // Without floor codes neither table is touched, so level types alone are never loaded.
            if (codes.Count == 0) return false;

            _loadedLevelCodes = codes;
            // With no type values in the schema, the current level types are kept.
            if (types.Count > 0) _loadedLevelTypes = types;

            // For example, "Sheet1: 12 floor, 2 level type", or "Sheet1: 12 floor" when no types
            // were found.
            summary = schema.SourceSheet + ": " + codes.Count + " floor"
                + (types.Count > 0 ? ", " + types.Count + " level type" : "");
            return true;
        }

        /// <summary>Returns the first value code of the segment found by the name hints,
        /// else by the given index.</summary>
        public static string FindSegmentCode(NamingSchema schema, int index, params string[] nameHints)
        {
            NamingSegment seg = FindSegment(schema, index, nameHints);
            if (seg == null || seg.Values.Count == 0) return null;
            return seg.Values[0].Code;
        }

        private static NamingSegment FindSegment(NamingSchema schema, int index, params string[] nameHints)
        {
            if (schema == null) return null;
            foreach (string hint in nameHints)
            {
                NamingSegment seg = schema.Segments.FirstOrDefault(
                    s => !string.IsNullOrWhiteSpace(s.Name)
                        && s.Name.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0);
                if (seg != null) return seg;
            }
            return schema.Segments.FirstOrDefault(s => s.Index == index);
        }

        private static List<LevelCodeRow> RowsFromSegment(NamingSegment seg, string kind)
        {
            var list = new List<LevelCodeRow>();
            if (seg == null) return list;
            foreach (var v in seg.Values)
            {
                // Blank codes are dropped, codes are trimmed, and a null meaning becomes empty.
                if (!string.IsNullOrWhiteSpace(v.Code))
                    list.Add(new LevelCodeRow { Code = v.Code.Trim(), Meaning = v.Meaning ?? "", Kind = kind });
            }
            return list;
        }

        /// <summary>
        /// Builds the level list from ALL levels in the model, with each level's elevation
        /// in millimetres and the number of views hosted on it, ordered by elevation.
        /// </summary>
        public List<LevelNameRow> GetLevelNameRows(Document doc)
        {
            var results = new List<LevelNameRow>();
            if (doc == null) return results;

            var viewCounts = CountViewsPerLevel(doc);

            IEnumerable<Level> allLevels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>();

            foreach (var level in allLevels.ToList())
            {
                try
                {
                    long myId = ElementSelection.ToIdValue(level.Id);
                    int viewCount;
                    // A level with no counted views keeps the default count of 0.
                    viewCounts.TryGetValue(myId, out viewCount);

                    results.Add(new LevelNameRow
                    {
                        LevelId = level.Id,
                        LevelIdValue = myId,
                        Name = level.Name,
                        OriginalName = level.Name,
                        ElevationMm = level.ProjectElevation * 304.8,
                        ViewCount = viewCount
                    });
                }
                catch { /* unreadable level — skip per-element */ }
            }

            // OrderBy is stable, so levels at equal elevation keep collector order.
            return results.OrderBy(r => r.ElevationMm).ToList();
        }

        /// <summary>
        /// Count, per level, the non-template views hosted on it (via the view's <c>GenLevel</c>).
        /// </summary>
        private Dictionary<long, int> CountViewsPerLevel(Document doc)
        {
            var counts = new Dictionary<long, int>();
            try
            {
                var views = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>();

                foreach (var view in views)
                {
                    try
                    {
                        if (view.IsTemplate) continue;
                        Level viewLevel = view.GenLevel;
                        // Views not tied to a level, where GenLevel is null, are not counted.
                        if (viewLevel == null) continue;

                        long lvlId = ElementSelection.ToIdValue(viewLevel.Id);
                        counts[lvlId] = counts.TryGetValue(lvlId, out int c) ? c + 1 : 1;
                    }
                    catch { /* a view without a readable level is skipped */ }
                }
            }
            catch { /* an unreadable collector just yields no counts */ }
            return counts;
        }

        /// <summary>
        /// Joins the non-blank name parts (prefix, building, level type, floor code) and cleans
        /// the result. Returns an empty string if nothing is set.
        /// </summary>
        public static string JoinNameParts(string prefix, string building, string levelType, string floorCode)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(prefix)) parts.Add(prefix.Trim());
            if (!string.IsNullOrWhiteSpace(building)) parts.Add(building.Trim());
            if (!string.IsNullOrWhiteSpace(levelType)) parts.Add(levelType.Trim());
            if (!string.IsNullOrWhiteSpace(floorCode)) parts.Add(floorCode.Trim());

            // An all-blank result gives an empty proposal, which the duplicate and clash checks
            // then ignore.
            if (parts.Count == 0) return "";
            return CategoryNames.CleanLabel(string.Join(StringTable.StringAt544(), parts));
        }

        /// <summary>
        /// Splits a level name of four hyphen-separated parts into building, level type and
        /// floor code. The first part must match the prefix (when one is given) and the floor
        /// code must be a known level code.
        /// </summary>
        public static bool TrySplitLevelName(string name, string prefix, out string building, out string levelType, out string floorCode)
        {
            // All outputs are null whenever false is returned.
            building = levelType = floorCode = null;
            if (string.IsNullOrWhiteSpace(name)) return false;

            var parts = name.Split('-')
                .Select(p => p.Trim())
                .ToArray();
            // Exactly four parts are required, so a hyphen inside any part makes the split fail
            // and the name falls back to matching. Spaces around hyphens are tolerated by the
            // trim.
            if (parts.Length != 4) return false;
            // A blank prefix accepts any first part.
            if (!string.IsNullOrWhiteSpace(prefix)
                && !string.Equals(parts[0], prefix.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            // Only the floor code is checked against a table; building and level type are taken as
            // written.
            if (!IsKnownLevelCode(parts[3])) return false;

            building = parts[1];
            levelType = parts[2];
            floorCode = parts[3];
            return true;
        }

        public static bool IsKnownLevelCode(string code)
        {
            // Matching ignores case and surrounding spaces.
            return !string.IsNullOrWhiteSpace(code)
                && _loadedLevelCodes.Any(r => string.Equals(r.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Fills building, level type and floor code for each row. A name that already follows
        /// the pattern is split into its parts; otherwise the defaults fill blanks, the level
        /// type and floor code are matched from the name, and rows still without a floor code
        /// are seeded by elevation.
        /// </summary>
        public void ApplyParsedNames(List<LevelNameRow> levelRows, string prefix, string defaultBuilding, string defaultLevelType)
        {
            if (levelRows == null || levelRows.Count == 0) return;

            var unresolved = new List<LevelNameRow>();
            foreach (var row in levelRows)
            {
                string building, levelType, floorCode;
                // A conforming name overrides any building, type or code already on the row.
                if (TrySplitLevelName(row.Name, prefix, out building, out levelType, out floorCode))
                {
                    row.Building = building;
                    row.LevelType = levelType;
                    row.FloorCode = floorCode;
                }
                else
                {
                    // An existing building is kept over the default. For the level type, a match
                    // in the name wins, then an existing value, then the default.
                    row.Building = string.IsNullOrWhiteSpace(row.Building) ? defaultBuilding : row.Building;
                    row.LevelType = MatchLevelType(row.Name)
                        ?? (string.IsNullOrWhiteSpace(row.LevelType) ? defaultLevelType : row.LevelType);
                    // An exact code found in the name is preferred to keyword or number guessing.
                    // Rows with neither are left for elevation seeding.
                    string code = MatchFloorCode(row.Name) ?? GuessFloorCode(row.Name);
                    if (code != null)
                        row.FloorCode = code;
                    else
                        unresolved.Add(row);
                }
            }

            // Seeding runs only after every row is processed, so the reserved set sees all codes
            // resolved by name first.
            SeedUnresolvedFloorCodes(levelRows, unresolved);
        }

        /// <summary>
        /// Gives each unresolved row a floor code by elevation, lowest first: below -500 mm a
        /// basement code, within ±500 mm the ground code (once), otherwise the next free number.
        /// </summary>
        private void SeedUnresolvedFloorCodes(List<LevelNameRow> levelRows, List<LevelNameRow> unresolved)
        {
            if (unresolved.Count == 0) return;

            // Codes already held by any row are reserved, including codes split from conforming
            // names. Upper-casing makes the reservation case-insensitive.
            var used = new HashSet<string>(levelRows
                .Where(r => !string.IsNullOrWhiteSpace(r.FloorCode))
                .Select(r => r.FloorCode.Trim().ToUpperInvariant()));

            int number = 1;
            foreach (var row in unresolved.OrderBy(r => r.ElevationMm))
            {
                // Every row below -500 mm gets this same code, and it is not added to used. Two
                // such rows therefore share a code, and that only shows up later as a duplicate
                // proposal.
                if (row.ElevationMm < -500d)
                {
                    row.FloorCode = StringTable.CachedString1895();
                    row.SeedNote = StringTable.CachedString1913();
                }
                else if (Math.Abs(row.ElevationMm) <= 500d && !used.Contains(StringTable.StringAt610()))
                {
                    row.FloorCode = StringTable.StringAt610();
                    used.Add(StringTable.StringAt610());
                    row.SeedNote = StringTable.CachedString1914();
                }
                else
                {
                    string candidate;
                    do
                    {
                        // The counter is shared across rows and never reset, so numbering rises
                        // with elevation and skips codes already in use. If the first two numbers
                        // are taken, the next row gets the third. The loop stops once the counter
                        // reaches 100.
                        candidate = StringTable.StringAt604() + number.ToString(StringTable.CachedString1915());
                        number++;
                    } while (used.Contains(candidate) && number < 100);

                    row.FloorCode = candidate;
                    used.Add(candidate);
                    row.SeedNote = StringTable.CachedString1916();
                }
            }
        }

        private static string MatchFloorCode(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;

            foreach (LevelCodeRow row in _loadedLevelCodes)
            {
                if (string.IsNullOrWhiteSpace(row.Code)) continue;
                // The code is escaped so its characters match literally. Rows are tried in list
                // order and the first match wins, so the order of the code table decides ties.
                var pattern = new Regex(
                    StringTable.CachedString1917() + Regex.Escape(row.Code.Trim()) + StringTable.CachedString1918(),
                    RegexOptions.IgnoreCase);
                if (pattern.IsMatch(name))
                    return row.Code.Trim();
            }
            return null;
        }

        private static string GuessFloorCode(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;

            string lower = name.ToLowerInvariant();
            // The checks run in a fixed order and the first keyword found decides the code. Moving
            // a check changes the result for names containing more than one keyword.
            if (lower.Contains(StringTable.CachedString1919()) || lower.Contains(StringTable.CachedString1920()) || lower.Contains(StringTable.CachedString1921()))
                return StringTable.CachedString1891();
            if (lower.Contains(StringTable.CachedString1922()))
                return StringTable.CachedString1889();
            if (lower.Contains(StringTable.CachedString1923()) || lower.Contains(StringTable.CachedString1924()))
                return StringTable.CachedString1901();
            if (lower.Contains(StringTable.CachedString1925()) || lower.Contains(StringTable.CachedString1926()))
                return StringTable.CachedString1893();
            if (lower.Contains(StringTable.CachedString1927()) || lower.Contains(StringTable.CachedString1928()))
                return StringTable.CachedString1896();
            if (lower.Contains(StringTable.CachedString1929()) || lower.Contains(StringTable.CachedString1930()) || lower.Contains(StringTable.CachedString1931()))
                return StringTable.CachedString1895();
            if (lower.Contains(StringTable.CachedString1932()) || lower.Contains(StringTable.CachedString1933()) || lower.Contains(StringTable.CachedString1934()))
                return StringTable.StringAt610();
            if (lower.Contains(StringTable.CachedString1935()) || lower.Contains(StringTable.CachedString1936()) || lower.Contains(StringTable.CachedString1937()))
                return StringTable.CachedString1898();
            if (lower.Contains(StringTable.CachedString1938()) || lower.Contains(StringTable.CachedString1939()))
                return StringTable.StringAt602();

            Match match = Regex.Match(lower, StringTable.CachedString1940());
            if (!match.Success)
                match = Regex.Match(lower, StringTable.CachedString1941());

            int number;
            // Only numbers 1 to 99 are accepted. Anything else returns null and the row goes to
            // elevation seeding.
            if (match.Success && int.TryParse(match.Groups[1].Value, out number) && number >= 1 && number <= 99)
                return StringTable.StringAt604() + number.ToString(StringTable.CachedString1915());

            return null;
        }

        private static string MatchLevelType(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;

            // The name and each code are stripped by the same pattern and upper-cased before
            // comparing. Codes shorter than 3 characters after stripping never match, which keeps
            // short codes from hitting inside unrelated words.
            string stripped = Regex.Replace(name, StringTable.CachedString1942(), "").ToUpperInvariant();
            foreach (LevelCodeRow row in _loadedLevelTypes)
            {
                if (string.IsNullOrWhiteSpace(row.Code)) continue;
                string code = Regex.Replace(row.Code, StringTable.CachedString1942(), "").ToUpperInvariant();
                if (code.Length >= 3 && stripped.Contains(code))
                    return row.Code.Trim();
            }
            return null;
        }

        /// <summary>
        /// Recomposes each row's proposed name from its parts, then flags proposed names shared
        /// by two or more included levels, proposed names already held by a level that keeps
        /// its name, and sets the status of every other row.
        /// </summary>
        public void ComputeProposedNames(List<LevelNameRow> levelRows, string prefix)
        {
            if (levelRows == null) return;

            foreach (var r in levelRows)
            {
                r.ProposedName = JoinNameParts(prefix, r.Building, r.LevelType, r.FloorCode);
                // Statuses are cleared first so that a row which no longer clashes loses a stale
                // flag.
                r.StatusText = null;
            }

            // Same proposed name claimed by 2+ levels can't all be applied at once.
            var dupes = new HashSet<LevelNameRow>();
            // Excluded rows and blank proposals never count. Grouping ignores case, so names
            // differing only in case are duplicates.
            var proposedGroups = levelRows
                .Where(r => r.IsIncluded && !string.IsNullOrWhiteSpace(r.ProposedName))
                .GroupBy(r => r.ProposedName, StringComparer.OrdinalIgnoreCase);
            foreach (var g in proposedGroups)
            {
                if (g.Count() > 1)
                    foreach (var r in g)
                    {
                        r.StatusText = "DUPLICATE \u00d7" + g.Count() + StringTable.CachedString1944();
                        dupes.Add(r);
                    }
            }

            // A proposed name already held by a level that keeps its own name would collide.
            var keepers = levelRows.Where(r => !r.IsIncluded || !r.WillChange || string.IsNullOrWhiteSpace(r.FloorCode)).ToList();
            foreach (LevelNameRow row in levelRows)
            {
                if (dupes.Contains(row) || !row.IsIncluded || !row.WillChange || string.IsNullOrWhiteSpace(row.ProposedName))
                    continue;

                LevelNameRow holder = keepers.FirstOrDefault(
                    o => o != row && string.Equals(o.Name, row.ProposedName, StringComparison.OrdinalIgnoreCase));
                if (holder != null)
                {
                    row.StatusText = StringTable.CachedString1945() + holder.Name + StringTable.CachedString1946();
                    dupes.Add(row);
                }
            }

            foreach (LevelNameRow row in levelRows)
            {
                // Rows already flagged keep their clash status. For the rest, the checks below run
                // in priority order, so an excluded row is never reported for its code.
                if (dupes.Contains(row)) continue;
                if (!row.IsIncluded)
                {
                    row.StatusText = "EXCLUDED";
                }
                else if (string.IsNullOrWhiteSpace(row.FloorCode))
                {
                    row.StatusText = "NO FLOOR CODE";
                }
                else if (!row.WillChange)
                {
                    row.StatusText = "ALREADY NAMED";
                }
                else if (!IsKnownLevelCode(row.FloorCode))
                {
                    row.StatusText = "CODE '" + row.FloorCode + "' NOT IN LIST";
                }
                else
                {
                    row.StatusText = string.IsNullOrWhiteSpace(row.SeedNote)
                        ? "OK"
                        : "OK (" + row.SeedNote + ")";
                }
            }
        }

        /// <summary>
        /// Rename the target levels as one transaction. A level list can need a full swap
        /// (A↔B), where writing one name first would collide with the other's current name, so
        /// colliding levels are moved to a unique placeholder first and then given their
        /// proposals. If a proposed name still can't be applied, the level falls back to its
        /// ORIGINAL name rather than staying as a placeholder.
        /// Returns the number renamed and a list of short error lines for anything that failed.
        /// </summary>
        public (int renamed, List<string> errors) RenameLevels(Document doc, List<(ElementId id, string name)> changes)
        {
            int renamed = 0;
            var errors = new List<string>();
            // With nothing to do, no transaction is opened and zero is returned.
            if (doc == null || changes == null || changes.Count == 0)
                return (0, errors);

            using (var trans = new Transaction(doc, "Rename Levels"))
            {
                trans.Start();

                // Pass 1 — renames with no collision, which also frees up those names.
                var staged = new List<(Level level, string target, string original)>();
                foreach (var change in changes)
                {
                    ElementId id = change.id;
                    string target = change.name;

                    Level lvl = null;
                    // An id whose element no longer exists, or is not a Level, ends as null here
                    // and is logged rather than thrown.
                    try { lvl = doc.GetElement(id) as Level; } catch { /* deleted since the scan */ }
                    if (lvl == null)
                    {
                        errors.Add("A level was deleted since the list was built");
                        continue;
                    }

                    string originalName = lvl.Name;
                    // The ordinal comparison means a change in case alone is not skipped and is
                    // still written.
                    if (string.Equals(originalName, target, StringComparison.Ordinal))
                        continue;

                    try
                    {
                        // Any exception here is treated as a collision. The level is staged for
                        // pass 2 instead of being reported, so order within the change list does
                        // not decide success.
                        lvl.Name = target;
                        renamed++;
                    }
                    catch
                    {
                        // The name is captured before the attempt so that pass 2 can restore the
                        // name the level had when this call began.
                        staged.Add((lvl, target, originalName));
                    }
                }

                // Pass 2 — park any that still collide on a unique placeholder, then assign
                // the real targets now that those names are free.
                var parked = new List<(Level level, string target, string original)>();
                foreach (var item in staged)
                {
                    try
                    {
                        // Pass 1 could not set this name, typically because another level still
                        // holds it, as in an A↔B swap where each wants the other's name. Parking
                        // every staged level first frees all of their current names before any
                        // target is written. "N" gives 32 hex digits with no hyphens, and the
                        // first 8 are kept.
                        item.level.Name = "PELBEZA_RENAME_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                        parked.Add(item);
                    }
                    catch
                    {
                        errors.Add(StringTable.CachedString1955() + item.original + StringTable.CachedString1956()
                            + item.target + StringTable.StringAt693());
                    }
                }

                foreach (var item in parked)
                {
                    try
                    {
                        item.level.Name = item.target;
                        renamed++;
                    }
                    catch (Exception ex)
                    {
                        // Fail safe — restore the original name, never leave a placeholder.
                        string restored;
                        try
                        {
                            item.level.Name = item.original;
                            restored = item.original;
                        }
                        catch
                        {
                            // If restoring also fails, the level keeps whatever name it now has,
                            // which can be the placeholder, and the error line reports that name
                            // as it stands.
                            restored = item.level.Name;
                        }

                        errors.Add(StringTable.StringAt598() + item.original + StringTable.CachedString1957()
                            + item.target + StringTable.CachedString1958() + Brief(ex.Message)
                            + StringTable.CachedString1959() + restored + StringTable.StringAt693());
                    }
                }

                // The commit runs even when errors were logged, so successful renames are kept and
                // failures are only reported, not rolled back.
                trans.Commit();
            }
            return (renamed, errors);
        }

        private static string Brief(string message)
        {
            if (string.IsNullOrEmpty(message)) return "";
            // Only the first line is kept, so "Name in use\r\nDetails" becomes "Name in use".
            int nl = message.IndexOfAny(new[] { '\r', '\n' });
            return (nl < 0 ? message : message.Substring(0, nl)).Trim();
        }
    }
}
