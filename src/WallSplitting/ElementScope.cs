/*
 * Turns an audit scope into the list of element instances every check inspects, with a count of
 * why each other element was left out. CollectInScopeElements gets every non-type element,
 * narrowed by category when the scope names any. It then runs each element through a fixed chain
 * of tests: category, link or import, design option, demolished, phase created, and workset. The
 * first test that fails puts the element in one skip counter. The small helpers that read
 * parameters catch their exceptions and return a fixed default, so one unreadable element never
 * stops the collection. DiscoverCategories builds the list the category picker offers.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Resources;
using PELBEZA.Models;

namespace WallSplitting;

/// <summary>Resolves what an audit is *about* into a set of elements to inspect. Every check
/// asks this; none of them collects "the whole model" on its own.</summary>
public static class ElementScope
{
    /// <returns>The elements in scope; counts go into <paramref name="stats"/>.</returns>
    public static System.Collections.Generic.List<Autodesk.Revit.DB.Element> CollectInScopeElements(Autodesk.Revit.DB.Document doc, PELBEZA.Models.AuditScope scope,
        out PELBEZA.Models.AuditScopeStats stats)
    {
        // The out parameter is assigned before any early return, so a null document still yields
        // zeroed stats along with the empty list.
        var counts = stats = new PELBEZA.Models.AuditScopeStats();
        var inScope = new System.Collections.Generic.List<Autodesk.Revit.DB.Element>();
        if (doc == null) { return inScope; }
        // A null scope falls back to a default AuditScope, so the tests below never need a null
        // check on scope.
        scope = scope ?? new PELBEZA.Models.AuditScope();

        var collector = new Autodesk.Revit.DB.FilteredElementCollector(doc).WhereElementIsNotElementType();
        if (!scope.AllCategories)
        {
            var categories = ParseCategories(scope.Categories);
            // If no entry parses, the list is empty and no filter is added. A scope naming one
            // misspelled category then collects every category rather than none.
            if (categories.Count > 0) { collector = collector.WherePasses(new Autodesk.Revit.DB.ElementMulticategoryFilter(categories)); }
        }
        // Workset names match case-insensitively. A null exclusion list gives an empty set, which
        // skips the workset lookup entirely.
        var excludedWorksets = new System.Collections.Generic.HashSet<string>(scope.ExcludeWorksets ?? new System.Collections.Generic.List<string>(),
            System.StringComparer.OrdinalIgnoreCase);

        foreach (var element in collector)
        {
            // Every path out of this loop adds to exactly one counter or to inScope. So Collected
            // always equals InScope plus the sum of the skip counters.
            counts.Collected++;
            Autodesk.Revit.DB.Category category = null;
            // A Category getter that throws is treated like a missing category.
            try { category = element.Category; } catch { }
            if (category == null) { counts.SkippedNoCategory++; continue; }

            if (scope.ExcludeLinks && (element is Autodesk.Revit.DB.RevitLinkInstance || element is Autodesk.Revit.DB.ImportInstance))
            {
                counts.SkippedLink++; continue;
            }

            // Elements in the main model have a null DesignOption and pass this block in every
            // mode. MainModelOnly drops any element that belongs to an option, and the other
            // non-Everything modes keep only primary options.
            if (scope.Options != PELBEZA.Models.DesignOptionMode.Everything)
            {
                var option = element.DesignOption;
                if (option != null)
                {
                    if (scope.Options == PELBEZA.Models.DesignOptionMode.MainModelOnly) { counts.SkippedDesignOption++; continue; }
                    // IsPrimaryOption returns false when the property throws, so such an element
                    // is dropped.
                    var keep = IsPrimaryOption(option);
                    if (!keep) { counts.SkippedDesignOption++; continue; }
                }
            }

            if (scope.ExcludeDemolished && IsDemolished(element)) { counts.SkippedDemolished++; continue; }

            // The phase filter only narrows when the caller actually chose a phase
            // (a non-zero PhaseIdValue) — an unset selection is NOT pick-a-phase.
            if (scope.Phase == PELBEZA.Models.PhaseMode.OnePhase && scope.PhaseIdValue != 0 && !WasCreatedInPhase(element, scope.PhaseIdValue))
            {
                // A phase-created mismatch goes into SkippedDemolished, the same counter the
                // demolished test uses.
                counts.SkippedDemolished++; continue;
            }

            if (excludedWorksets.Count > 0)
            {
                // This returns null on a non-workshared document or when the lookup fails, so
                // exclusions have no effect there.
                var workset = GetWorksetName(doc, element);
                if (workset != null && excludedWorksets.Contains(workset)) { counts.SkippedWorkset++; continue; }
            }

            inScope.Add(element);
        }
        counts.InScope = inScope.Count;
        return inScope;
    }

    /// <summary>Build the distinct BuiltInCategory filter list from a scope; entries that don't
    /// parse as a BuiltInCategory member name are dropped.</summary>
    public static System.Collections.Generic.List<Autodesk.Revit.DB.BuiltInCategory> ParseCategories(System.Collections.Generic.IEnumerable<PELBEZA.Models.CategoryScope> scopes)
    {
        // The HashSet drops duplicates, and the list keeps the order in which categories first
        // appear.
        var seen = new System.Collections.Generic.HashSet<Autodesk.Revit.DB.BuiltInCategory>();
        var result = new System.Collections.Generic.List<Autodesk.Revit.DB.BuiltInCategory>();
        if (scopes == null) { return result; }
        foreach (var entry in scopes)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.BuiltInCategory)) { continue; }
            try
            {
                // The parse ignores case, so "ost_walls" gives OST_Walls. A name that does not
                // parse throws and is dropped by the empty catch.
                var parsed = (Autodesk.Revit.DB.BuiltInCategory)System.Enum.Parse(typeof(Autodesk.Revit.DB.BuiltInCategory), entry.BuiltInCategory, true);
                if (seen.Add(parsed)) { result.Add(parsed); }
            }
            catch { }
        }
        return result;
    }

    private static bool IsPrimaryOption(Autodesk.Revit.DB.DesignOption option)
    {
        try { return option.IsPrimary; }
        catch { return false; }
    }

    private static bool IsDemolished(Autodesk.Revit.DB.Element element)
    {
        try
        {
            // The element counts as demolished only when PHASE_DEMOLISHED holds a valid id. A
            // missing parameter or an exception counts as not demolished, so the element stays.
            var parameter = element.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.PHASE_DEMOLISHED);
            if (parameter == null) { return false; }
            var phaseId = parameter.AsElementId();
            return phaseId != null && phaseId != Autodesk.Revit.DB.ElementId.InvalidElementId;
        }
        catch { return false; }
    }

    /// <summary>True when the element's Phase-Created is <paramref name="phaseIdValue"/>.</summary>
    private static bool WasCreatedInPhase(Autodesk.Revit.DB.Element element, long phaseIdValue)
    {
        try
        {
            var parameter = element.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.PHASE_CREATED);
            if (parameter == null) { return true; }    // no phase parameter → can't reject it
            var phaseId = parameter.AsElementId();
            // An unset phase is kept, just like a missing parameter.
            if (phaseId == null || phaseId == Autodesk.Revit.DB.ElementId.InvalidElementId) { return true; }
            // Both sides are compared as raw id values. A phase id of 86961 matches only
            // PhaseIdValue 86961.
            return ElementPlacement.ElementSelection.ToIdValue(phaseId) == phaseIdValue;
        }
        catch { return true; }
    }

    /// <summary>The element's workset name, or null when the document isn't workshared.</summary>
    public static string GetWorksetName(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element element)
    {
        try
        {
            if (doc == null || !doc.IsWorkshared) { return null; }
            var parameter = element.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ELEM_PARTITION_PARAM);
            // AsValueString returns the workset's display name, which is what the exclusion list
            // is matched against.
            return parameter == null ? null : parameter.AsValueString();
        }
        catch { return null; }
    }

    /// <summary>True unless the element's workset parameter is read-only; an element without
    /// one counts as editable.</summary>
    public static bool CanEditWorkset(Autodesk.Revit.DB.Element element, out string reason)
    {
        reason = null;
        try
        {
            var parameter = element.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ELEM_PARTITION_PARAM);
            if (parameter == null) { return true; }    // no workset parameter — editable
            // Read-only means not editable. A lookup that throws counts as editable.
            return !parameter.IsReadOnly;
        }
        catch { return true; }
    }

    /// <summary>Distinct built-in categories actually present in the model, for the scope
    /// picker, sorted by display name.</summary>
    public static System.Collections.Generic.List<PELBEZA.Models.CategoryScope> DiscoverCategories(Autodesk.Revit.DB.Document doc)
    {
        var result = new System.Collections.Generic.List<PELBEZA.Models.CategoryScope>();
        if (doc == null) { return result; }
        // Categories are de-duplicated by enum name, compared ordinally.
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var element in new Autodesk.Revit.DB.FilteredElementCollector(doc).WhereElementIsNotElementType())
        {
            Autodesk.Revit.DB.Category category = null;
            try { category = element.Category; } catch { }
            if (category == null) { continue; }
            Autodesk.Revit.DB.BuiltInCategory builtIn;
            // The category id's numeric value is cast straight to BuiltInCategory. If the
            // conversion throws, the element is skipped.
            try { builtIn = (Autodesk.Revit.DB.BuiltInCategory)ElementPlacement.ElementSelection.ToIdValue(category.Id); } catch { continue; }
            var name = builtIn.ToString();
            // Only enum names starting with the string-table prefix are offered.
            if (!name.StartsWith(StringTable.GetTableString3967(), System.StringComparison.Ordinal)) { continue; }
            if (!seen.Add(name)) { continue; }
            result.Add(new PELBEZA.Models.CategoryScope { BuiltInCategory = name, Display = category.Name });
        }
        // The sort uses the current culture and ignores case, so the order of discovery is not
        // kept.
        return result.OrderBy(entry => entry.Display, System.StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}
