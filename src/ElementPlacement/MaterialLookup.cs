/*
 * Resolves a free-text material name to a short code against one active dictionary: a loaded alias
 * copy when set, otherwise the built-in defaults. All mutable state (the active alias map and two
 * derived caches) sits behind one lock; SetAliases and ClearAliases replace the map and discard
 * both caches, and ResolveMaterial or KnownCodes rebuild them on first use against whichever map
 * is active. ResolveMaterial tries the prefix test, then the exact key, then a containment scan
 * over keys ordered longest first, and returns a fixed table string when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using App.Resources;

namespace ElementPlacement
{
    /// <summary>
    /// Material-name -> code lookup (pure static, no Revit references). Uses the loaded alias
    /// dictionary when present, otherwise the built-in default map.
    ///
    /// Matching order (the first that hits wins):
    ///   1. Leading token (up to the first '-', ' ' or '_', 2..8 chars) that is itself a known code.
    ///   2. Exact key match.
    ///   3. Longest key (at least 3 letters/digits after normalization) contained in the name.
    /// </summary>
    public static class MaterialLookup
    {
        public const string NoneCode = "NONE";
        public const string UnknownCode = "XXXX";

        /// <summary>
        /// Guards _map, _sortedMap and _knownCodes; every public member except the blank-input
        /// return in ResolveMaterial takes it, and the private helpers Map and KnownCodes expect
        /// the caller to already hold it.
        /// </summary>
        private static readonly object StateLock = new object();

        /// <summary>
        /// Keys compare case-insensitively; keys in this initializer must be distinct under that
        /// comparer, because a duplicate makes the collection initializer throw when the class is
        /// first used.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { StringTable.GetCachedString2227(), StringTable.GetCachedString2228() }, { StringTable.GetCachedString2229(), StringTable.GetCachedString2230() },
            { StringTable.GetCachedString2231(), StringTable.GetCachedString2232() }, { StringTable.GetCachedString2233(), StringTable.GetCachedString2234() },
            { StringTable.GetCachedString2235(), StringTable.GetCachedString2236() }, { StringTable.GetCachedString2237(), StringTable.GetCachedString2238() },
            { StringTable.GetCachedString2239(), StringTable.GetCachedString2240() }, { StringTable.GetCachedString2241(), StringTable.GetCachedString2242() },
            { StringTable.GetCachedString2243(), StringTable.GetCachedString2244() }, { StringTable.GetCachedString2245(), StringTable.GetCachedString2246() },
            { StringTable.GetCachedString2247(), StringTable.GetCachedString2248() }, { StringTable.GetCachedString2249(), StringTable.GetCachedString2250() },
            { StringTable.GetCachedString2251(), StringTable.GetCachedString2252() }, { StringTable.GetCachedString2253(), StringTable.GetCachedString2254() },
            { StringTable.GetCachedString2255(), StringTable.GetCachedString2256() }, { StringTable.GetCachedString2257(), StringTable.GetCachedString2258() },
            { StringTable.GetCachedString2259(), StringTable.GetCachedString2260() }, { StringTable.GetCachedString2261(), StringTable.GetCachedString2262() },
            { StringTable.GetCachedString2263(), StringTable.GetCachedString2264() }, { StringTable.GetCachedString2265(), StringTable.GetCachedString2266() },
            { StringTable.GetCachedString2267(), StringTable.GetCachedString2268() }, { StringTable.GetCachedString2269(), StringTable.GetCachedString2270() },
            { StringTable.GetCachedString2271(), StringTable.GetCachedString2272() }, { StringTable.GetSharedKeyString(), StringTable.GetCachedString2273() },
            { StringTable.GetCachedString2274(), StringTable.GetCachedString2275() }, { StringTable.GetCachedString2276(), StringTable.GetCachedString2277() },
            { StringTable.GetCachedString2278(), StringTable.GetCachedString2279() }, { StringTable.GetCachedString2280(), StringTable.GetCachedString2281() },
            { StringTable.GetCachedString2282(), StringTable.GetCachedString2283() }, { StringTable.GetCachedString2284(), StringTable.GetCachedString2285() },
            { StringTable.GetCachedString2286(), StringTable.GetCachedString2287() }, { StringTable.GetCachedString2288(), StringTable.GetCachedString2289() },
            { StringTable.GetCachedString2290(), StringTable.GetCachedString2291() }, { StringTable.GetCachedString2292(), StringTable.GetCachedString2293() },
            { StringTable.GetCachedString2294(), StringTable.GetCachedString2295() }, { StringTable.GetCachedString2296(), StringTable.GetCachedString2297() },
            { StringTable.GetCachedString2298(), StringTable.GetCachedString2299() }, { StringTable.GetCachedString2300(), StringTable.GetCachedString2301() },
            { StringTable.GetCachedString2302(), StringTable.GetCachedString2303() }, { StringTable.GetCachedString2304(), StringTable.GetCachedString2305() },
            { StringTable.GetCachedString2306(), StringTable.GetCachedString2307() }, { StringTable.GetCachedString2308(), StringTable.GetCachedString2309() },
            { StringTable.GetCachedString2310(), StringTable.GetCachedString2311() }, { StringTable.GetCachedString2312(), StringTable.GetCachedString2313() },
            { StringTable.GetCachedString2314(), StringTable.GetCachedString2315() }, { StringTable.GetCachedString2316(), StringTable.GetCachedString2317() },
            { StringTable.GetCachedString2318(), StringTable.GetCachedString2319() }, { StringTable.GetCachedString2320(), StringTable.GetCachedString2321() },
            { StringTable.GetCachedString2322(), StringTable.GetCachedString2323() }, { StringTable.GetCachedString2324(), StringTable.GetCachedString2325() },
            { StringTable.GetCachedString2326(), StringTable.GetCachedString2327() }, { StringTable.GetCachedString2328(), StringTable.GetCachedString2329() },
            { StringTable.GetCachedString2330(), StringTable.GetCachedString2331() }, { StringTable.GetCachedString2332(), StringTable.GetCachedString2333() },
            { StringTable.GetCachedString2334(), StringTable.GetCachedString2335() }, { StringTable.GetCachedString2336(), StringTable.GetCachedString2337() },
            { StringTable.GetCachedString2338(), StringTable.GetCachedString2339() }, { StringTable.GetCachedString2340(), StringTable.GetCachedString2341() },
            { StringTable.GetCachedString2342(), StringTable.GetCachedString2343() }, { StringTable.GetCachedString2344(), StringTable.GetCachedString2345() },
            { StringTable.GetCachedString2346(), StringTable.GetCachedString2347() }, { StringTable.GetCachedString2348(), StringTable.GetCachedString2349() },
            { StringTable.GetCachedString2350(), StringTable.GetCachedString2351() }, { StringTable.GetCachedString2352(), StringTable.GetCachedString2353() }
        };

        /// <summary>
        /// Null means the defaults are active; it never holds an empty dictionary, because
        /// SetAliases turns an empty snapshot into null.
        /// </summary>
        private static Dictionary<string, string> _map;
        /// <summary>
        /// Active map ordered by raw key length, longest first, built lazily by ResolveMaterial and
        /// dropped whenever the map changes.
        /// </summary>
        private static List<KeyValuePair<string, string>> _sortedMap;
        /// <summary>
        /// Set of all values of the active map, case-insensitive, built lazily and dropped whenever
        /// the map changes.
        /// </summary>
        private static HashSet<string> _knownCodes;

        public static bool HasAliases
        {
            // True only for a loaded alias map; the defaults never count.
            get { lock (StateLock) { return _map != null && _map.Count > 0; } }
        }

        public static int AliasCount
        {
            // Counts the active map, so with no aliases loaded this reports the size of the
            // defaults.
            get { lock (StateLock) { return Map().Count; } }
        }

        /// <summary>
        /// Loaded alias dictionary: replaces DefaultMap when non-empty; empty dictionary / null ->
        /// back to DefaultMap.
        /// </summary>
        public static void SetAliases(Dictionary<string, string> manufacturerSnapshot)
        {
            lock (StateLock)
            {
                _knownCodes = null;
                // The snapshot is copied into a case-insensitive dictionary, so later edits by the
                // caller have no effect; keys that differ only in case make that constructor throw
                // an ArgumentException.
                _map = (manufacturerSnapshot == null || manufacturerSnapshot.Count == 0)
                    ? null
                    : new Dictionary<string, string>(manufacturerSnapshot, StringComparer.OrdinalIgnoreCase);
                // Both caches are reset under the same lock as the map swap, so no lookup can pair
                // a new map with caches built from the old one.
                _sortedMap = null;
            }
        }

        /// <summary>Drop the loaded alias dictionary (back to the built-in DefaultMap).</summary>
        public static void ClearAliases()
        {
            lock (StateLock)
            {
                _map = null;
                _sortedMap = null;
                _knownCodes = null;
            }
        }

        /// <summary>
        /// Caller must hold StateLock.
        /// </summary>
        private static Dictionary<string, string> Map()
        {
            return _map ?? DefaultMap;
        }

        /// <summary>Distinct non-blank codes of the active dictionary, trimmed, upper-cased and sorted.</summary>
        public static List<string> GetDistinctCodes()
        {
            lock (StateLock)
            {
                // Codes are trimmed and upper-cased before Distinct, so values " ab", "AB" and
                // "cd" yield "AB", "CD".
                return Map().Values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim().ToUpperInvariant()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        /// <summary>
        /// Resolve a material name to its code: leading token that is a known code, exact key, then
        /// the longest key contained in the normalized name.
        /// </summary>
        public static string ResolveMaterial(string materialName)
        {
            // Blank input returns a fixed table string without taking the lock or consulting any
            // map.
            if (string.IsNullOrWhiteSpace(materialName)) { return StringTable.GetCachedString2225(); }

            lock (StateLock)
            {
                var map = Map();
                string trimmed = materialName.Trim();
                string prefix = ExtractPrefix(trimmed);
                // The prefix is tested against codes (map values), not material names, and is
                // returned upper-cased; e.g. "ab-steel" returns "AB" when "ab" is any value in the
                // map.
                if (prefix != null && KnownCodes().Contains(prefix))
                {
                    return prefix.ToUpperInvariant();
                }

                string value;
                // The exact match is case-insensitive through the map's comparer, and its value is
                // returned as stored, without the trimming or upper-casing of the prefix path.
                if (map.TryGetValue(trimmed, out value)) { return value; }

                if (_sortedMap == null)
                {
                    // Ordering uses raw key length, while matching below uses the normalized key;
                    // keys of equal length keep the map's enumeration order.
                    _sortedMap = map.OrderByDescending(k => (k.Key ?? StringTable.GetSharedString()).Length).ToList();
                }

                string normalized = Normalize(trimmed);
                // With keys "pvc" and "pvc-u", "pvc-u" is tried first; the name "Pipe PVC-U 110"
                // normalizes to "pipepvcu110", which contains "pvcu", so that key's value wins.
                foreach (var pair in _sortedMap)
                {
                    string key = Normalize(pair.Key);
                    // Keys that normalize to fewer than three characters are never matched by
                    // containment.
                    if (key.Length >= 3 && normalized.Contains(key)) { return pair.Value; }
                }
                // Reached when no prefix, exact key or contained key matched.
                return StringTable.GetCachedString2226();
            }
        }

        // Leading token up to the first separator; only tokens of 2..8 characters count.
        private static string ExtractPrefix(string value)
        {
            // A separator at index 0 does not split, so "-AB" gives the whole string as its token.
            int separator = value.IndexOfAny(new[] { '-', ' ', '_' });
            // E.g. "ST-304" yields "ST", while "STAINLESS316L steel" yields a 13-character token
            // that the length check rejects.
            string token = (separator > 0 ? value.Substring(0, separator) : value).Trim();
            if (token.Length < 2 || token.Length > 8) { return null; }
            return token;
        }

        private static HashSet<string> KnownCodes()
        {
            // Caller must hold StateLock; values are stored untrimmed, so a code held with
            // surrounding spaces never equals a trimmed prefix.
            if (_knownCodes == null)
            {
                _knownCodes = new HashSet<string>(Map().Values, StringComparer.OrdinalIgnoreCase);
            }
            return _knownCodes;
        }

        // Letters and digits only, lower-cased.
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value)) { return StringTable.GetSharedString(); }
            var sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                // char.IsLetterOrDigit also accepts non-Latin letters and digits, so those are
                // kept and lower-cased too.
                if (char.IsLetterOrDigit(ch)) { sb.Append(char.ToLowerInvariant(ch)); }
            }
            return sb.ToString();
        }
    }
}
