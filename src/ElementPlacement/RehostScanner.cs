/*
 * Finds a new host surface for family instances by casting rays from each instance's placement
 * point with Revit's ReferenceIntersector in a 3D view, and turns the results into a RehostPlan.
 * BuildRehostReportFull drives the flow: it gathers targets (the given ids, or a whole-model
 * collection plus wall-hosted evidence ids), obtains a 3D view, then for each instance
 * FindPlacement casts mode-specific rays, filters the hits by link and host category, reads face
 * normals and passes the candidates to RehostSolver.Choose. Each instance ends as a
 * PlacementRequest, an already-hosted row or an excluded row carrying a reason. Placements are
 * then grouped and numbered, and a cross-source note is built when more than one Note value
 * appears. Distances are kept in feet internally and reported in millimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using CadWallImport;
using PELBEZA.Models;

namespace ElementPlacement
{
    /// <summary>
    /// Ray-cast rehost scan: casts rays from every candidate instance toward wall or ceiling
    /// host surfaces, lets the rehost solver pick a host and reports placement candidates,
    /// already-seated rows and excluded instances.
    /// </summary>
    public static partial class RehostScanner
    {
        public const double UpperDistanceLimit = 3000.0;

        public const double LowerDistanceLimit = 1500.0;

        /// Feet-to-millimetres factor.
        private const double FeetToMm = 304.8;

        /// Surfaces searched when explaining why no host was chosen.
        private static readonly BuiltInCategory[] HostSurfaceCategories =
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting,
        };

        public const string Title = "PELBEZA — Rehost Scan";

        /// <summary>
        /// Counts rehostable instances per category, most common first.
        /// </summary>
        public static List<RehostCategoryItem> SummarizeCategories(Document doc, IList<ElementId> ids)
        {
            // Auto is the broadest filter here, because IsRehostable rejects one-level-based
            // hosted families only in Ceilings mode.
            return SummarizeCategoriesByMode(doc, ids, RehostMode.Auto);
        }

        public static List<RehostCategoryItem> SummarizeCategoriesByMode(Document doc, IList<ElementId> ids, RehostMode mode)
        {
            // Keyed by the category id's numeric value, so all instances of one category collapse
            // into a single item whose Count is incremented.
            Dictionary<long, RehostCategoryItem> byCategory = new Dictionary<long, RehostCategoryItem>();
            // Null inputs give an empty list instead of an exception.
            if (doc == null || ids == null) { return new List<RehostCategoryItem>(); }
            foreach (ElementId id in ids)
            {
                // GetElementSafe yields null when the lookup throws, and the cast yields null for
                // non-instances; both are skipped without a trace, as are non-rehostable instances
                // and instances with no category.
                FamilyInstance instance = GetElementSafe(doc, id) as FamilyInstance;
                if (instance == null || !IsRehostable(instance, mode)) { continue; }
                Category category = instance.Category;
                if (category == null) { continue; }
                long categoryId = ElementSelection.ToIdValue(category.Id);
                RehostCategoryItem item;
                if (!byCategory.TryGetValue(categoryId, out item))
                {
                    item = new RehostCategoryItem { Name = category.Name, CategoryId = categoryId, Count = 0 };
                    byCategory[categoryId] = item;
                }
                item.Count++;
            }
            // Ties on count are broken by name, e.g. counts A 3, B 5, C 3 come out as B, A, C.
            return byCategory.Values.OrderByDescending(i => i.Count).ThenBy(i => i.Name).ToList();
        }

        /// <summary>
        /// Chooses Walls only for a clear wall-fixture majority; ties and unreadable placement
        /// data stay on Ceilings.
        /// </summary>
        public static RehostMode DetectMajorityMode(Document doc, IList<ElementId> ids)
        {
            // wallCount counts instances classified as Walls; knownCount counts every instance
            // that received any classification other than Auto.
            int wallCount = 0, knownCount = 0;
            if (doc == null || ids == null) { return RehostMode.Ceilings; }
            foreach (ElementId id in ids)
            {
                // Missing elements and elements that are not family instances are ignored and do
                // not affect either counter.
                if (!(GetElementSafe(doc, id) is FamilyInstance instance))
                {
                    continue;
                }
                RehostMode observed = ClassifyMode(instance);
                // An Auto result from ClassifyMode means the orientation could not be decided or
                // reading it threw, so the instance is left out of the vote.
                if (observed == RehostMode.Auto)
                {
                    continue;
                }
                knownCount++;
                if (observed == RehostMode.Walls)
                {
                    wallCount++;
                }
            }
            // Walls needs a strict majority of known instances: 3 walls out of 5 gives 6 > 5, so
            // Walls; 2 out of 4 gives 4 > 4, false, so Ceilings. No known instances also falls to
            // Ceilings.
            return knownCount > 0 && wallCount * 2 > knownCount ? RehostMode.Walls : RehostMode.Ceilings;
        }

        /// <summary>
        /// Returns the ray directions in cast order. Index 0 is the primary ray, which the
        /// closer-surface explanation in FindPlacement checks through RehostSolver.PrimaryRayWins.
        /// </summary>
        public static IList<XYZ> GetCandidateDirections(FamilyInstance instance, RehostMode mode)
        {
            // Auto is resolved first, so only Walls, Ceilings or NearestAny reach the branches
            // below.
            mode = ResolveMode(instance, mode);
            if (mode == RehostMode.Ceilings)
            {
                // Ceiling mode casts straight up first, then straight down.
                return new List<XYZ> { XYZ.BasisZ, XYZ.BasisZ.Negate() };
            }

            XYZ wallNormal = GetWallNormal(instance);
            if (mode == RehostMode.NearestAny)
            {
                List<XYZ> directions = new List<XYZ> { XYZ.BasisZ, XYZ.BasisZ.Negate() };
                // The wall normal is used only when mostly horizontal (|Z| < 0.90); a normal such
                // as (0, 0.3, 0.95) is rejected and world ±X is cast instead, after the two
                // vertical rays.
                if (wallNormal != null && Math.Abs(wallNormal.Z) < 0.90)
                {
                    directions.Add(wallNormal.Negate());
                    directions.Add(wallNormal);
                }
                else
                {
                    directions.Add(XYZ.BasisX);
                    directions.Add(XYZ.BasisX.Negate());
                }
                return directions;
            }

            // With no readable normal, wall mode falls back to the world X axis in both senses.
            if (wallNormal == null)
            {
                return new List<XYZ> { XYZ.BasisX, XYZ.BasisX.Negate() };
            }
            // Wall mode casts first opposite the wall normal, then along it.
            return new List<XYZ> { wallNormal.Negate(), wallNormal };
        }

        /// <summary>Resolve an Auto choice against the instance's known placement inputs.</summary>
        public static RehostMode ResolveMode(FamilyInstance instance, RehostMode mode)
        {
            // An explicit mode is returned unchanged.
            if (mode != RehostMode.Auto)
            {
                return mode;
            }
            // Any classification other than Walls, Auto included, resolves to Ceilings, so an Auto
            // request never comes back as Auto.
            return ClassifyMode(instance) == RehostMode.Walls ? RehostMode.Walls : RehostMode.Ceilings;
        }

        /// <summary>
        /// Infer a wall/ceiling orientation from the placement transform Z and the facing
        /// orientation.
        /// </summary>
        public static RehostMode ClassifyMode(FamilyInstance instance)
        {
            // A missing or zero-length vector is passed to the solver as unknown with Z 0.0, and
            // the family description is passed alongside, so the solver decides from whatever is
            // readable. Any exception in the process maps to Auto, which callers treat as
            // unclassified.
            try
            {
                XYZ basisZ = GetPlacementBasisZ(instance);
                XYZ facing = null;
                // FacingOrientation can throw for some instances; facing then stays null and
                // counts as unknown.
                try { facing = instance.FacingOrientation; } catch { }
                bool transformKnown = basisZ != null && !basisZ.IsZeroLength();
                bool faceKnown = facing != null && !facing.IsZeroLength();
                return RehostSolver.ClassifyOrientation(
                    transformKnown,
                    transformKnown ? basisZ.Normalize().Z : 0.0,
                    faceKnown,
                    faceKnown ? facing.Normalize().Z : 0.0,
                    DescribeFamily(instance));
            }
            catch
            {
                return RehostMode.Auto;
            }
        }

        /// <summary>Transform Z of a work-plane-based family; null otherwise.</summary>
        private static XYZ GetPlacementBasisZ(FamilyInstance instance)
        {
            // Only work-plane-based families contribute a transform Z; every other placement type
            // returns null, leaving classification to the facing orientation.
            try
            {
                Family family = instance.Symbol != null ? instance.Symbol.Family : null;
                if (family == null || family.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased)
                {
                    return null;
                }
                // BasisZ of the total transform is the instance's local Z axis expressed in model
                // coordinates.
                Transform transform = instance.GetTotalTransform();
                return transform != null ? transform.BasisZ : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Transform Z when clearly horizontal; else the facing orientation.</summary>
        private static XYZ GetWallNormal(FamilyInstance instance)
        {
            // Transform Z counts as the wall normal only when its normalized Z is under 0.35 in
            // magnitude, e.g. (0.94, 0, 0.34) qualifies while (0.9, 0, 0.44) falls through to the
            // facing orientation.
            XYZ basisZ = GetPlacementBasisZ(instance);
            if (basisZ != null && !basisZ.IsZeroLength() && Math.Abs(basisZ.Normalize().Z) < 0.35)
            {
                return basisZ.Normalize();
            }
            XYZ facing = null;
            try { facing = instance.FacingOrientation; } catch { }
            // The facing orientation is returned normalized but without any horizontality check;
            // null here makes callers use their world-axis fallbacks.
            if (facing == null || facing.IsZeroLength())
            {
                return null;
            }
            return facing.Normalize();
        }

        /// <summary>
        /// Builds the family-and-type label passed to RehostSolver.ClassifyOrientation. Each read
        /// that fails falls back to the unknown label, so this method never throws.
        /// </summary>
        private static string DescribeFamily(FamilyInstance instance)
        {
            try
            {
                FamilySymbol symbol = instance.Symbol;
                if (symbol == null) { return StringTable.UnknownLabel(); }
                string familyName = symbol.FamilyName ?? StringTable.UnknownLabel();
                string typeName = StringTable.UnknownLabel();
                try { typeName = symbol.Name ?? StringTable.UnknownLabel(); } catch { }
                return (familyName + StringTable.StringAt698() + typeName).Trim();
            }
            catch
            {
                return StringTable.UnknownLabel();
            }
        }

        /// <summary>
        /// Collect every targetable instance, optionally limited to a set of category ids.
        /// </summary>
        public static List<ElementId> FindMatchingElements(Document doc, HashSet<long> categoryIds)
        {
            // Auto keeps both work-plane-based and one-level-based hosted families in the
            // collection.
            return FindMatchingElementsByMode(doc, categoryIds, RehostMode.Auto);
        }

        public static List<ElementId> FindMatchingElementsByMode(Document doc, HashSet<long> categoryIds, RehostMode mode)
        {
            List<ElementId> result = new List<ElementId>();
            // A null document returns an empty list.
            if (doc == null) { return result; }
            try
            {
                // Walks every placed FamilyInstance in the host document; element types are
                // excluded by the collector.
                foreach (FamilyInstance instance in new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType().Cast<FamilyInstance>())
                {
                    if (!IsRehostable(instance, mode)) { continue; }
                    // The category filter applies only when a set is given; instances with no
                    // category pass it.
                    if (categoryIds != null && instance.Category != null && !categoryIds.Contains(ElementSelection.ToIdValue(instance.Category.Id)))
                    {
                        continue;
                    }
                    // Only instances with no host, a reference-geometry host, or a linked
                    // reference-geometry host are collected; instances sitting on element faces
                    // are not.
                    if (HasReferenceHost(instance))
                    {
                        result.Add(instance.Id);
                    }
                }
            }
            catch { }
            // If the collector throws partway, the ids gathered up to that point are still
            // returned.
            return result;
        }

        /// <summary>Collect only wall-hosted instances for a whole-model evidence counter.</summary>
        public static List<ElementId> FindElementsHostedOnWalls(Document doc, HashSet<long> categoryIds, RehostMode mode)
        {
            List<ElementId> result = new List<ElementId>();
            // Ceilings mode has no wall evidence to collect, so it returns an empty list before
            // touching the model.
            if (doc == null || mode == RehostMode.Ceilings) { return result; }
            try
            {
                foreach (FamilyInstance instance in new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType().Cast<FamilyInstance>())
                {
                    if (!IsRehostable(instance, mode)) { continue; }
                    if (categoryIds != null && instance.Category != null && !categoryIds.Contains(ElementSelection.ToIdValue(instance.Category.Id)))
                    {
                        continue;
                    }
                    // The host face is resolved inside the link when it carries a LinkedElementId,
                    // so instances on walls of linked models are collected as well.
                    if (ResolveReferenceElement(doc, GetHostFace(instance)) is Wall)
                    {
                        result.Add(instance.Id);
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// True for instances with no element host, a level/grid/sketch-plane/reference-plane
        /// host, or a linked host whose face reference resolves to such reference geometry.
        /// </summary>
        public static bool HasReferenceHost(FamilyInstance instance)
        {
            Element host;
            // If reading Host throws, the instance is treated as not reference-hosted and is left
            // out.
            try { host = instance.Host; } catch { return false; }
            if (host == null) { return true; }   // no element host at all
            if (IsReferenceHost(host)) { return true; }        // level/grid/sketch-plane host
            // For a link host the face reference decides: a level, grid, sketch plane or reference
            // plane inside the linked document still counts as a reference host.
            if (host is RevitLinkInstance)
            {
                Element linked = ResolveReferenceElement(instance.Document, GetHostFace(instance));
                if (linked != null && IsReferenceHost(linked))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsReferenceHost(Element element)
        {
            // These four element classes are the reference geometry recognised throughout the
            // scan.
            return element is Level || element is Grid || element is SketchPlane || element is ReferencePlane;
        }

        /// <summary>
        /// Resolve a host-face reference. LinkedElementId is the target inside the link
        /// document, so it is looked up there.
        /// </summary>
        private static Element ResolveReferenceElement(Document doc, Reference reference)
        {
            // A valid LinkedElementId means the reference's ElementId is the RevitLinkInstance, so
            // the linked document is opened from it; an unloaded link or any exception yields
            // null.
            if (doc == null || reference == null) { return null; }
            try
            {
                if (reference.LinkedElementId != null && reference.LinkedElementId != ElementId.InvalidElementId)
                {
                    RevitLinkInstance link = doc.GetElement(reference.ElementId) as RevitLinkInstance;
                    Document linkDoc = link != null ? link.GetLinkDocument() : null;
                    return linkDoc != null ? linkDoc.GetElement(reference.LinkedElementId) : null;
                }
                // With no linked id the reference points straight into the host document.
                return doc.GetElement(reference.ElementId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True when the instance's host face reference points at an element — in this model or
        /// in a linked model — rather than at a level, grid, sketch plane or reference plane.
        /// </summary>
        private static bool IsHostedOnElementFace(FamilyInstance instance)
        {
            Reference hostFace = GetHostFace(instance);
            if (hostFace == null) { return false; }
            Element host = ResolveReferenceElement(instance.Document, hostFace);
            // An unresolvable face reference still counts as element-hosted; only a resolved
            // level, grid, sketch plane or reference plane returns false.
            return host == null || !IsReferenceHost(host);
        }

        /// <summary>Host categories the rays may hit for a mode.</summary>
        public static List<BuiltInCategory> GetSearchCategories(RehostMode mode, bool includeExtra)
        {
            // Auto and NearestAny set both flags. Walls with includeExtra gives Walls and
            // GenericModel; Ceilings with includeExtra gives Ceilings, GenericModel, Floors and
            // Roofs; Auto without extras gives Ceilings and Walls.
            List<BuiltInCategory> categories = new List<BuiltInCategory>();
            bool ceilings = mode != RehostMode.Walls;
            bool walls = mode != RehostMode.Ceilings;
            if (ceilings)
            {
                categories.Add(BuiltInCategory.OST_Ceilings);
            }
            if (walls)
            {
                categories.Add(BuiltInCategory.OST_Walls);
            }
            if (includeExtra)
            {
                categories.Add(BuiltInCategory.OST_GenericModel);
                if (ceilings)
                {
                    categories.Add(BuiltInCategory.OST_Floors);
                    categories.Add(BuiltInCategory.OST_Roofs);
                }
            }
            return categories;
        }

        public static RehostPlan BuildRehostReport(Document doc, IList<ElementId> ids, RehostMode mode, double toleranceMm, HashSet<long> categoryIds)
        {
            // Defaults: no extra categories and no link filter.
            return BuildRehostReportChecked(doc, ids, mode, toleranceMm, categoryIds, false);
        }

        public static RehostPlan BuildRehostReportChecked(Document doc, IList<ElementId> ids, RehostMode mode, double toleranceMm, HashSet<long> categoryIds, bool includeExtra)
        {
            // InvalidElementId as the link filter accepts hits from the host model and every link.
            return BuildRehostReportFull(doc, ids, mode, toleranceMm, categoryIds, includeExtra, ElementId.InvalidElementId);
        }

        /// <summary>
        /// Run the scan over a set of candidate instances. An empty id list collects the whole
        /// model. A valid link id limits accepted hits to that link.
        /// </summary>
        public static RehostPlan BuildRehostReportFull(Document doc, IList<ElementId> ids, RehostMode mode, double toleranceMm, HashSet<long> categoryIds,
            bool includeExtra, ElementId linkFilterId)
        {
            RehostPlan plan = new RehostPlan();
            plan.Mode = mode;
            // Ratio holds the tolerance in millimetres as requested.
            plan.Ratio = toleranceMm;
            // Scanned starts at the requested id count and is replaced once targets are known,
            // then again after the scan.
            plan.Scanned = ids == null ? 0 : ids.Count;
            // Without a document the plan returns at once, carrying only a title text.
            if (doc == null) { plan.Title = StringTable.StringAt701(); return plan; }

            // A null or empty id list switches to whole-model collection.
            bool wholeModel = ids == null || ids.Count == 0;
            // Caller-supplied ids are scanned as given, without the rehostable and reference-host
            // pre-filters of the collector; the category filter is still applied inside the loop.
            List<ElementId> targets = wholeModel ? FindMatchingElementsByMode(doc, categoryIds, mode) : ids.ToList();
            HashSet<long> evidenceOnly = new HashSet<long>();
            // Wall-hosted instances are added as evidence-only targets and tracked in
            // evidenceOnly, so they are kept out of Scanned and enter counted only after passing
            // the embedded or buried check.
            if (wholeModel && mode != RehostMode.Ceilings)
            {
                foreach (ElementId id in FindElementsHostedOnWalls(doc, categoryIds, mode))
                {
                    if (evidenceOnly.Add(ElementSelection.ToIdValue(id)))
                    {
                        targets.Add(id);
                    }
                }
            }
            // Scanned counts real targets only, e.g. 40 targets of which 12 are evidence gives 28.
            plan.Scanned = targets.Count - evidenceOnly.Count;
            // No targets means no view is fetched and no rays are cast.
            if (targets.Count == 0) { plan.Title = StringTable.GetString2987(); return plan; }

            // hostCategory is used for choosing and describing the view only; every mode except
            // Ceilings uses walls here.
            BuiltInCategory hostCategory = mode == RehostMode.Ceilings
                ? BuiltInCategory.OST_Ceilings : BuiltInCategory.OST_Walls;
            View3D view = null;
            // Creating or fetching the scan view needs an open transaction; it is committed only
            // when a view came back, otherwise rolled back so nothing from the attempt is kept.
            using (Transaction transaction = new Transaction(doc, StringTable.GetString2988()))
            {
                transaction.Start();
                view = GetOrCreateRehostView(doc);
                if (view != null)
                {
                    transaction.Commit();
                }
                else
                {
                    transaction.RollBack();
                }
            }
            // Without the dedicated view, the best-scoring existing 3D view is used.
            if (view == null)
            {
                view = FindBestView3D(doc, hostCategory);
            }
            if (view == null) { plan.Title = StringTable.GetString2989(); return plan; }
            // DescribeView records the view's state and the host-category counts; a non-null
            // DescribeMode result stops the scan before any ray is cast.
            plan.Options = DescribeView(doc, view, hostCategory);

            string stopReason = plan.Options.DescribeMode(mode);
            if (stopReason != null)
            {
                // The stop reason and the view report are joined with a blank line between them.
                plan.Title = stopReason + System.Environment.NewLine + System.Environment.NewLine
                    + plan.Options.BuildReport();
                return plan;
            }
            // counted feeds the final Scanned and the category summary: every non-evidence target,
            // plus evidence targets that pass the embedded or buried check.
            List<ElementId> counted = new List<ElementId>();
            // Converted once because ray proximities are in feet; 300 mm becomes about 0.984 ft.
            double toleranceFt = toleranceMm / FeetToMm;
            List<PlacementRequest> placements = new List<PlacementRequest>();

            // Two intersectors over the same view: one limited to the mode's host categories for
            // placement, and one over the broad HostSurfaceCategories list used only to explain a
            // miss.
            using (ReferenceIntersector hostIntersector = new ReferenceIntersector(new ElementMulticategoryFilter(
                GetSearchCategories(mode, includeExtra)), FindReferenceTarget.Face, view))
            using (ReferenceIntersector surfaceIntersector = new ReferenceIntersector(new ElementMulticategoryFilter(
                HostSurfaceCategories.ToList()), FindReferenceTarget.Face, view))
            {
                // Both search inside linked models, so hit references may carry a LinkedElementId
                // that SplitReference separates from the link instance id.
                hostIntersector.FindReferencesInRevitLinks = true;
                surfaceIntersector.FindReferencesInRevitLinks = true;
                foreach (ElementId id in targets)
                {
                    Element element = GetElementSafe(doc, id);
                    FamilyInstance instance = element as FamilyInstance;
                    // Evidence status is checked per id, since evidence ids share the loop with
                    // real targets.
                    bool isEvidence = evidenceOnly.Contains(ElementSelection.ToIdValue(id));
                    if (!isEvidence)
                    {
                        counted.Add(id);
                    }
                    // A missing element or a non-instance is excluded with a reason, unless it is
                    // evidence, which is dropped without a row.
                    if (instance == null)
                    {
                        if (!isEvidence)
                        {
                            AddExcluded(plan, element, id, StringTable.GetString2990(), StringTable.GetString2991());
                        }
                        continue;
                    }

                    // Needed mainly for caller-supplied ids; instances outside the chosen
                    // categories are skipped without a row.
                    if (categoryIds != null && instance.Category != null && !categoryIds.Contains(ElementSelection.ToIdValue(instance.Category.Id))) { continue; }
                    // Only an explicit Walls or Ceilings mode checks orientation: an instance
                    // classified as the other orientation is excluded with a matching reason,
                    // while an Auto classification passes through.
                    if (mode == RehostMode.Walls || mode == RehostMode.Ceilings)
                    {
                        RehostMode observed = ClassifyMode(instance);
                        if (observed != RehostMode.Auto && observed != mode)
                        {
                            if (isEvidence)
                            {
                                continue;
                            }
                            AddExcluded(plan, instance, id,
                                observed == RehostMode.Walls
                                    ? StringTable.GetString2993()
                                    : StringTable.GetString2992(),
                                observed == RehostMode.Walls
                                    ? StringTable.GetString2995()
                                    : StringTable.GetString2994());
                            continue;
                        }
                    }
                    // Rays need a point origin, so instances without a LocationPoint are excluded.
                    if (!(instance.Location is LocationPoint location) || location.Point == null)
                    {
                        if (!isEvidence)
                        {
                            AddExcluded(plan, instance, id, StringTable.GetString2996(), StringTable.GetString2997());
                        }
                        continue;
                    }

                    RehostReport report;
                    PlacementRequest placement = FindPlacement(doc, hostIntersector, instance, location.Point, mode, toleranceFt, linkFilterId, out report);
                    // Evidence instances go on only when the choice is Embedded and a placement
                    // was produced, or when it is BuriedDeep (&& binds tighter than ||); they then
                    // join counted and are handled like ordinary targets.
                    if (isEvidence)
                    {
                        RehostChoice evidenceChoice = report.Choice;
                        if (evidenceChoice == null
                            || !(evidenceChoice.Embedded && placement != null || evidenceChoice.BuriedDeep))
                        {
                            continue;
                        }
                        counted.Add(id);
                    }
                    // A null placement leads to one of three rows: already hosted, buried deep, or
                    // a general miss.
                    if (placement == null)
                    {
                        RehostChoice choice = report.Choice;
                        // Ok plus AlreadyHosted means the solver chose the current host again; it
                        // becomes a hidden row with the distance in millimetres, e.g. 0.01 ft
                        // shows as 3.048 before formatting.
                        if (choice != null && choice.Ok && choice.AlreadyHosted)
                        {
                            List<ElementInfo> sections = plan.Sections;
                            ElementInfo row = new ElementInfo();
                            row.ElementId = id;
                            row.Name = DescribeElement(instance);
                            row.Label = instance.Category != null ? instance.Category.Name : StringTable.UnknownLabel();
                            row.Category = StringTable.GetString2998();
                            row.Kind = StringTable.GetString2999() + (choice.ProximityFt * FeetToMm).ToString(StringTable.CachedString955()) + StringTable.GetString3000();
                            row.IsHidden = true;
                            sections.Add(row);
                        }
                        else if (choice != null && choice.BuriedDeep)
                        {
                            // The solver's problem text is capitalised on its first character; a
                            // StringTable text is used when the solver gave none.
                            string problem = choice.Problem ?? StringTable.GetString3001();
                            AddExcluded(plan, instance, id, StringTable.GetString3002(),
                                char.ToUpperInvariant(problem[0]) + problem.Substring(1));
                        }
                        else
                        {
                            // The general miss is described against the resolved mode; when the
                            // report's TotalCount is zero, the broad surface intersector is asked
                            // which other kind of surface lies within tolerance.
                            RehostMode resolved = ResolveMode(instance, mode);
                            string detail = report.Describe(resolved, toleranceMm);
                            if (report.TotalCount == 0)
                            {
                                string otherHost = DescribeOtherHost(doc, surfaceIntersector, instance, location.Point, resolved, toleranceFt);
                                if (otherHost != null)
                                {
                                    detail = detail + StringTable.CachedString784() + otherHost;
                                }
                            }
                            AddExcluded(plan, instance, id, StringTable.GetString3003(), detail);
                        }
                        continue;
                    }
                    // Only instances that produced a request reach grouping.
                    placements.Add(placement);
                }
            }

            // Scanned is replaced a final time by the counted ids.
            plan.Scanned = counted.Count;
            // Summarised with the same mode so the category filter matches the scan.
            plan.Categories.AddRange(SummarizeCategoriesByMode(doc, counted, mode));
            // Grouping fills plan.Records, which the evidence roll-up below reads.
            GroupPlacements(plan, placements);

            // Evidence roll-up across the batch, only when no link filter is applied.
            if (linkFilterId == ElementId.InvalidElementId)
            {
                // Sums ItemCount per group Note, ignoring case, largest first; Note holds the link
                // name or the host-model text that FindPlacement set as the request's Description.
                List<Pair<string, int>> evidenceCounts = plan.Records
                    .Where(g => !string.IsNullOrEmpty(g.Note))
                    .GroupBy(g => g.Note, StringComparer.OrdinalIgnoreCase)
                    .Select(grp => new Pair<string, int>(grp.Key, grp.Sum(g => g.ItemCount)))
                    .OrderByDescending(p => p.Second())
                    .ToList();
                // A note is written only when placements span more than one source, e.g. one link
                // with 10 placements and another with 4.
                if (evidenceCounts.Count > 1)
                {
                    plan.Notes = StringTable.GetString3004() + evidenceCounts.Count.ToString() + StringTable.GetString3005()
                        + string.Join(StringTable.CachedString716(), evidenceCounts.Select(p => p.First() + StringTable.StringAt696() + p.Second().ToString() + StringTable.StringAt697()))
                        + StringTable.GetString3006();
                }
            }
            return plan;
        }

        /// <summary>
        /// Looks along the instance's cast directions for the nearest surface of any host class
        /// within tolerance and describes it; null when none is found.
        /// </summary>
        private static string DescribeOtherHost(Document doc, ReferenceIntersector intersector, FamilyInstance instance, XYZ origin,
            RehostMode mode, double toleranceFt)
        {
            try
            {
                // Uses the same directions as placement, but casts from the raw origin without the
                // 5 mm wall offset.
                IList<XYZ> directions = GetCandidateDirections(instance, mode);
                string nearest = null;
                // Tracks a single nearest hit across all rays rather than one per ray.
                double nearestProximity = double.MaxValue;
                foreach (XYZ direction in directions)
                {
                    IList<ReferenceWithContext> hits = null;
                    // A ray whose Find throws is skipped without affecting the others.
                    try { hits = intersector.Find(origin, direction); } catch { }
                    if (hits == null) { continue; }
                    foreach (ReferenceWithContext hit in hits)
                    {
                        Reference reference;
                        double proximity;
                        try { reference = hit.GetReference(); proximity = hit.Proximity; } catch { continue; }
                        // Hits beyond tolerance, or not nearer than the best so far, are ignored;
                        // on equal distance the first hit found is kept.
                        if (reference == null || proximity > toleranceFt || proximity >= nearestProximity) { continue; }
                        SplitReference(reference, out ElementId linkId, out ElementId elementId);
                        Document sourceDoc = doc;
                        string sourceName = StringTable.GetString3007();
                        // A linked hit is looked up in its own document; an unloaded link is
                        // skipped.
                        if (linkId != ElementId.InvalidElementId)
                        {
                            RevitLinkInstance link = doc.GetElement(linkId) as RevitLinkInstance;
                            Document linkDoc = link != null ? link.GetLinkDocument() : null;
                            if (linkDoc == null) { continue; }
                            sourceDoc = linkDoc;
                            sourceName = GetLinkName(link);
                        }
                        Element hitElement = sourceDoc.GetElement(elementId);
                        // Only a hit whose element resolves replaces the current best.
                        if (hitElement == null) { continue; }
                        nearestProximity = proximity;
                        // Records category name, distance in millimetres and source name for the
                        // best hit so far.
                        nearest = (hitElement.Category != null ? hitElement.Category.Name : StringTable.GetString3008()) + StringTable.GetStringAt1686()
                            + (proximity * FeetToMm).ToString(StringTable.CachedString955()) + StringTable.GetString3009() + sourceName;
                    }
                }
                if (nearest == null) { return null; }
                // The wrapper text differs for Ceilings mode and every other mode.
                return StringTable.GetString3010() + nearest + StringTable.GetString3011()
                    + (mode == RehostMode.Ceilings ? StringTable.VerticalCastDirection() : StringTable.GetString3012())
                    + StringTable.GetString3013();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Cast the mode-specific rays for one instance, let the solver choose a host and build
        /// the placement request; null when nothing is to be placed.
        /// </summary>
        private static PlacementRequest FindPlacement(Document doc, ReferenceIntersector intersector, FamilyInstance instance, XYZ origin,
            RehostMode mode, double toleranceFt, ElementId linkFilterId, out RehostReport report)
        {
            // Resolving here means the solver and IsHostCategory never see Auto.
            mode = ResolveMode(instance, mode);
            IList<XYZ> directions = GetCandidateDirections(instance, mode);
            List<RehostCandidate> candidates = new List<RehostCandidate>();
            // hitPoints stays index-aligned with candidates, so the solver's WinnerIndex selects
            // the matching reference and hit point.
            List<KeyValuePair<Reference, XYZ>> hitPoints = new List<KeyValuePair<Reference, XYZ>>();
            // Wall rays start 5 mm in front of the placement point along the wall normal.
            XYZ castPoint = origin;
            // For walls the rays start 5 mm along the wall normal, so every proximity in wall mode
            // is measured from that shifted point.
            if (mode == RehostMode.Walls)
            {
                XYZ wallNormal = GetWallNormal(instance);
                // 5 mm is about 0.0164 ft.
                if (wallNormal != null) { castPoint = origin + wallNormal * (5.0 / FeetToMm); }
            }
            RehostReport newReport = new RehostReport();
            // One slot per ray: Indices records each ray's hit count and Flags marks rays whose
            // Find threw.
            newReport.Indices = new int[directions.Count];
            newReport.Flags = new bool[directions.Count];
            // Direction receives the origin point and Comment the host level name, or null when
            // the host is not a level.
            newReport.Direction = origin;
            newReport.Comment = GetHostLevelName(instance);
            // report is assigned before any early return, so callers always receive a report with
            // its origin and ray arrays set.
            report = newReport;
            // The current host uses the same link/element split as ray hits, so the IsCurrentHost
            // comparison below lines up.
            GetCurrentHost(doc, instance, out ElementId currentLinkId, out ElementId currentHostId);
            for (int rayIndex = 0; rayIndex < directions.Count; rayIndex++)
            {
                XYZ direction = directions[rayIndex];
                IList<ReferenceWithContext> hits = null;
                try { hits = intersector.Find(castPoint, direction); }
                catch (Exception ex) { report.Flags[rayIndex] = true; report.Reason = ex.Message; }
                if (hits == null) { continue; }
                report.Indices[rayIndex] = hits.Count;
                foreach (ReferenceWithContext hit in hits)
                {
                    Reference reference = null;
                    double proximity;
                    try { reference = hit.GetReference(); proximity = hit.Proximity; } catch { continue; }
                    if (reference == null) { continue; }
                    SplitReference(reference, out ElementId linkId, out ElementId elementId);
                    // With a link filter, hits from any other source, host-model hits with their
                    // invalid link id included, are counted in TooFarCount and dropped.
                    if (linkFilterId != ElementId.InvalidElementId && ElementSelection.ToIdValue(linkId) != ElementSelection.ToIdValue(linkFilterId))
                    {
                        report.TooFarCount = report.TooFarCount + 1;
                        continue;
                    }
                    // Hits outside the mode's host categories are counted in BackFaceCount and
                    // dropped.
                    if (!IsHostCategory(doc, linkId, elementId, mode)) { report.BackFaceCount = report.BackFaceCount + 1; continue; }
                    // IsCurrentHost needs both the element id and the link id to match, so the
                    // same element id inside a different link is not the current host.
                    RehostCandidate candidate = new RehostCandidate
                    {
                        ProximityFt = proximity,
                        RayIndex = rayIndex,
                        TargetElementId = ElementSelection.ToIdValue(elementId),
                        LinkInstanceId = ElementSelection.ToIdValue(linkId),
                        IsCurrentHost = ElementSelection.ToIdValue(elementId) == ElementSelection.ToIdValue(currentHostId)
                            && ElementSelection.ToIdValue(linkId) == ElementSelection.ToIdValue(currentLinkId),
                    };
                    ReadFaceNormal(doc, reference, linkId, direction, out bool normalKnown, out double normalDot, out double faceArea);
                    candidate.NormalKnown = normalKnown;
                    candidate.FaceNormalDot = normalDot;
                    candidate.FaceAreaSqFt = faceArea;
                    // IsPending marks that at least one hit's normal could not be read; Offset
                    // keeps the largest normal dot seen across all hits.
                    if (!normalKnown) { report.IsPending = true; }
                    if (normalKnown && normalDot > report.Offset) { report.Offset = normalDot; }
                    candidates.Add(candidate);
                    // The hit point lies along the ray from castPoint, e.g. from (0, 0, 10) along
                    // +Z at 2 ft gives (0, 0, 12).
                    hitPoints.Add(new KeyValuePair<Reference, XYZ>(reference, castPoint + direction * proximity));
                }
            }

            // The nearest hit is reported regardless of which candidate the solver chooses.
            double nearestProximity = double.MaxValue;
            string nearestDetail = null;
            foreach (RehostCandidate candidate in candidates)
            {
                if (candidate.ProximityFt < nearestProximity)
                {
                    nearestProximity = candidate.ProximityFt;
                    nearestDetail = StringTable.GetString3014() + candidate.TargetElementId.ToString();
                }
            }
            // Distance and Detail are set only when at least one hit was accepted.
            if (candidates.Count > 0)
            {
                report.Distance = nearestProximity * FeetToMm;
                report.Detail = nearestDetail;
            }

            // The solver's choice is stored on the report so the caller can tell already-hosted,
            // buried and plain misses apart.
            RehostChoice choice = RehostSolver.Choose(candidates, mode, toleranceFt);
            report.Choice = choice;
            // Not Ok or already hosted means nothing to place; the caller reads report.Choice for
            // the reason.
            if (!choice.Ok || choice.AlreadyHosted) { return null; }
            // WinnerIndex is checked against the candidate list before it indexes both lists.
            if (choice.WinnerIndex < 0 || choice.WinnerIndex >= candidates.Count) { return null; }
            RehostCandidate winner = candidates[choice.WinnerIndex];
            Reference winnerReference = hitPoints[choice.WinnerIndex].Key;
            XYZ winnerPoint = hitPoints[choice.WinnerIndex].Value;
            // An out-of-range ray index falls back to world Z as the direction.
            XYZ winnerDirection = winner.RayIndex >= 0 && winner.RayIndex < directions.Count ? directions[winner.RayIndex] : XYZ.BasisZ;
            if (winnerReference == null || winnerPoint == null) { return null; }
            string note = null;
            // The embedded depth adds back the 5 mm cast offset, or subtracts it when Flipped;
            // e.g. ProximityFt 0.01 unflipped gives (0.01 + 0.0164) × 304.8 ≈ 8.05 mm.
            if (choice.Embedded)
            {
                double embeddedMm = (choice.Flipped ? choice.ProximityFt - 5.0 / FeetToMm
                    : choice.ProximityFt + 5.0 / FeetToMm) * FeetToMm;
                note = choice.Flipped
                    ? StringTable.GetString3017() + embeddedMm.ToString(StringTable.CachedString955()) + StringTable.GetString3018()
                    : StringTable.GetString3015() + embeddedMm.ToString(StringTable.CachedString955()) + StringTable.GetString3016();
            }
            // A closer surface of another target that was not taken is worth explaining.
            RehostCandidate closerOther = choice.Embedded ? null
                : candidates.Where(c => c.ProximityFt < choice.ProximityFt - 1.0 / FeetToMm)
                    .Where(c => c.TargetElementId != choice.TargetElementId || c.LinkInstanceId != choice.LinkInstanceId)
                    .OrderBy(c => c.ProximityFt).FirstOrDefault();
            // closerOther must be more than 1 mm nearer than the winner and belong to another
            // target or link, e.g. a winner at 0.50 ft and another hit at 0.49 ft (about 3 mm
            // nearer); it is never looked for on embedded choices, so its note and the embedded
            // note never both occur.
            if (closerOther != null)
            {
                string reason;
                // Reasons are tried in order: an invalid distance, then a face whose normal does
                // not face back at the ray (a dot above -0.25, where a directly facing face gives
                // about -1), then a hit from a non-primary ray when the mode prefers the primary
                // ray, then a general text.
                if (double.IsNaN(closerOther.ProximityFt) || closerOther.ProximityFt < 0.0)
                {
                    reason = StringTable.GetString3019();
                }
                else if (closerOther.NormalKnown && closerOther.FaceNormalDot > -0.25)
                {
                    reason = StringTable.GetString3020() + closerOther.FaceNormalDot.ToString(StringTable.StringAt695()) + StringTable.StringAt697();
                }
                else if (RehostSolver.PrimaryRayWins(mode) && closerOther.RayIndex > 0)
                {
                    reason = StringTable.GetString3021();
                }
                else
                {
                    reason = StringTable.GetString3022();
                }
                note = StringTable.GetString3023() + (closerOther.ProximityFt * FeetToMm).ToString(StringTable.CachedString955())
                    + StringTable.GetString3024() + reason + StringTable.StringAt434();
            }
            // A LinkInstanceId of 0 means the target lies in the host model, so no link is looked
            // up.
            ElementId linkElementId = ElementSelection.ToElementId(choice.LinkInstanceId);
            RevitLinkInstance link = choice.LinkInstanceId == 0 ? null
                : GetElementSafe(doc, linkElementId) as RevitLinkInstance;
            PlacementRequest request = new PlacementRequest();
            request.SourceId = instance.Id;
            request.FamilyName = DescribeElement(instance);
            request.TypeName = instance.Category != null ? instance.Category.Name : StringTable.CachedString992();
            // HostElementId receives the instance's own category id value, or 0 without a
            // category.
            request.HostElementId = instance.Category != null ? ElementSelection.ToIdValue(instance.Category.Id) : 0;
            // HostId holds the link instance, or InvalidElementId for a host-model target.
            request.HostId = choice.LinkInstanceId == 0 ? ElementId.InvalidElementId : linkElementId;
            // LevelId carries the chosen target element's id.
            request.LevelId = ElementSelection.ToElementId(choice.TargetElementId);
            // PanelId holds the target's category id value, looked up in the link document when
            // there is a link.
            request.PanelId = GetTargetCategoryId(doc, link, ElementSelection.ToElementId(choice.TargetElementId));
            request.Ordinal = ElementSelection.ToIdValue(instance.GetTypeId());
            request.Comments = instance.Symbol != null ? instance.Symbol.FamilyName + StringTable.CachedString983() + instance.Symbol.Name : StringTable.UnknownLabel();
            request.SystemName = DescribeTarget(doc, link, ElementSelection.ToElementId(choice.TargetElementId));
            request.Description = link == null ? StringTable.GetString3025() : GetLinkName(link);
            // The winning face reference is stored in Revit's stable string form; null if
            // conversion throws.
            request.StableReference = ToStableReference(doc, winnerReference);
            request.Location = winnerPoint;
            // FacingDirection receives the origin point, and Normal below the winning ray
            // direction.
            request.FacingDirection = origin;
            request.ReferenceDirection = GetHandOrientation(instance);
            request.Normal = winnerDirection;
            // Offset is the chosen distance in millimetres.
            request.Offset = choice.ProximityFt * FeetToMm;
            // IsEnabled is true when the instance currently sits on an element face rather than on
            // reference geometry.
            request.IsEnabled = IsHostedOnElementFace(instance);
            request.IsValid = IsWorkPlaneBased(instance);
            // IsExcluded follows the solver's Ambiguous flag; GroupPlacements marks a whole group
            // IsValid when any member has it.
            request.IsExcluded = choice.Ambiguous;
            request.Tag = note;
            return request;
        }

        /// <summary>
        /// Reads the hit face's area and the dot product of its world-space normal with the ray
        /// direction. Linked geometry is transformed by the link's total transform.
        /// </summary>
        private static void ReadFaceNormal(Document doc, Reference reference, ElementId linkId, XYZ direction,
            out bool normalKnown, out double normalDot, out double faceArea)
        {
            // Defaults mean any early return reports an unknown normal and zero area.
            normalKnown = false;
            normalDot = 0.0;
            faceArea = 0.0;
            try
            {
                Element element;
                Transform transform = Transform.Identity;
                Reference faceReference = reference;
                // For a linked hit, the element comes from the link document, the reference is
                // converted with CreateReferenceInLink for the geometry lookup, and the link's
                // total transform maps the normal into host coordinates.
                if (linkId != ElementId.InvalidElementId)
                {
                    RevitLinkInstance link = doc.GetElement(linkId) as RevitLinkInstance;
                    if (link == null) { return; }
                    Document linkDoc = link.GetLinkDocument();
                    if (linkDoc == null) { return; }
                    element = linkDoc.GetElement(reference.LinkedElementId);
                    if (reference.LinkedElementId == ElementId.InvalidElementId) { return; }
                    faceReference = reference.CreateReferenceInLink();
                    transform = link.GetTotalTransform();
                }
                else
                {
                    element = doc.GetElement(reference.ElementId);
                }
                if (element == null) { return; }
                Face face = element.GetGeometryObjectFromReference(faceReference) as Face;
                if (face == null) { return; }
                faceArea = face.Area;
                BoundingBoxUV bounds = face.GetBoundingBox();
                if (bounds == null) { return; }
                // The normal is sampled at the centre of the face's UV box, so on a curved face it
                // describes only that point.
                UV center = (bounds.Min + bounds.Max) * 0.5;
                XYZ localNormal = face.ComputeNormal(center);
                if (localNormal == null || localNormal.IsZeroLength()) { return; }
                XYZ worldNormal = transform.OfVector(localNormal).Normalize();
                // A face facing back at the ray gives about -1, e.g. a +Z ray hitting a ceiling's
                // underside with normal (0, 0, -1).
                normalDot = worldNormal.DotProduct(direction.Normalize());
                normalKnown = true;
            }
            catch
            {
                normalKnown = false;
            }
        }

        /// <summary>
        /// Only the mode's own host categories count as hits; NearestAny accepts any surface.
        /// </summary>
        private static bool IsHostCategory(Document doc, ElementId linkId, ElementId elementId, RehostMode mode)
        {
            // NearestAny accepts every hit without reading its category.
            if (mode == RehostMode.NearestAny) { return true; }
            try
            {
                Document sourceDoc = doc;
                if (linkId != ElementId.InvalidElementId)
                {
                    RevitLinkInstance link = doc.GetElement(linkId) as RevitLinkInstance;
                    Document linkDoc = link != null ? link.GetLinkDocument() : null;
                    // A hit in an unloaded link is rejected.
                    if (linkDoc == null) { return false; }
                    sourceDoc = linkDoc;
                }
                Element element = sourceDoc.GetElement(elementId);
                if (element == null || element.Category == null) { return false; }
                // The category id value is cast to BuiltInCategory; a category that is not
                // built-in matches none of the values below.
                BuiltInCategory category = (BuiltInCategory)ElementSelection.ToIdValue(element.Category.Id);
                // Wall mode also accepts generic models.
                if (mode == RehostMode.Walls)
                {
                    return category == BuiltInCategory.OST_Walls
                        || category == BuiltInCategory.OST_GenericModel;
                }
                // The mode here is Ceilings, which accepts ceilings, floors, roofs and generic
                // models.
                return category == BuiltInCategory.OST_Ceilings
                    || category == BuiltInCategory.OST_Floors
                    || category == BuiltInCategory.OST_Roofs
                    || category == BuiltInCategory.OST_GenericModel;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Split a hit into (linked instance, linked element); a host-model hit has
        /// an invalid instance id.</summary>
        private static void SplitReference(Reference reference, out ElementId linkId, out ElementId elementId)
        {
            // Both ids start invalid, so a read failure leaves them invalid.
            linkId = ElementId.InvalidElementId;
            elementId = ElementId.InvalidElementId;
            try
            {
                ElementId linkedId = reference.LinkedElementId;
                // A valid LinkedElementId means ElementId names the link instance and the linked
                // id names the element inside it.
                if (linkedId != null && linkedId != ElementId.InvalidElementId)
                {
                    linkId = reference.ElementId;
                    elementId = linkedId;
                }
                else
                {
                    elementId = reference.ElementId;
                }
            }
            catch { }
        }

        /// <summary>Split the instance's current host into (linked instance, linked element)
        /// using its stored host face when available, with the same invalid-link convention
        /// as raycast hits.</summary>
        private static void GetCurrentHost(Document doc, FamilyInstance instance, out ElementId linkId, out ElementId hostId)
        {
            linkId = ElementId.InvalidElementId;
            hostId = ElementId.InvalidElementId;
            // The stored host face is preferred because it carries the link split; otherwise only
            // the Host id is taken, with the link left invalid.
            Reference hostFace = GetHostFace(instance);
            if (hostFace != null)
            {
                SplitReference(hostFace, out linkId, out hostId);
                return;
            }
            try { if (instance.Host != null) { hostId = instance.Host.Id; } } catch { }
        }

        /// <summary>Name of the host level, when the instance is hosted on a level.</summary>
        private static string GetHostLevelName(FamilyInstance instance)
        {
            try
            {
                // Only a Level host gives a name; any other host, or a failing read, gives null.
                Level level = instance.Host as Level;
                return level != null ? level.Name : null;
            }
            catch
            {
                return null;
            }
        }

        private static void GroupPlacements(RehostPlan plan, List<PlacementRequest> placements)
        {
            // Groups are keyed by GetGroupKey, and each group's header fields are copied from the
            // first placement with that key.
            Dictionary<string, ElementSet2> groups = new Dictionary<string, ElementSet2>();
            foreach (PlacementRequest placement in placements)
            {
                ElementSet2 group;
                if (!groups.TryGetValue(placement.GetGroupKey(), out group))
                {
                    group = new ElementSet2();
                    group.Title = placement.GetGroupKey();
                    group.SourceId = placement.HostId;
                    group.TargetId = placement.LevelId;
                    group.Code = placement.SystemName;
                    group.Stamp = placement.PanelId;
                    group.Description = placement.Comments;
                    group.Note = placement.Description;
                    groups[placement.GetGroupKey()] = group;
                }
                group.Items.Add(placement);
                if (placement.IsExcluded)
                {
                    // One ambiguous placement is enough to mark its whole group.
                    group.IsValid = true;
                }
            }
            // Largest groups first, then by target id value, then by title ordinal; numbers start
            // at 1 in that order.
            List<ElementSet2> ordered = groups.Values.OrderByDescending(g => g.ItemCount)
                .ThenBy(g => ElementSelection.ToIdValue(g.TargetId))
                .ThenBy(g => g.Title, StringComparer.Ordinal).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                ordered[i].Number = i + 1;
                plan.Records.Add(ordered[i]);
            }
        }

        /// <summary>Pick the best-scoring non-template 3D view for ray casting.</summary>
        public static View3D FindBestView3D(Document doc, BuiltInCategory category)
        {
            try
            {
                // Templates and two views whose names come from StringTable are never considered.
                List<View3D> views = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                    .Where(v => v != null && !v.IsTemplate)
                    .Where(v => !string.Equals(v.Name, StringTable.StringAt392(), StringComparison.Ordinal))
                    .Where(v => !string.Equals(v.Name, StringTable.GetString3026(), StringComparison.Ordinal))
                    .ToList();
                if (views.Count == 0) { return null; }

                View3D best = null;
                // Starting at int.MinValue makes the first view win; on equal scores the earlier
                // view is kept.
                int bestScore = int.MinValue;
                foreach (View3D view in views)
                {
                    int score = ScoreView(doc, view, category);
                    if (score > bestScore) { bestScore = score; best = view; }
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        private static int ScoreView(Document doc, View3D view, BuiltInCategory category)
        {
            // Penalties: an active section box, a hidden host category, a hidden links category
            // and an active temporary hide/isolate cost 100 each, a view template 50 and each link
            // hidden in the view 25; e.g. a view with a template and two hidden links scores -100.
            int score = 0;
            try { if (view.IsSectionBoxActive) { score -= 100; } } catch { }
            try
            {
                Category hostCategory = Category.GetCategory(doc, category);
                if (hostCategory != null && view.GetCategoryHidden(hostCategory.Id)) { score -= 100; }
            }
            catch { }
            try
            {
                Category linkCategory = Category.GetCategory(doc, BuiltInCategory.OST_RvtLinks);
                if (linkCategory != null && view.GetCategoryHidden(linkCategory.Id)) { score -= 100; }
            }
            catch { }
            try { if (view.IsTemporaryHideIsolateActive()) { score -= 100; } } catch { }
            try { if (view.ViewTemplateId != null && view.ViewTemplateId != ElementId.InvalidElementId) { score -= 50; } } catch { }
            try
            {
                foreach (RevitLinkInstance link in new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    try
                    {
                        if (link.IsHidden(view)) { score -= 25; }
                    }
                    catch { }
                }
            }
            catch { }
            return score;
        }

        private static RehostSummary DescribeView(Document doc, View3D view, BuiltInCategory category)
        {
            // IsReady receives the section-box state, IsArchived the temporary hide/isolate state,
            // Footer the template name, IsLocked whether the host category is hidden and
            // IsComplete whether the links category is hidden.
            RehostSummary summary = new RehostSummary();
            try { summary.Title = view.Name; } catch { summary.Title = StringTable.CachedString991(); }
            try { summary.IsReady = view.IsSectionBoxActive; } catch { }
            try { summary.IsArchived = view.IsTemporaryHideIsolateActive(); } catch { }
            try
            {
                if (view.ViewTemplateId != null && view.ViewTemplateId != ElementId.InvalidElementId)
                {
                    Element template = doc.GetElement(view.ViewTemplateId);
                    summary.Footer = template != null ? template.Name : null;
                }
            }
            catch { }
            try
            {
                Category hostCategory = Category.GetCategory(doc, category);
                if (hostCategory != null) { summary.IsLocked = view.GetCategoryHidden(hostCategory.Id); }
            }
            catch { }
            try
            {
                Category linkCategory = Category.GetCategory(doc, BuiltInCategory.OST_RvtLinks);
                if (linkCategory != null) { summary.IsComplete = view.GetCategoryHidden(linkCategory.Id); }
            }
            catch { }
            try
            {
                List<RevitLinkInstance> links = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
                // WarningCount is the total link count and Warnings lists unloaded links;
                // ErrorCount counts loaded links, Errors lists loaded links hidden in the view,
                // and Counts holds each loaded link's host-category element count, 0 on failure.
                summary.WarningCount = links.Count;
                foreach (RevitLinkInstance link in links)
                {
                    Document linkDoc = null;
                    try { linkDoc = link.GetLinkDocument(); } catch { }
                    string linkName = GetLinkName(link);
                    if (linkDoc == null) { summary.Warnings.Add(linkName); continue; }
                    summary.ErrorCount = summary.ErrorCount + 1;
                    try { if (link.IsHidden(view)) { summary.Errors.Add(linkName); } } catch { }
                    try
                    {
                        int count = new FilteredElementCollector(linkDoc).OfCategory(category)
                            .WhereElementIsNotElementType().GetElementCount();
                        summary.Counts[linkName] = count;
                    }
                    catch { summary.Counts[linkName] = 0; }
                }
            }
            catch { }
            try
            {
                // ExtraCount counts host-category elements in the host model itself.
                summary.ExtraCount = new FilteredElementCollector(doc).OfCategory(category)
                    .WhereElementIsNotElementType().GetElementCount();
            }
            catch { }
            return summary;
        }

        private static void AddExcluded(RehostPlan plan, Element element, ElementId id, string reason, string detail)
        {
            List<ElementInfo> sections = plan.Sections;
            ElementInfo row = new ElementInfo();
            row.ElementId = id;
            // Without an element, the row name is built from a StringTable prefix and the id text.
            row.Name = element != null ? DescribeElement(element) : StringTable.GetString2418() + ElementSelection.ToIdText(id);
            row.Label = element != null && element.Category != null ? element.Category.Name : StringTable.UnknownLabel();
            row.Category = reason;
            row.Kind = detail;
            sections.Add(row);
        }

        public static bool IsRehostable(FamilyInstance instance, RehostMode mode)
        {
            try
            {
                Family family = instance != null && instance.Symbol != null ? instance.Symbol.Family : null;
                if (family == null) { return false; }
                FamilyPlacementType placementType = family.FamilyPlacementType;
                // Work-plane-based families are always rehostable; one-level-based hosted families
                // only outside Ceilings mode; every other placement type, or a failing read, is
                // not.
                if (placementType == FamilyPlacementType.WorkPlaneBased) { return true; }
                if (placementType != FamilyPlacementType.OneLevelBasedHosted) { return false; }
                return mode != RehostMode.Ceilings;
            }
            catch { return false; }
        }

        private static bool IsWorkPlaneBased(FamilyInstance instance)
        {
            try
            {
                Family family = instance.Symbol != null ? instance.Symbol.Family : null;
                if (family == null) { return false; }
                return family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased;
            }
            catch { return false; }
        }

        private static Reference GetHostFace(FamilyInstance instance)
        {
            try { return instance.HostFace; }
            catch { return null; }
        }

        private static XYZ GetHandOrientation(FamilyInstance instance)
        {
            // Falls back to world X when the hand orientation cannot be read.
            try { return instance.HandOrientation; }
            catch { return XYZ.BasisX; }
        }

        private static Element GetElementSafe(Document doc, ElementId id)
        {
            try { return doc.GetElement(id); }
            catch { return null; }
        }

        private static string ToStableReference(Document doc, Reference reference)
        {
            try { return reference.ConvertToStableRepresentation(doc); }
            catch { return null; }
        }

        private static string GetLinkName(RevitLinkInstance link)
        {
            try
            {
                // The link type's name is preferred, then the instance name, then a StringTable
                // text.
                RevitLinkType linkType = link.Document.GetElement(link.GetTypeId()) as RevitLinkType;
                if (linkType != null) { return linkType.Name; }
            }
            catch { }
            try { return link.Name; }
            catch { return StringTable.GetString3027(); }
        }

        private static string DescribeElement(Element element)
        {
            try
            {
                FamilyInstance instance = element as FamilyInstance;
                // Instances show family and type names, other elements their own name, each
                // followed by the id text.
                return (instance != null && instance.Symbol != null
                    ? instance.Symbol.FamilyName + StringTable.CachedString983() + instance.Symbol.Name : element.Name)
                    + StringTable.CachedString1189() + ElementSelection.ToIdText(element.Id) + StringTable.CachedString1191();
            }
            catch { return StringTable.GetString2418() + ElementSelection.ToIdText(element.Id); }
        }

        private static long GetTargetCategoryId(Document doc, RevitLinkInstance link, ElementId targetId)
        {
            try
            {
                // Returns 0 when the target or its category cannot be resolved.
                Document sourceDoc = link != null ? link.GetLinkDocument() : doc;
                Element target = sourceDoc != null ? sourceDoc.GetElement(targetId) : null;
                return target != null && target.Category != null ? ElementSelection.ToIdValue(target.Category.Id) : 0;
            }
            catch { return 0; }
        }

        private static string DescribeTarget(Document doc, RevitLinkInstance link, ElementId targetId)
        {
            try
            {
                Document sourceDoc = link != null ? link.GetLinkDocument() : doc;
                if (sourceDoc == null) { return StringTable.GetString3028() + ElementSelection.ToIdText(targetId); }
                Element target = sourceDoc.GetElement(targetId);
                if (target == null) { return StringTable.GetString3029() + ElementSelection.ToIdText(targetId); }
                ElementType targetType = sourceDoc.GetElement(target.GetTypeId()) as ElementType;
                string text = targetType != null ? targetType.Name : target.Name;
                if (target.Category != null && !string.IsNullOrEmpty(target.Category.Name))
                {
                    text = target.Category.Name + StringTable.CachedString983() + text;
                }
                // This built-in parameter of the target is read with AsDouble, treated as feet and
                // appended in millimetres when it has a value.
                Parameter parameter = target.get_Parameter((BuiltInParameter)(-1002300));
                if (parameter != null && parameter.HasValue)
                {
                    double valueMm = parameter.AsDouble() * FeetToMm;
                    return text + StringTable.GetString3030() + valueMm.ToString(StringTable.CachedString955());
                }
                return text;
            }
            catch { return StringTable.GetString3029() + ElementSelection.ToIdText(targetId); }
        }
    }
}
