/*
 * Maps Revit built-in categories to discipline-specific codes, labels and name tables, then uses
 * those maps to collect, sort and rename families, family types, system types and views in a
 * document. Most selection is driven by an OptionKind value, which each helper turns into its own
 * category array, code map, family-name table or normalized-name table. IsCategoryMatch relies on
 * two shared lookups that EnsureLookup builds lazily under a lock the first time they are needed.
 * Rename methods never throw. They report success or the exception message through an
 * ElementNotice, and collectors skip elements that raise errors instead of failing the whole scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using PELBEZA.Models;

namespace ElementPlacement
{
    public partial class CategoryMapper
    {
        private static readonly BuiltInCategory[] StandardCategories;
        private static readonly BuiltInCategory[] StandardAltCategories;
        private static readonly BuiltInCategory[] ExtendedCategories;
        /// <summary>
        /// Category-to-code tables, one per discipline group; EnsureLookup and CombineCategoryCodes
        /// read the key sets and values of these tables.
        /// </summary>
        private static readonly Dictionary<BuiltInCategory, string> StandardCodes;
        private static readonly Dictionary<BuiltInCategory, string> StandardAltCodes;
        /// <summary>
        /// Despite its name, CombineCategoryCodes, BuildCategoryMappings and GetCodeMap treat the
        /// values here as codes.
        /// </summary>
        public static readonly Dictionary<BuiltInCategory, string> ArchitecturalCategoryNames;
        private static readonly Dictionary<BuiltInCategory, string> CategoryDisplayNames;
        private static readonly BuiltInCategory[] OrderedCategories;
        /// <summary>
        /// Guards the one-time build of DisciplineLookup and WordLookup.
        /// </summary>
        private static readonly object LookupSync;
        /// <summary>
        /// Both lookups stay null until EnsureLookup runs. Their keys and the title sets they hold
        /// compare case-insensitively.
        /// </summary>
        private static Dictionary<string, HashSet<string>> DisciplineLookup;
        private static Dictionary<string, HashSet<string>> WordLookup;
        /// <summary>
        /// Filled lazily by GetCodeMap on the first ExtendedAlt request as a dictionary copy of
        /// CategoryCodes, then reused.
        /// </summary>
        private static Dictionary<BuiltInCategory, string> ExtendedAltCodes;
        public static readonly Dictionary<string, BuiltInCategory[]> CategoriesByDiscipline;
        public static readonly IReadOnlyDictionary<BuiltInCategory, string> CategoryCodes;
        public static readonly Dictionary<string, string> DefaultFamilyNames;
        public static readonly Dictionary<string, string> ElectricalFamilyNames;
        public static readonly Dictionary<string, string> ArchitecturalFamilyNames;
        private static readonly Dictionary<string, string> StandardNormalizedNames;
        private static readonly Dictionary<string, string> StandardAltNormalizedNames;
        private static readonly Dictionary<string, string> ExtendedNormalizedNames;
        private static readonly Dictionary<string, string> ExtendedAltNormalizedNames;

        /// <summary>
        /// Any kind other than the three named ones, including Standard, falls through to
        /// StandardCategories.
        /// </summary>
        private static BuiltInCategory[] GetCategoriesFor(OptionKind kind)
        {
            if (kind == OptionKind.StandardAlt)
            {
                return StandardAltCategories;
            }
            if (kind == OptionKind.Extended)
            {
                return ExtendedCategories;
            }
            if (kind == OptionKind.ExtendedAlt)
            {
                // ExtendedAlt does not use a dedicated array; it takes the whole category list
                // stored in CategoriesByDiscipline under a single key.
                return GetAllCategories();
            }
            return StandardCategories;
        }
        public static BuiltInCategory[] GetAllCategories()
        {
            return CategoriesByDiscipline[StringTable.GetString3046()];
        }
        /// <summary>
        /// These labels match the discipline titles that EnsureLookup files categories under, so a
        /// label returned here can be passed straight to IsCategoryMatch.
        /// </summary>
        public static string GetDisciplineLabel(OptionKind kind)
        {
            switch (kind)
            {
            case OptionKind.StandardAlt:
                return StringTable.StringAt615();
            case OptionKind.Extended:
                return StringTable.GetString2653();
            case OptionKind.ExtendedAlt:
                return StringTable.GetString2651();
            default:
                return StringTable.GetString2655();
            }
        }
        /// <summary>
        /// The Extended and ExtendedAlt tags returned here are the Discipline values that
        /// BuildCategoryMappings and BuildCodedCategoryMappings stamp on their rows.
        /// </summary>
        public static string GetDisciplineTag(OptionKind kind)
        {
            switch (kind)
            {
            case OptionKind.StandardAlt:
                return StringTable.StringAt616();
            case OptionKind.Extended:
                return StringTable.GetString3047();
            case OptionKind.ExtendedAlt:
                return StringTable.GetString3048();
            default:
                return StringTable.GetStringAt1623();
            }
        }
        /// <summary>
        /// Produces one row per entry in ArchitecturalCategoryNames. When a category has no display
        /// name, the row falls back to the enum member name, and rows are sorted by that resulting
        /// name.
        /// </summary>
        public static List<CategoryMapping> BuildCategoryMappings()
        {
            List<CategoryMapping> mappings = new List<CategoryMapping>();
            foreach (KeyValuePair<BuiltInCategory, string> entry in ArchitecturalCategoryNames)
            {
                string displayName;
                CategoryDisplayNames.TryGetValue(entry.Key, out displayName);
                mappings.Add(new CategoryMapping
                {
                    Discipline = StringTable.GetString3047(),
                    CategoryName = displayName ?? entry.Key.ToString(),
                    Code = entry.Value
                });
            }
            return mappings.OrderBy(mapping => mapping.CategoryName).ToList();
        }
        /// <summary>
        /// Walks OrderedCategories and keeps only categories that have a code in CategoryCodes, so
        /// ordered categories without a code are silently dropped. The final sort by name replaces
        /// the walk order.
        /// </summary>
        public static List<CategoryMapping> BuildCodedCategoryMappings()
        {
            List<CategoryMapping> mappings = new List<CategoryMapping>();
            foreach (BuiltInCategory category in OrderedCategories)
            {
                string code;
                if (!CategoryCodes.TryGetValue(category, out code))
                {
                    continue;
                }
                string displayName;
                CategoryDisplayNames.TryGetValue(category, out displayName);
                mappings.Add(new CategoryMapping
                {
                    Discipline = StringTable.GetString3048(),
                    CategoryName = displayName ?? category.ToString(),
                    Code = code
                });
            }
            return mappings.OrderBy(mapping => mapping.CategoryName).ToList();
        }
        /// <summary>
        /// Returns false for a blank title, and compares the trimmed title against the discipline
        /// titles registered for the code or word. For example, a code registered under both
        /// Standard and Extended labels matches either label, in any letter case.
        /// </summary>
        public static bool IsCategoryMatch(string disciplineTitle, string code, string wordKey)
        {
            if (string.IsNullOrWhiteSpace(disciplineTitle))
            {
                return false;
            }
            EnsureLookup();
            string trimmedTitle = disciplineTitle.Trim();
            // If code is a key in DisciplineLookup, that set alone decides the result,
            // and wordKey is ignored even when the set lacks the title.
            if (!string.IsNullOrWhiteSpace(code) &&
                DisciplineLookup.TryGetValue(code.Trim(), out HashSet<string> disciplineMatches))
            {
                return disciplineMatches.Contains(trimmedTitle);
            }
            // Used only when the code is blank or unknown. A blank or unknown wordKey then yields
            // false.
            return !string.IsNullOrWhiteSpace(wordKey) &&
                   WordLookup.TryGetValue(wordKey.Trim(), out HashSet<string> wordMatches) &&
                   wordMatches.Contains(trimmedTitle);
        }
        /// <summary>
        /// Builds both lookups once, inside the lock, and re-checks DisciplineLookup there so
        /// concurrent first callers do not build twice. The maps are filled in locals and assigned
        /// only at the end, so DisciplineLookup is never non-null while half built.
        /// </summary>
        private static void EnsureLookup()
        {
            lock (LookupSync)
            {
                if (DisciplineLookup != null)
                {
                    return;
                }
                Dictionary<string, HashSet<string>> disciplineMap = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, HashSet<string>> wordMap = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                // Each group is filed under the label GetDisciplineLabel gives for its kind. A
                // category that appears in several groups adds every one of those titles to the
                // same code and word keys.
                AddCategoriesToLookup(disciplineMap, wordMap, StringTable.GetString2651(), OrderedCategories);
                AddCategoriesToLookup(disciplineMap, wordMap, StringTable.GetString2653(), ArchitecturalCategoryNames.Keys);
                AddCategoriesToLookup(disciplineMap, wordMap, StringTable.GetString2655(), StandardCodes.Keys);
                AddCategoriesToLookup(disciplineMap, wordMap, StringTable.StringAt615(), StandardAltCodes.Keys);
                DisciplineLookup = disciplineMap;
                WordLookup = wordMap;
            }
        }
        /// <summary>
        /// Codes are always read from CategoryCodes, whatever group the category came from.
        /// Categories without a code still contribute their words.
        /// </summary>
        private static void AddCategoriesToLookup(Dictionary<string, HashSet<string>> disciplineMap, Dictionary<string, HashSet<string>> wordMap, string disciplineTitle, IEnumerable<BuiltInCategory> categories)
        {
            foreach (BuiltInCategory category in categories)
            {
                string code;
                if (CategoryCodes.TryGetValue(category, out code) && !string.IsNullOrWhiteSpace(code))
                {
                    AddKeyword(disciplineMap, code, disciplineTitle);
                }
                foreach (string word in GetCategoryWords(category))
                {
                    AddKeyword(wordMap, word, disciplineTitle);
                }
            }
        }
        /// <summary>
        /// A null or whitespace-only keyword is ignored. Keywords are trimmed before use, and
        /// adding the same title twice to a key has no effect because the set de-duplicates.
        /// </summary>
        private static void AddKeyword(Dictionary<string, HashSet<string>> map, string keyword, string disciplineTitle)
        {
            keyword = (keyword ?? StringTable.cv()).Trim();
            if (keyword.Length == 0)
            {
                return;
            }
            if (!map.TryGetValue(keyword, out HashSet<string> titles))
            {
                titles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                map[keyword] = titles;
            }
            titles.Add(disciplineTitle);
        }
        /// <summary>
        /// Yields the display name, when one exists, and then a spaced form of the enum name. For
        /// example, a remaining name of PipeCurves becomes "Pipe Curves". HVACZones stays unchanged
        /// because a space is inserted only before an uppercase letter that follows a non-uppercase
        /// character, and Level2Heads becomes "Level2 Heads".
        /// </summary>
        private static IEnumerable<string> GetCategoryWords(BuiltInCategory category)
        {
            if (CategoryDisplayNames.TryGetValue(category, out string displayName) && !string.IsNullOrWhiteSpace(displayName))
            {
                yield return displayName;
            }
            string typeName = category.ToString();
            if (typeName.StartsWith(StringTable.GetTableString3967(), StringComparison.Ordinal))
            {
                // When the name starts with that prefix, the first four characters are removed,
                // whatever the prefix length is.
                typeName = typeName.Substring(4);
            }
            StringBuilder builder = new StringBuilder(typeName.Length + 8);
            for (int i = 0; i < typeName.Length; i++)
            {
                if (i > 0 && char.IsUpper(typeName[i]) && !char.IsUpper(typeName[i - 1]))
                {
                    builder.Append(' ');
                }
                builder.Append(typeName[i]);
            }
            yield return builder.ToString();
        }
        /// <summary>
        /// Extended returns ArchitecturalCategoryNames itself, so its values act as the codes. Any
        /// unlisted kind falls back to StandardCodes.
        /// </summary>
        private static Dictionary<BuiltInCategory, string> GetCodeMap(OptionKind kind)
        {
            if (kind == OptionKind.StandardAlt)
            {
                return StandardAltCodes;
            }
            if (kind == OptionKind.Extended)
            {
                return ArchitecturalCategoryNames;
            }
            if (kind == OptionKind.ExtendedAlt)
            {
                if (ExtendedAltCodes == null)
                {
                    ExtendedAltCodes = CategoryCodes.ToDictionary(entry => entry.Key, entry => entry.Value);
                }
                return ExtendedAltCodes;
            }
            return StandardCodes;
        }
        /// <summary>
        /// Merges the three tables with first-wins priority: architectural, then standard, then
        /// standard-alt. A category present in both the architectural and standard tables keeps its
        /// architectural value.
        /// </summary>
        private static Dictionary<BuiltInCategory, string> CombineCategoryCodes()
        {
            Dictionary<BuiltInCategory, string> combined = new Dictionary<BuiltInCategory, string>();
            foreach (Dictionary<BuiltInCategory, string> source in new[] { ArchitecturalCategoryNames, StandardCodes, StandardAltCodes })
            {
                foreach (KeyValuePair<BuiltInCategory, string> entry in source)
                {
                    if (!combined.ContainsKey(entry.Key))
                    {
                        combined[entry.Key] = entry.Value;
                    }
                }
            }
            return combined;
        }
        /// <summary>
        /// Returns null for a null family, a family without a category, a category missing from the
        /// kind's code map, or any exception raised while reading Revit data.
        /// </summary>
        public string GetFamilyCategoryName(Family family, OptionKind kind)
        {
            try
            {
                Category category = family?.FamilyCategory;
                if (category == null)
                {
                    return null;
                }
                // Relies on a built-in category's element id holding the enum's integer value.
                // Non-built-in ids simply miss in the map.
                BuiltInCategory builtInCategory = (BuiltInCategory)category.Id.IntegerValue;
                return GetCodeMap(kind).TryGetValue(builtInCategory, out string code) ? code : null;
            }
            catch
            {
                return null;
            }
        }
        public string GetSymbolCategoryName(FamilySymbol symbol, OptionKind kind)
        {
            try
            {
                // A null symbol passes a null family, which yields null.
                return this.GetFamilyCategoryName(symbol?.Family, kind);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Keeps families whose FamilyCategory id is in the kind's category set, and orders them by
        /// family name. A family that throws while being inspected is skipped rather than aborting
        /// the scan.
        /// </summary>
        public List<Family> GetFamiliesByDiscipline(Document document, OptionKind kind)
        {
            HashSet<ElementId> categoryIds = new HashSet<ElementId>(GetCategoriesFor(kind).Select(category => new ElementId(category)));
            List<Family> families = new List<Family>();
            foreach (Family family in new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>())
            {
                try
                {
                    if (family == null)
                    {
                        continue;
                    }
                    Category category = family.FamilyCategory;
                    if (category == null)
                    {
                        continue;
                    }
                    if (!categoryIds.Contains(category.Id))
                    {
                        continue;
                    }
                    families.Add(family);
                }
                catch
                {
                }
            }
            return families.OrderBy(family => family.Name).ToList();
        }
        /// <summary>
        /// ExtendedAlt has no dedicated table here and, like Standard, gets DefaultFamilyNames.
        /// </summary>
        public Dictionary<string, string> GetFamilyNameMap(OptionKind kind)
        {
            if (kind == OptionKind.StandardAlt)
            {
                return ElectricalFamilyNames;
            }
            if (kind == OptionKind.Extended)
            {
                return ArchitecturalFamilyNames;
            }
            return DefaultFamilyNames;
        }
        /// <summary>
        /// Filters by each symbol's own Category. Results sort by family name first, then by type
        /// name, so types of one family stay together.
        /// </summary>
        public List<FamilySymbol> GetFamilySymbols(Document document, OptionKind kind)
        {
            HashSet<ElementId> categoryIds = new HashSet<ElementId>(GetCategoriesFor(kind).Select(category => new ElementId(category)));
            List<FamilySymbol> symbols = new List<FamilySymbol>();
            foreach (FamilySymbol symbol in new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
            {
                try
                {
                    if (symbol == null)
                    {
                        continue;
                    }
                    Category category = symbol.Category;
                    if (category == null)
                    {
                        continue;
                    }
                    if (!categoryIds.Contains(category.Id))
                    {
                        continue;
                    }
                    symbols.Add(symbol);
                }
                catch
                {
                }
            }
            return symbols.OrderBy(GetSortFamilyName).ThenBy(symbol => symbol.Name).ToList();
        }
        /// <summary>
        /// Provides a sort key that never throws: a missing family or a read error gives
        /// StringTable.cv() instead.
        /// </summary>
        private string GetFamilyNameOrDefault(FamilySymbol symbol)
        {
            try
            {
                return symbol.Family?.Name ?? StringTable.cv();
            }
            catch
            {
                return StringTable.cv();
            }
        }
        /// <summary>
        /// Revit accepts a Name change only inside an open transaction, so the caller must have one
        /// running. Otherwise the exception message ends up in Label with Visible set to false.
        /// </summary>
        public ElementNotice RenameType(Document document, TypeItem item)
        {
            ElementNotice notice = new ElementNotice();
            notice.Title = item.OriginalName;
            try
            {
                item.RevitType.Name = item.NewName;
                // On success, the notice records an old-name/new-name pair.
                notice.Items.Add((item.OriginalName, item.NewName));
                notice.Visible = true;
            }
            catch (Exception ex)
            {
                notice.Visible = false;
                notice.Label = ex.Message;
            }
            return notice;
        }
        /// <summary>
        /// Unlike the other rename methods, success here adds nothing to Items; it only sets the
        /// title and Visible.
        /// </summary>
        public ElementNotice RenameFamily(Document document, FamilyItem item)
        {
            ElementNotice notice = new ElementNotice();
            notice.Title = item.OriginalName;
            try
            {
                item.RevitFamily.Name = item.NewName;
                notice.Visible = true;
            }
            catch (Exception ex)
            {
                notice.Visible = false;
                notice.Label = ex.Message;
            }
            return notice;
        }
        private static Dictionary<string, string> GetNormalizedNameMap(OptionKind kind)
        {
            if (kind == OptionKind.StandardAlt)
            {
                return StandardAltNormalizedNames;
            }
            if (kind == OptionKind.Extended)
            {
                return ExtendedNormalizedNames;
            }
            if (kind == OptionKind.ExtendedAlt)
            {
                return ExtendedAltNormalizedNames;
            }
            return StandardNormalizedNames;
        }
        /// <summary>
        /// True only for Extended and ExtendedAlt.
        /// </summary>
        public static bool UsesSecondaryDiscipline(OptionKind kind)
        {
            return kind == OptionKind.Extended || kind == OptionKind.ExtendedAlt;
        }
        /// <summary>
        /// Returns null when raw is not in the kind's normalized-name table. A null raw makes
        /// Dictionary.TryGetValue throw ArgumentNullException.
        /// </summary>
        public string LookupTypeName(string raw, OptionKind kind)
        {
            return GetNormalizedNameMap(kind).TryGetValue(raw, out string value) ? value : null;
        }
        /// <summary>
        /// Each kind gathers a fixed set of element type classes and tags every type with a class
        /// label. Extended, and any kind not listed, gets walls, stairs, floors and roofs, while
        /// ExtendedAlt also adds ceilings. Results sort by label and then by type name.
        /// </summary>
        public List<ValueTuple<ElementType, string>> GetTypesByDiscipline(Document document, OptionKind kind)
        {
            List<ValueTuple<ElementType, string>> results = new List<ValueTuple<ElementType, string>>();
            if (kind == OptionKind.ExtendedAlt)
            {
                this.AddTypesOfClass<WallType>(document, StringTable.GetString3049(), results);
                this.AddTypesOfClass<FloorType>(document, StringTable.GetString3050(), results);
                this.AddTypesOfClass<CeilingType>(document, StringTable.GetString3051(), results);
                this.AddTypesOfClass<RoofType>(document, StringTable.GetString3052(), results);
                this.AddTypesOfClass<StairsType>(document, StringTable.GetString3053(), results);
            }
            else if (kind == OptionKind.Standard)
            {
                this.AddTypesOfClass<PipeType>(document, StringTable.GetString3054(), results);
                this.AddTypesOfClass<DuctType>(document, StringTable.GetString3055(), results);
                this.AddTypesOfClass<PipingSystemType>(document, StringTable.GetString3056(), results);
                this.AddTypesOfClass<MechanicalSystemType>(document, StringTable.GetString3057(), results);
                this.AddTypesOfClass<DuctInsulationType>(document, StringTable.GetString3058(), results);
                this.AddTypesOfClass<DuctLiningType>(document, StringTable.GetString3059(), results);
                this.AddTypesOfClass<PipeInsulationType>(document, StringTable.GetString3060(), results);
            }
            else if (kind == OptionKind.StandardAlt)
            {
                this.AddTypesOfClass<CableTrayType>(document, StringTable.GetString3061(), results);
                this.AddTypesOfClass<ConduitType>(document, StringTable.GetString3062(), results);
            }
            else
            {
                this.AddTypesOfClass<WallType>(document, StringTable.GetString3049(), results);
                this.AddTypesOfClass<StairsType>(document, StringTable.GetString3053(), results);
                this.AddTypesOfClass<FloorType>(document, StringTable.GetString3050(), results);
                this.AddTypesOfClass<RoofType>(document, StringTable.GetString3052(), results);
            }
            return results.OrderBy(entry => entry.Item2).ThenBy(entry => entry.Item1.Name).ToList();
        }
        /// <summary>
        /// If the collector throws partway through, entries already added stay in results, the rest
        /// of that class is skipped, and the caller goes on to the next class.
        /// </summary>
        private void AddTypesOfClass<T>(Document document, string label, List<ValueTuple<ElementType, string>> results) where T : ElementType
        {
            try
            {
                foreach (T elementType in new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>())
                {
                    results.Add((elementType, label));
                }
            }
            catch
            {
            }
        }
        public ElementNotice RenameSystemType(Document document, SystemTypeItem item)
        {
            ElementNotice notice = new ElementNotice();
            notice.Title = item.OriginalName;
            try
            {
                // Unlike RenameType and RenameView, this method strips the name through
                // SanitizeName first, and the notice records the cleaned name.
                string cleanedName = SanitizeName(item.NewName);
                item.RevitType.Name = cleanedName;
                notice.Items.Add((item.OriginalName, cleanedName));
                notice.Visible = true;
            }
            catch (Exception ex)
            {
                notice.Visible = false;
                notice.Label = ex.Message;
            }
            return notice;
        }
        /// <summary>
        /// Skips view templates and views with a blank name. The order uses the ViewType enum's
        /// name as a string, so it is alphabetical rather than by numeric value, and then the view
        /// name.
        /// </summary>
        public List<View> GetRenamableViews(Document document)
        {
            List<View> views = new List<View>();
            foreach (View view in new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>())
            {
                try
                {
                    if (view == null)
                    {
                        continue;
                    }
                    if (view.IsTemplate)
                    {
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(view.Name))
                    {
                        continue;
                    }
                    views.Add(view);
                }
                catch
                {
                }
            }
            return views.OrderBy(view => view.ViewType.ToString()).ThenBy(view => view.Name).ToList();
        }
        public ElementNotice RenameView(Document document, ViewItem item)
        {
            ElementNotice notice = new ElementNotice();
            notice.Title = item.OriginalName;
            try
            {
                // Needs an open transaction, just as RenameType does. A duplicate or invalid name
                // surfaces as the notice's Label.
                item.RevitView.Name = item.NewName;
                notice.Items.Add((item.OriginalName, item.NewName));
                notice.Visible = true;
            }
            catch (Exception ex)
            {
                notice.Visible = false;
                notice.Label = ex.Message;
            }
            return notice;
        }
        /// <summary>
        /// Removes every match of the stored regular expression pattern. A null or empty name is
        /// returned as is.
        /// </summary>
        public static string SanitizeName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            return Regex.Replace(name, StringTable.GetString3063(), string.Empty);
        }
        public CategoryMapper()
        {
        }
        private string GetSortFamilyName(FamilySymbol symbol)
        {
            return this.GetFamilyNameOrDefault(symbol);
        }
    }
}
