/*
 * Builds a sorted list of rename rows from a Revit document's element types plus its fill and line
 * patterns, and writes batch renames of type or family names back to the document. GetFineTuneRows
 * collects element types, drops those with no readable category name or an excluded category, then
 * calls AddPatternRows and sorts everything. GetDistinctCategoryNames works on the returned rows.
 * ApplyTypeNames and RenameFamilies each take (id, newName) pairs, run them all inside one
 * transaction, and return how many names actually changed plus one message per failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using WallSplitting;

namespace Alignment
{
    /// <summary>
    /// Fine Tune rows: collection and batch renames.
    /// </summary>
    public class FineTuneCatalog
    {
        /// <summary>
        /// These are the category names that AddPatternRows gives to pattern rows, where the same
        /// text is written as literals.
        /// </summary>
        public const string FillPatternCategory = "Fill Patterns";
        public const string LinePatternCategory = "Line Patterns";

        // Raw value of the one built-in category whose types are left out of the list.
        private const long ExcludedBuiltInCategoryValue = -2000196L;

        // Category-name endings whose types are left out of the list.
        private static readonly string[] AnnotationCategorySuffixes = new[]
        {
            " Tags", " Text", " Dimensions", "Dimension Type",
            "Annotation Symbols", "Legend Components", "Crop Region Shape"
        };

        /// <summary>
        /// Build the editable rows from the document's Element Types and Fill/Line Patterns.
        /// </summary>
        public List<FineTuneRow> GetFineTuneRows(Document doc)
        {
            var rows = new List<FineTuneRow>();

            // WhereElementIsElementType limits the collector to types, so instances never become
            // rows; the `is ElementType` check below skips anything that is not that class.
            var collector = new FilteredElementCollector(doc).WhereElementIsElementType();
            foreach (Element el in collector)
            {
                if (!(el is ElementType et)) continue;

                Category cat;
                // Reading Category can throw for some elements. A failure counts as no category,
                // and the blank-name check below then drops the element.
                try { cat = el.Category; } catch { cat = null; }

                string catName;
                try { catName = cat?.Name ?? string.Empty; } catch { catName = string.Empty; }
                if (string.IsNullOrWhiteSpace(catName)) continue;

                // Dimension types cannot be renamed via API in most cases. Exclude.
                if (IsDimensionCategory(cat, catName)) continue;

                string famName;
                try { famName = et.FamilyName ?? string.Empty; } catch { famName = string.Empty; }

                // Only a FamilySymbol with a Family gets CanRenameFamily. RenameFamilies applies
                // the same test and rejects any id that fails it.
                bool isFamilyType = et is FamilySymbol fs && fs.Family != null;

                rows.Add(new FineTuneRow
                {
                    TypeId = et.Id,
                    FamilyName = famName,
                    TypeName = et.Name,
                    CategoryName = catName,
                    CanRenameFamily = isFamilyType,
                    RowKind = isFamilyType ? "Model/Detail Type" : "Type",
                    IsAnnotation = CategoryNames.IsAnnotationCategory(cat),
                    DefaultCode = CategoryNames.GetCategoryLabel(cat)
                });
            }

            // Pattern rows are added before sorting so they sort in with the types under their own
            // category names.
            AddPatternRows(doc, rows);

            // The sort is case-insensitive by category, then family, then type name. Pattern rows
            // have an empty FamilyName, so inside their category they are ordered by name alone.
            return rows
                .OrderBy(r => r.CategoryName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.FamilyName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.TypeName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void AddPatternRows(Document doc, List<FineTuneRow> rows)
        {
            // Each pattern collector has its own try, so a failure while collecting fill patterns
            // still lets line patterns be collected. Rows added before a failure stay in the list.
            try
            {
                var fillPatterns = new FilteredElementCollector(doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>();
                foreach (var fp in fillPatterns)
                {
                    string name;
                    // A pattern whose name cannot be read is skipped, and the loop carries on.
                    try { name = fp.Name; } catch { continue; }
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    rows.Add(new FineTuneRow
                    {
                        TypeId = fp.Id,
                        FamilyName = string.Empty,
                        TypeName = name,
                        CategoryName = "Fill Patterns",
                        CanRenameFamily = false,
                        RowKind = "Pattern",
                        IsPattern = true,
                        DefaultCode = CategoryNames.LookupOverride("Fill Patterns", "Fill Pattern D")
                    });
                }
            }
            catch { }

            try
            {
                var linePatterns = new FilteredElementCollector(doc)
                    .OfClass(typeof(LinePatternElement))
                    .Cast<LinePatternElement>();
                foreach (var lp in linePatterns)
                {
                    string name;
                    try { name = lp.Name; } catch { continue; }
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    rows.Add(new FineTuneRow
                    {
                        TypeId = lp.Id,
                        FamilyName = string.Empty,
                        TypeName = name,
                        CategoryName = "Line Patterns",
                        CanRenameFamily = false,
                        RowKind = "Pattern",
                        IsPattern = true,
                        DefaultCode = CategoryNames.LookupOverride("Line Patterns", "Line Pattern D")
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true if the trimmed name ends with any listed suffix, or equals "Dimensions", or
        /// if the category's built-in value equals the excluded constant. For example, "Generic
        /// Annotation Symbols" matches the "Annotation Symbols" suffix.
        /// </summary>
        private static bool IsDimensionCategory(Category cat, string catName)
        {
            string name = (catName ?? string.Empty).Trim();
            foreach (var suffix in AnnotationCategorySuffixes)
            {
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return true;
            }

            // This check is needed because the " Dimensions" suffix starts with a space, so the
            // bare name "Dimensions" would not match it.
            if (name.Equals("Dimensions", StringComparison.OrdinalIgnoreCase)) return true;

            try
            {
                // Access to BuiltInCategory is guarded. If it throws, this test does not exclude
                // the category.
                if (cat != null && (long)cat.BuiltInCategory == ExcludedBuiltInCategoryValue) return true;
            }
            catch { }

            return false;
        }

        /// <summary>Distinct category names from a row list (for the filter dropdown).</summary>
        public List<string> GetDistinctCategoryNames(List<FineTuneRow> rows)
        {
            // Distinct is case-insensitive, so "Walls" and "walls" give a single dropdown entry.
            return rows
                .Select(r => r.CategoryName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Apply TypeName changes. Returns (applied count, error list).</summary>
        public (int applied, List<string> errors) ApplyTypeNames(Document doc,
            List<(ElementId id, string newName)> changes)
        {
            int applied = 0;
            var errors = new List<string>();
            // All changes share one transaction, and it is committed even when some renames fail.
            // A failed rename only adds an error, and the other renames are still applied.
            using (var t = new Transaction(doc, "FineTune Batch Rename"))
            {
                t.Start();
                foreach (var (id, newName) in changes)
                {
                    try
                    {
                        var el = doc.GetElement(id);
                        if (el == null)
                        {
                            errors.Add($"Element {id.IntegerValue} was not found in project");
                            continue;
                        }
                        if (el is ElementType et)
                        {
                            // The comparison is ordinal, so a case-only change such as "Wall A" to
                            // "wall a" is still applied. An identical name is skipped and not
                            // counted.
                            if (string.Equals(et.Name, newName, StringComparison.Ordinal)) continue;
                            et.Name = newName;
                        }
                        else
                        {
                            // Elements that are not types, such as the pattern elements behind
                            // pattern rows, are renamed through Element.Name.
                            if (string.Equals(el.Name, newName, StringComparison.Ordinal)) continue;
                            el.Name = newName;
                        }
                        applied++;
                    }
                    catch (Exception ex)
                    {
                        // Each error is prefixed with the requested new name rather than the id,
                        // e.g. "Type B: message", so the user can see which rename failed.
                        errors.Add($"{newName}: {ex.Message}");
                    }
                }
                t.Commit();
            }
            return (applied, errors);
        }

        /// <summary>Apply FamilyName changes. Returns (applied count, error list).</summary>
        public (int applied, List<string> errors) RenameFamilies(Document doc,
            List<(ElementId id, string newName)> changes)
        {
            int applied = 0;
            var errors = new List<string>();
            using (var t = new Transaction(doc, "FineTune Batch Rename Families"))
            {
                t.Start();
                foreach (var (id, newName) in changes)
                {
                    try
                    {
                        var el = doc.GetElement(id);
                        // A missing element and a non-family type both yield a null family. Either
                        // case is reported as an error and the loop moves on to the next change.
                        var fam = (el as FamilySymbol)?.Family;
                        if (fam == null)
                        {
                            errors.Add($"Element {id.IntegerValue} has no family (system or pattern)");
                            continue;
                        }
                        if (string.Equals(fam.Name, newName, StringComparison.Ordinal)) continue;
                        // Setting Family.Name renames the whole family, so every type of that
                        // family shows the new family name.
                        fam.Name = newName;
                        applied++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"{newName}: {ex.Message}");
                    }
                }
                t.Commit();
            }
            return (applied, errors);
        }
    }
}
