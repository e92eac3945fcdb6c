/*
 * Resolves display labels for Revit categories, and builds, strips and tidies multi-part label
 * strings. A category's label comes from the first of these sources that matches: a
 * caller-supplied override keyed by category name, then a fixed table of built-in categories, then
 * the codes in ElementPlacement.CategoryMapper, then a generic annotation label. Overrides live in
 * one static dictionary. SetOverrides and ResetOverrides replace that dictionary whole, so later
 * lookups see the set installed last. Labels built by JoinLabelParts pass through CleanLabel
 * before they are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using App.Resources;
using Autodesk.Revit.DB;

namespace WallSplitting
{
    public static class CategoryNames
    {
        public const string OrgLabel = "ORG";
        public const string ClientLabel = "CLI";
        public const string AnnotationLabel = "ANN";
        public const string FipLabel = "FIP";
        public const string LnpLabel = "LNP";
        public const string FillPatternsName = "Fill Patterns";
        public const string LinePatternsName = "Line Patterns";
        /// <summary>
        /// Checked after overrides but before CategoryMapper, so an entry here wins over a mapper
        /// code for the same category. Some keys are raw numeric values cast to BuiltInCategory.
        /// </summary>
        private static readonly Dictionary<BuiltInCategory, string> BuiltInLabels = new Dictionary<BuiltInCategory, string>
        {
            { BuiltInCategory.OST_DetailComponents, StringTable.GetString3373() },
            { BuiltInCategory.OST_FurnitureSystems, StringTable.GetString3374() },
            { (BuiltInCategory)(-2003000), StringTable.GetString3112() },
            { (BuiltInCategory)(-2000300), StringTable.GetString3375() },
            { (BuiltInCategory)(-2000195), StringTable.GetString3376() },
        };
        /// <summary>
        /// Keys compare case-insensitively, so an override matches a category whose name differs
        /// only in letter case.
        /// </summary>
        private static Dictionary<string, string> overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static int EntryCount
        {
            get { return overrides.Count; }
        }

        /// <summary>
        /// Copies the entries into a new case-insensitive dictionary rather than keeping the
        /// caller's, so later edits to labels do not reach lookups. Null clears all overrides. Two
        /// keys that differ only in case make the dictionary constructor throw.
        /// </summary>
        public static void SetOverrides(IDictionary<string, string> labels)
        {
            overrides = labels == null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(labels, StringComparer.OrdinalIgnoreCase);
        }

        public static void ResetOverrides()
        {
            overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null for a null category, for one that no source recognises, and whenever the
        /// Revit API throws.
        /// </summary>
        public static string GetCategoryLabel(Category category)
        {
            if (category == null) return null;
            try
            {
                string name = null;
                // Name is read in its own try, so a category whose name cannot be read still falls
                // through to the id-based lookups.
                try { name = category.Name; } catch { }
                if (!string.IsNullOrEmpty(name) && overrides.TryGetValue(name, out var overrideLabel)) return overrideLabel;

                // The id's integer value is treated as a BuiltInCategory. Ids of categories that
                // are not built in miss both tables.
                var builtIn = (BuiltInCategory)category.Id.IntegerValue;
                if (BuiltInLabels.TryGetValue(builtIn, out var label)) return label;
                if (ElementPlacement.CategoryMapper.CategoryCodes.TryGetValue(builtIn, out var code)) return code;
                // Annotation categories with no more specific label all share one generic label.
                if (IsAnnotationCategory(category)) return StringTable.GetString3366();
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Uses the same case-insensitive override table as GetCategoryLabel, but takes any name
        /// and returns fallback on a miss or an empty name.
        /// </summary>
        public static string LookupOverride(string name, string fallback)
        {
            if (!string.IsNullOrEmpty(name) && overrides.TryGetValue(name, out var label))
                return label;
            return fallback;
        }

        public static bool IsAnnotationCategory(Category category)
        {
            if (category == null) return false;
            try { return category.CategoryType == CategoryType.Annotation; }
            catch { return false; }
        }

        /// <summary>
        /// Blank org, client and tail parts are dropped, while the category part is always kept and
        /// falls back to a default label. For example, org " A ", client "", category "B" and tail
        /// null give the parts "A" and "B", joined by the separator and then cleaned.
        /// </summary>
        public static string JoinLabelParts(string orgPart, string clientPart, string categoryPart, string tailPart)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(orgPart)) parts.Add(orgPart.Trim());
            if (!string.IsNullOrWhiteSpace(clientPart)) parts.Add(clientPart.Trim());
            parts.Add(string.IsNullOrWhiteSpace(categoryPart) ? StringTable.GetString3367() : categoryPart.Trim());
            if (!string.IsNullOrWhiteSpace(tailPart)) parts.Add(tailPart.Trim());
            return CleanLabel(string.Join(StringTable.StringAt544(), parts));
        }

        public static string StripLabelAffixes(string label, string prefix, string suffix)
        {
            // A null label is replaced by a fixed string before trimming, and an empty result
            // returns at once.
            var result = (label ?? StringTable.GetString303()).Trim();
            if (result.Length == 0) return result;
            if (!string.IsNullOrWhiteSpace(prefix))
            {
                // The prefix is escaped, so its characters match literally, and case is ignored.
                // Only the first match is removed.
                string stripped = new Regex(StringTable.GetString3368() + Regex.Escape(prefix.Trim()) + StringTable.GetString3369(), RegexOptions.IgnoreCase).Replace(result, string.Empty, 1);
                // If removing the prefix would leave nothing, a second pattern around the same
                // prefix is tried instead, again removing only the first match.
                if (!string.IsNullOrWhiteSpace(stripped))
                {
                    result = stripped;
                }
                else
                {
                    var fallback = new Regex(StringTable.GetString3368() + Regex.Escape(prefix.Trim()) + StringTable.GetString3370(), RegexOptions.IgnoreCase);
                    result = fallback.Replace(result, string.Empty, 1);
                }
            }
            if (!string.IsNullOrWhiteSpace(suffix))
            {
                // Unlike the prefix, every match of the suffix pattern is removed.
                var suffixRegex = new Regex(StringTable.GetString3370() + Regex.Escape(suffix.Trim()) + StringTable.GetString3371(), RegexOptions.IgnoreCase);
                result = suffixRegex.Replace(result, string.Empty);
            }
            return result.Trim();
        }

        public static string CleanLabel(string label)
        {
            // Null and empty labels come back unchanged. Otherwise one pattern is deleted, matches
            // of another are replaced by a fixed string, and the result is trimmed.
            if (string.IsNullOrEmpty(label)) return label;
            string cleaned = Regex.Replace(label, StringTable.GetString3372(), string.Empty);
            return Regex.Replace(cleaned, StringTable.GetStringAt1620(), StringTable.StringAt698()).Trim();
        }
    }
}
