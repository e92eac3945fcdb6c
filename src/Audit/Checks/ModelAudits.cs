/*
 * Runs model-level audit checks over the document, and each one writes its result to the section
 * as a count override. Four checks only count: warnings, unused elements, elements of the
 * OST_IOSModelGroups category, and in-place family instances. The others add one row per category
 * or element under a finding. They report either how many rows the writer accepted or how many
 * distinct ids ended up in a shared set. The mirrored-instance scan polls the context for
 * cancellation and time budget, and it can end the section early.
 */
using System.Collections.Generic;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;
using WallSplitting;

namespace Audit.Checks;

public static class ModelAudits
{
    public static void CountWarnings(AuditContext ctx, AuditSectionWriter g)
    {
        // The count is the number of warning messages, not the number of elements they refer to.
        g.SetCountOverride(ctx.Doc.GetWarnings().Count);
    }

    public static void CountUnusedElements(AuditContext ctx, AuditSectionWriter g)
    {
        // A null result is reported as zero.
        ISet<ElementId> unused = ctx.Doc.GetUnusedElements(new HashSet<ElementId>());
        g.SetCountOverride(unused == null ? 0 : unused.Count);
    }

    public static void CountCategories(AuditContext ctx, AuditSectionWriter g)
    {
        var grp = AuditRowFactory.GetFinding(g, SubjectKind.Document);
        int count = 0;

        foreach (Category category in ctx.Doc.Settings.Categories)
        {
            if (category == null) continue;

            long id = ElementSelection.ToIdValue(category.Id);
            // Only the category whose id value is -2000196 also has its subcategories listed;
            // every other category with an id value of zero or below is dropped.
            bool withSubCategories = id == -2000196L;
            if (!withSubCategories && id <= 0L) continue;

            // The count follows the writer's accept result, so rejected rows are not counted.
            if (g.AddRow(grp, AuditRowFactory.CreateRow(SubjectKind.Document, id, category.Name, StringTable.CategoryRowDetail())))
                count++;

            if (!withSubCategories) continue;

            foreach (Category sub in category.SubCategories)
            {
                if (sub != null && g.AddRow(grp, AuditRowFactory.CreateRow(SubjectKind.Document, ElementSelection.ToIdValue(sub.Id), sub.Name, StringTable.CategoryRowDetail())))
                    count++;
            }
        }
        g.SetCountOverride(count);
    }

    public static void CountCategoryElements(AuditContext ctx, AuditSectionWriter g)
    {
        // Counts instances, not types, in this category.
        int count = new FilteredElementCollector(ctx.Doc)
            .OfCategory(BuiltInCategory.OST_IOSModelGroups)
            .WhereElementIsNotElementType()
            .GetElementCount();
        g.SetCountOverride(count);
    }

    public static void CountInPlaceFamilies(AuditContext ctx, AuditSectionWriter g)
    {
        int count = 0;
        foreach (FamilyInstance instance in new FilteredElementCollector(ctx.Doc).OfClass(typeof(FamilyInstance)))
        {
            try
            {
                // A missing symbol or family means the instance is not counted, and an instance
                // that throws while being checked is also left out.
                if (instance.Symbol != null && instance.Symbol.Family != null && instance.Symbol.Family.IsInPlace)
                    count++;
            }
            catch { }
        }
        g.SetCountOverride(count);
    }

    public static void CountDistinctElements(AuditContext ctx, AuditSectionWriter g)
    {
        var grp = AuditRowFactory.GetFinding(g, SubjectKind.Element);
        // The final size of this set is the reported count.
        var seen = new HashSet<long>();
        foreach (Element element in new FilteredElementCollector(ctx.Doc).OfCategory(BuiltInCategory.OST_GenericModel).WhereElementIsNotElementType())
        {
            AuditRowFactory.AddElementRow(g, grp, seen, ctx.Doc, element);
        }
        g.SetCountOverride(seen.Count);
    }

    public static void CountDuplicateInstances(AuditContext ctx, AuditSectionWriter g)
    {
        FailureDefinitionId duplicateId = BuiltInFailures.OverlapFailures.DuplicateInstances;
        var grp = AuditRowFactory.GetFinding(g, SubjectKind.Element);
        var seen = new HashSet<long>();

        foreach (FailureMessage warning in ctx.Doc.GetWarnings())
        {
            FailureDefinitionId definitionId;
            try
            {
                definitionId = warning.GetFailureDefinitionId();
            }
            catch
            {
                continue;
            }

            // Warnings are matched by the Guid of their failure definition; a definition id that
            // throws or is null skips the warning.
            if (definitionId == null || definitionId.Guid != duplicateId.Guid) continue;

            // Failing elements without a category are left out. The count comes from the seen
            // HashSet, so an id reached through several warnings counts once.
            foreach (ElementId id in warning.GetFailingElements())
            {
                Element element = ctx.Doc.GetElement(id);
                if (element != null && element.Category != null)
                    AuditRowFactory.AddElementRow(g, grp, seen, ctx.Doc, element);
            }
        }
        g.SetCountOverride(seen.Count);
    }

    public static void CountMirroredInstances(AuditContext ctx, AuditSectionWriter g)
    {
        var grp = AuditRowFactory.GetFinding(g, SubjectKind.Element);
        var seen = new HashSet<long>();
        int visited = 0;

        foreach (FamilyInstance instance in new FilteredElementCollector(ctx.Doc).OfClass(typeof(FamilyInstance)))
        {
            // Every 1024th instance (visited = 1024, 2048, …) checks for cancellation or budget
            // overrun; if either holds, the section is marked skipped and returns without setting
            // a count.
            if ((++visited & 1023) == 0 && (ctx.Cancelled || ctx.OverBudget))
            {
                g.MarkSkipped(StringTable.StringAt4256());
                return;
            }

            try
            {
                // Only mirrored instances that have a category and are not in-place are listed; an
                // instance with a null symbol or family still passes.
                if (!instance.Mirrored) continue;
                if (instance.Category == null) continue;
                if (instance.Symbol != null && instance.Symbol.Family != null && instance.Symbol.Family.IsInPlace) continue;

                AuditRowFactory.AddElementRow(g, grp, seen, ctx.Doc, instance);
            }
            catch { }
        }
        g.SetCountOverride(seen.Count);
    }
}
