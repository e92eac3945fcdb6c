/*
 * Lists image instances, CAD imports and Revit links of the audited document as rows in an audit
 * section, with each check reporting how many it recorded. The per-element checks pass a collector
 * and a filter predicate to AddVielfältigeElementtypen. That helper creates an element finding and
 * adds a row for each element the predicate accepts. It then sets the section count to the size of
 * the id set it shared with AddElementRow. The link-type check builds its own rows and counts only
 * the ones the writer accepted.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;
using WallSplitting;

namespace Audit.Checks;

public static class LinkAndImageAudits
{
    public static void AuditImages(AuditContext ctx, AuditSectionWriter g)
    {
        // The predicate accepts every image instance.
        AddVielfältigeElementtypen(ctx, g,
            new FilteredElementCollector(ctx.Doc).OfClass(typeof(ImageInstance)),
            e => true);
    }

    public static void AuditUnlinkedImports(AuditContext ctx, AuditSectionWriter g)
    {
        AddVielfältigeElementtypen(ctx, g,
            Gemeinsam(ctx.Doc),
            e => !((ImportInstance)e).IsLinked);
    }

    public static void AuditLinkedImports(AuditContext ctx, AuditSectionWriter g)
    {
        AddVielfältigeElementtypen(ctx, g,
            Gemeinsam(ctx.Doc),
            e => ((ImportInstance)e).IsLinked);
    }

    public static void AuditLinkedNonViewSpecificImports(AuditContext ctx, AuditSectionWriter g)
    {
        // Keeps linked imports that are not view specific.
        AddVielfältigeElementtypen(ctx, g,
            Gemeinsam(ctx.Doc),
            e => ((ImportInstance)e).IsLinked && !e.ViewSpecific);
    }

    public static void AuditLinkedUnpinnedImports(AuditContext ctx, AuditSectionWriter g)
    {
        AddVielfältigeElementtypen(ctx, g,
            Gemeinsam(ctx.Doc),
            e => ((ImportInstance)e).IsLinked && !e.Pinned);
    }

    public static void AuditRevitLinkInstances(AuditContext ctx, AuditSectionWriter g)
    {
        // Here the predicate keeps link instances that are not pinned.
        AddVielfältigeElementtypen(ctx, g,
            new FilteredElementCollector(ctx.Doc).OfClass(typeof(RevitLinkInstance)),
            e => !e.Pinned);
    }

    /// <summary>
    /// Shared source for the four import checks, built fresh on each call; it collects only
    /// ImportInstance elements, so the casts in their predicates hold.
    /// </summary>
    private static FilteredElementCollector Gemeinsam(Document doc)
    {
        return new FilteredElementCollector(doc).OfClass(typeof(ImportInstance));
    }

    /// <summary>
    /// Shared body for the element checks, which differ only by collector and predicate.
    /// </summary>
    private static void AddVielfältigeElementtypen(
        AuditContext ctx, AuditSectionWriter g, IEnumerable<Element> items, Func<Element, bool> include)
    {
        var grp = AuditRowFactory.GetFinding(g, SubjectKind.Element);
        // Passed to every AddElementRow call; its final size, not the number of elements visited,
        // becomes the section count.
        var weggelassene = new HashSet<long>();
        foreach (var element in items)
        {
            try
            {
                // A null element or one the predicate rejects is skipped, and an exception from
                // the predicate or from AddElementRow drops only that element.
                if (element == null || !include(element)) continue;
                AuditRowFactory.AddElementRow(g, grp, weggelassene, ctx.Doc, element);
            }
            catch { }
        }
        g.SetCountOverride(weggelassene.Count);
    }

    public static void AuditRevitLinkTypes(AuditContext ctx, AuditSectionWriter g)
    {
        var grp = AuditRowFactory.GetFinding(g, SubjectKind.Link);
        int count = 0;

        foreach (var element in new FilteredElementCollector(ctx.Doc).OfClass(typeof(RevitLinkType)))
        {
            try
            {
                if (element is RevitLinkType type)
                {
                    // Links nested inside other links are skipped.
                    if (type.IsNestedLink) continue;

                    // Overlay links get one detail text, and every other attachment type gets the
                    // other.
                    string details = type.AttachmentType == AttachmentType.Overlay
                        ? StringTable.StringAt4290()
                        : StringTable.StringAt4289();

                    var row = AuditRowFactory.CreateRow(
                        SubjectKind.Link,
                        ElementSelection.ToIdValue(element.Id),
                        StringTable.StringAt4291() + element.Name,
                        details);

                    row.CategoryName = StringTable.StringAt4292();

                    // Only rows the writer accepts are counted, so the count can be lower than the
                    // number of link types visited.
                    if (g.AddRow(grp, row)) count++;
                }
            }
            catch { }
        }
        g.SetCountOverride(count);
    }
}
