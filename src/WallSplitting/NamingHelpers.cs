/*
 * Classifies the segments of a naming schema by matching each lowercased segment name against
 * table strings, and uses that grade to fill segments from report settings, strip recognized
 * tokens from a name, and map text back onto segments. ComposeName calls ResolveSegment for each
 * segment, which may consult the schema's example string or the segment's vocabulary.
 * NormalizeTextWith and BuildSegmentMap split text on the schema separator and test each part
 * against settings values and vocabularies. The class keeps no state: grades are recomputed from
 * the name on every call. BuildMeaningMap serves whole schema sets, and LoadSchema picks which
 * schema to use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using ElementPlacement;
using PELBEZA.Models;

namespace WallSplitting
{
    public static class NamingHelpers
    {
        /// <summary>
        /// Checks run in a fixed order and the first match wins, so a name holding substrings for
        /// several grades gets the earliest one; reordering the checks changes the grade of such
        /// names. Names that match nothing fall through to Grade.Alpha.
        /// </summary>
        public static Grade ClassifySegment(NamingSegment segment)
        {
            // A null segment or a null name is replaced by the table fallback, so the lowercasing
            // below never sees null.
            string name = (segment != null) ? (segment.Name ?? StringTable.Fallback()) : StringTable.Fallback();
            string text = name.ToLowerInvariant();
            if (text.Length == 0)
            {
                return Grade.Alpha;
            }

            if (text.Contains(StringTable.CachedString1802()) || text.Contains(StringTable.GetString3205()))
            {
                return Grade.AlphaLower;
            }

            if (text.Contains(StringTable.StringAt540()))
            {
                return Grade.Beta;
            }

            if (text.Contains(StringTable.CachedString1805()) && !text.Contains(StringTable.GetString3206()))
            {
                return Grade.BetaLower;
            }

            // Names matching this substring are split by a second test: without the inner
            // substring they become GammaLower, with it Gamma.
            if (text.Contains(StringTable.GetString2766()))
            {
                if (!text.Contains(StringTable.GetString2647()))
                {
                    return Grade.GammaLower;
                }

                return Grade.Gamma;
            }

            if (text.Contains(StringTable.GetString2669()))
            {
                return Grade.DeltaLower;
            }

            if (text.Contains(StringTable.GetString3207()))
            {
                return Grade.EpsilonLower;
            }

            if (text.Contains(StringTable.GetString3208()) || text.Contains(StringTable.GetString3209()))
            {
                return Grade.Epsilon;
            }

            if (text.Contains(StringTable.GetString3210()) || text.Contains(StringTable.GetString3211()))
            {
                return Grade.Delta;
            }

            // This rule applies only when the segment has no vocabulary; a segment with one falls
            // through to Alpha.
            if (text.Contains(StringTable.CachedString1910()) && !segment.HasVocabulary)
            {
                return Grade.Delta;
            }

            return Grade.Alpha;
        }

        /// <summary>
        /// Keeps only segments graded DeltaLower, Epsilon, EpsilonLower or Alpha, in schema order;
        /// a null schema gives a new empty list rather than null.
        /// </summary>
        public static List<NamingSegment> GetSegments(NamingSchema schema)
        {
            if (schema == null)
            {
                return new List<NamingSegment>();
            }

            return schema.Segments.Where((NamingSegment segment) =>
            {
                Grade grade = NamingHelpers.ClassifySegment(segment);
                return grade == Grade.DeltaLower || grade == Grade.Epsilon || grade == Grade.EpsilonLower || grade == Grade.Alpha;
            }).ToList();
        }

        /// <summary>
        /// Resolves every segment in schema order and passes the values to the schema's own
        /// Compose, so the output follows the count and order of schema.Segments.
        /// </summary>
        public static string ComposeName(NamingSchema schema, ReportSettings settings)
        {
            if (schema == null || settings == null)
            {
                return StringTable.Fallback();
            }

            IEnumerable<string> values = schema.Segments.Select((NamingSegment segment) => NamingHelpers.ResolveSegment(schema, segment, settings));
            return schema.Compose(values);
        }

        /// <summary>
        /// Maps each grade to one settings value; Alpha, DeltaLower and any grade not listed go
        /// through the default branch to the settings' replacement lookup by segment name.
        /// EpsilonLower uses a non-blank Template first and otherwise falls back to the same
        /// lookup.
        /// </summary>
        private static string ResolveSegment(NamingSchema schema, NamingSegment segment, ReportSettings settings)
        {
            switch (ClassifySegment(segment))
            {
            case Grade.AlphaLower:
                return settings.Title;
            case Grade.Beta:
                return settings.Prefix;
            case Grade.BetaLower:
                return NamingHelpers.ResolveVocabularyValue(segment, settings);
            case Grade.Gamma:
                return settings.Separator;
            case Grade.GammaLower:
                return NamingHelpers.ResolveSeparatorSegment(schema, segment, settings);
            case Grade.Delta:
                return settings.Header;
            case Grade.EpsilonLower:
                if (!string.IsNullOrWhiteSpace(settings.Template))
                {
                    return settings.Template;
                }

                return settings.LookupReplacement(segment.Name);
            default:
                return settings.LookupReplacement(segment.Name);
            }
        }

        /// <summary>
        /// Prefers Separator when the schema example shows this segment written as a code;
        /// otherwise a non-blank Footer wins, and Separator is returned as the last resort even
        /// when blank.
        /// </summary>
        private static string ResolveSeparatorSegment(NamingSchema schema, NamingSegment segment, ReportSettings settings)
        {
            if (NamingHelpers.ExampleUsesCode(schema, segment) && !string.IsNullOrWhiteSpace(settings.Separator))
            {
                return settings.Separator;
            }

            if (!string.IsNullOrWhiteSpace(settings.Footer))
            {
                return settings.Footer;
            }

            return settings.Separator;
        }

        /// <summary>
        /// Decides from the schema example whether this segment's position holds a code rather than
        /// a meaning. For example, with separator "-", example "A-X1-B" and three segments, the
        /// segment with Index 2 reads "X1"; the result is true if some value's Code is "X1" and no
        /// value's Meaning is "X1".
        /// </summary>
        private static bool ExampleUsesCode(NamingSchema schema, NamingSegment segment)
        {
            if (schema == null || segment == null || string.IsNullOrWhiteSpace(schema.Example))
            {
                return false;
            }

            string[] parts = schema.Example.Split(new string[]{schema.Separator}, StringSplitOptions.None);
            // Unless the example splits into exactly one part per segment, positions cannot be
            // lined up, so the answer is false.
            if (parts.Length != schema.Segments.Count)
            {
                return false;
            }

            // Segment indexes are treated as 1-based; an Index of 0, or one past the number of
            // parts, gives false.
            int index = segment.Index - 1;
            if (index < 0 || index >= parts.Length)
            {
                return false;
            }

            string token = parts[index].Trim();
            if (token.Length == 0)
            {
                return false;
            }

            bool codeMatches = segment.Values.Any((SegmentValue value) => NamingHelpers.TrimmedEquals(value.Code, token));
            bool meaningMatches = segment.Values.Any((SegmentValue value) => NamingHelpers.TrimmedEquals(value.Meaning, token));
            // A token that equals both a code and a meaning does not count as a code.
            return codeMatches && !meaningMatches;
        }

        /// <summary>
        /// Returns the trimmed Suffix when the segment has no vocabulary or accepts it. Otherwise
        /// it returns the first vocabulary code, and the trimmed Suffix only if the value list is
        /// empty.
        /// </summary>
        private static string ResolveVocabularyValue(NamingSegment segment, ReportSettings settings)
        {
            string text = (settings.Suffix ?? StringTable.Fallback()).Trim();
            if (!segment.HasVocabulary)
            {
                return text;
            }

            if (text.Length > 0 && segment.Accepts(text))
            {
                return text;
            }

            if (segment.Values.Count > 0)
            {
                return segment.Values[0].Code;
            }

            return text;
        }

        /// <summary>
        /// Same as NormalizeTextWith with no settings, so only vocabulary tokens can be stripped.
        /// </summary>
        public static string NormalizeText(NamingSchema schema, string text)
        {
            return NamingHelpers.NormalizeTextWith(schema, text, null);
        }

        /// <summary>
        /// Splits the text on the schema separator, drops blank parts, and removes parts recognized
        /// as settings values or vocabulary entries before rejoining the rest. For example,
        /// "Title-Wall-01" with separator "-", where only "Title" is recognized, yields "Wall-01".
        /// </summary>
        public static string NormalizeTextWith(NamingSchema schema, string text, ReportSettings settings)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return StringTable.Fallback();
            }

            if (schema == null || schema.Segments.Count == 0)
            {
                return text.Trim();
            }

            List<string> list = text.Split(new string[]{schema.Separator}, StringSplitOptions.None).Select((string part) => part.Trim()).Where((string part) => part.Length > 0).ToList<string>();
            // With one part or none there is nothing to strip, so the trimmed text is returned.
            if (list.Count <= 1)
            {
                return text.Trim();
            }

            List<string> source = list.Where((string part) => !NamingHelpers.IsRecognizedToken(schema, part, settings)).ToList<string>();
            // Stripping every part would leave an empty name, so the trimmed original is kept
            // instead.
            if (source.Count == 0)
            {
                return text.Trim();
            }

            return string.Join(schema.Separator, source);
        }

        private static bool IsRecognizedToken(NamingSchema schema, string token, ReportSettings settings)
        {
            if (settings != null)
            {
                // Title, Prefix and Separator need a trimmed, case-insensitive match, while Footer
                // only needs the same letters and digits.
                if (NamingHelpers.TrimmedEquals(token, settings.Title) || NamingHelpers.TrimmedEquals(token, settings.Prefix) || NamingHelpers.TrimmedEquals(token, settings.Separator) || NamingHelpers.LooseEquals(token, settings.Footer))
                {
                    return true;
                }
            }

            using (List<NamingSegment>.Enumerator enumerator = schema.Segments.GetEnumerator())
            {
                NamingSegment segment;
                while (enumerator.MoveNext())
                {
                    segment = enumerator.Current;
                    // Segments graded Delta are skipped, so their vocabularies never mark a token
                    // as recognized.
                    if (NamingHelpers.ClassifySegment(segment) != Grade.Delta)
                    {
                        if (segment.HasVocabulary)
                        {
                            if (segment.Accepts(token))
                            {
                                return true;
                            }

                            // Meanings match loosely, ignoring punctuation, spacing and case.
                            if (segment.Values.Any((SegmentValue value) => NamingHelpers.LooseEquals(value.Meaning, token)))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Compares only letters and digits, ignoring case, so "Ab-1" equals "ab 1". Blank inputs
        /// never match, not even each other.
        /// </summary>
        private static bool LooseEquals(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            return string.Equals(NamingHelpers.LettersAndDigits(left), NamingHelpers.LettersAndDigits(right), StringComparison.OrdinalIgnoreCase);
        }

        private static string LettersAndDigits(string text)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c))
                {
                    stringBuilder.Append(c);
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Compares case-insensitively after trimming; a null or blank value on either side gives
        /// false.
        /// </summary>
        private static bool TrimmedEquals(string left, string right)
        {
            return !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps each eligible segment's name to the first text part its vocabulary accepts, with
        /// keys compared case-insensitively. A null schema, blank text, or text with fewer than two
        /// parts gives an empty map.
        /// </summary>
        public static Dictionary<string, string> BuildSegmentMap(NamingSchema schema, string text)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (schema == null || string.IsNullOrWhiteSpace(text))
            {
                return dictionary;
            }

            List<string> list = text.Split(new string[]{schema.Separator}, StringSplitOptions.None).Select((string part) => part.Trim()).Where((string part) => part.Length > 0).ToList<string>();
            if (list.Count <= 1)
            {
                return dictionary;
            }

            using (List<NamingSegment>.Enumerator enumerator = schema.Segments.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    NamingSegment segment = enumerator.Current;
                    Grade grade = NamingHelpers.ClassifySegment(segment);
                    // Only segments graded DeltaLower or Epsilon, or holding the enum's default
                    // value, qualify here.
                    if (grade == Grade.DeltaLower || grade == Grade.Epsilon || grade == default(Grade))
                    {
                        if (segment.HasVocabulary)
                        {
                            // Each segment independently takes the first part it accepts, so
                            // several segments can claim the same part.
                            string match = list.FirstOrDefault((string part) => segment.Accepts(part));
                            if (match != null)
                            {
                                // A segment with no name is keyed by a table prefix followed by
                                // its Index; a later segment with the same key overwrites the
                                // earlier entry.
                                dictionary[segment.Name ?? StringTable.GetString2530() + segment.Index.ToString()] = match;
                            }
                        }
                    }
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Builds a map from meaning to group code across all lookup tables, pairing Values[i] with
        /// Groups[i] only up to the shorter list. The first table to supply a meaning wins, and
        /// later case-insensitive duplicates are ignored. Blank meanings and groups that GroupCode
        /// cannot classify are skipped.
        /// </summary>
        public static Dictionary<string, string> BuildMeaningMap(NamingSchemaSet schemaSet)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (schemaSet == null)
            {
                return dictionary;
            }

            foreach (LookupTable lookupTable in schemaSet.Lookups)
            {
                if (lookupTable.Groups != null)
                {
                    if (lookupTable.Groups.Count != 0)
                    {
                        for (int i = 0; i < lookupTable.Values.Count && i < lookupTable.Groups.Count; i++)
                        {
                            string meaning = lookupTable.Values[i].Meaning;
                            string group = NamingHelpers.GroupCode(lookupTable.Groups[i]);
                            if (!string.IsNullOrWhiteSpace(meaning) && group != null && !dictionary.ContainsKey(meaning))
                            {
                                dictionary[meaning] = group;
                            }
                        }
                    }
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Lowercases the group and returns one of three table codes by substring match, tested in
        /// order; a blank or unmatched group gives null, which the caller skips.
        /// </summary>
        private static string GroupCode(string group)
        {
            if (string.IsNullOrWhiteSpace(group))
            {
                return null;
            }

            string text = group.ToLowerInvariant();
            if (text.Contains(StringTable.GetString2675()) || text.Contains(StringTable.GetString2767()))
            {
                return StringTable.GetString2651();
            }

            if (text.Contains(StringTable.GetString2681()) || text.Contains(StringTable.GetString2768()) || text.Contains(StringTable.GetString2769()))
            {
                return StringTable.GetString2655();
            }

            if (text.Contains(StringTable.GetString2770()) || text.Contains(StringTable.GetString2771()))
            {
                return StringTable.StringAt615();
            }

            return null;
        }

        /// <summary>
        /// With preferAnnotations set, the annotations schema is used when it exists. Otherwise, or
        /// when that schema is null, the store returns the new-sheet or new-view schema for the
        /// given context.
        /// </summary>
        public static NamingSchema LoadSchema(bool preferAnnotations, bool forSheet, string context)
        {
            if (preferAnnotations)
            {
                NamingSchema namingSchema = NamingSchemaStore.GetSchema(SchemaTarget.Annotations);
                if (namingSchema != null)
                {
                    return namingSchema;
                }
            }

            return NamingSchemaStore.GetSchemaFor(forSheet ? SchemaTarget.NewSheet : SchemaTarget.NewView, context);
        }
    }
}
