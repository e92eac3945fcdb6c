/*
 * Splits or raises Revit walls so that each stretch of a wall's top reaches the lowest face found
 * above it in the chosen categories, searched either in the host model or in one linked model.
 * SplitWalls creates a temporary 3D view and builds a ReferenceIntersector over it. It samples
 * each wall's curve with vertical rays through MeasureHitHeight, then turns the samples into
 * segments and moves or drops cuts that would land in blocked insert spans. It then tries one or
 * more modes, each in its own transaction group, and keeps the first that commits and whose
 * created pieces still exist. All walls run inside one outer transaction group, FailureCollector
 * captures each attempt's failure messages, and the scan view is deleted at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using CadWallImport;
using Alignment;
using ElementPlacement;
using App.Resources;

namespace WallSplitting
{
    /// <summary>
    /// Stateless entry point: the UI reads choices from GetAttachTargets and GetModelSources, then
    /// passes the user's selection to SplitWalls inside a SyncChoices object.
    /// </summary>
    public static class WallSplitter
    {
        /// <summary>
        /// Builds a new list on every call, so callers may change it freely. The Categories of the
        /// chosen entry drive three things: the intersector filter, the categories unhidden in the
        /// scan view, and the per-hit category check.
        /// </summary>
        public static List<AttachTargetChoice> GetAttachTargets()
        {
            return new List<AttachTargetChoice>
            {
                new AttachTargetChoice { Label = "Toit / Plancher", Categories = new List<BuiltInCategory> { BuiltInCategory.OST_Ceilings } },
                new AttachTargetChoice { Label = "Mur / Solive", Categories = new List<BuiltInCategory> { BuiltInCategory.OST_Floors, BuiltInCategory.OST_StructuralFoundation } },
                new AttachTargetChoice { Label = "Toit/Plancher + Mur/Solive", Categories = new List<BuiltInCategory> { BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Floors, BuiltInCategory.OST_StructuralFoundation } },
                new AttachTargetChoice { Label = "Tout cote du projet", Categories = new List<BuiltInCategory> { BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Floors, BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Roofs, BuiltInCategory.OST_StructuralFraming } }
            };
        }

        /// <summary>
        /// The host entry always comes first with an identity transform. A null document returns
        /// only that entry. Each link reported by LinkedElementCopier adds one entry, labelled
        /// differently when loaded or not, and a null link transform falls back to identity.
        /// </summary>
        public static List<ModelSourceChoice> GetModelSources(Document document)
        {
            List<ModelSourceChoice> sources = new List<ModelSourceChoice> { new ModelSourceChoice { Label = StringTable.GetString3025(), IsHost = true, IsLoaded = true, Transform = Transform.Identity } };
            if (document == null) return sources;
            foreach (LinkedModelInfo link in new LinkedElementCopier().GetLinkedModels(document)) sources.Add(new ModelSourceChoice { Label = link.IsLoaded ? (link.DocumentTitle + " / " + link.Name + " (chargee)") : (link.Name + " (non chargee)"), IsHost = false, LinkInstanceId = link.InstanceId, LinkDocument = link.LinkDocument, Transform = link.Transform ?? Transform.Identity, IsLoaded = link.IsLoaded });
            return sources;
        }

        /// <summary>
        /// Returns an empty report when the document, walls, choices or attach target is missing.
        /// Otherwise every wall is handled independently, and a refused wall never stops the
        /// others; each outcome is counted in the returned report.
        /// </summary>
        public static WallSplitReport SplitWalls(Document document, IList<Wall> walls, SyncChoices choices)
        {
            WallSplitReport report = new WallSplitReport();
            if (document == null || walls == null || walls.Count == 0 || choices == null || choices.AttachTarget == null) return report;
            // A missing model source is treated as the host model.
            ModelSourceChoice source = choices.ModelSource ?? new ModelSourceChoice { IsHost = true, Label = StringTable.GetString3025(), Transform = Transform.Identity };
            View3D scanView = null;
            // ownsView is set only once the view exists, so DeleteScanView never removes a view
            // this method did not create.
            bool ownsView = false;
            string viewError;
            scanView = CreateScanView(document, choices.AttachTarget.Categories, source, out viewError);
            if (scanView == null) { report.Note(viewError); return report; }
            ownsView = true;
            // Category ids are stored as long values so a hit's category can be compared whatever
            // document the element lives in, host or link.
            HashSet<long> categoryIds = new HashSet<long>(choices.AttachTarget.Categories.Select(category => ElementSelection.ToIdValue(new ElementId(category))));
            ReferenceIntersector intersector;
            // For the host, faces are filtered by category and link references are switched off.
            // For a link, the ray targets only the link instance with link references switched on,
            // and category filtering happens per hit in MeasureHitHeight and DescribeHit.
            if (source.IsHost)
            {
                intersector = new ReferenceIntersector(new ElementMulticategoryFilter(choices.AttachTarget.Categories), FindReferenceTarget.Face, scanView);
                intersector.FindReferencesInRevitLinks = false;
            }
            else
            {
                intersector = new ReferenceIntersector(new List<ElementId> { source.LinkInstanceId }, FindReferenceTarget.Face, scanView);
                intersector.FindReferencesInRevitLinks = true;
            }
            // Levels are used to pick each new top constraint; an empty list only adds a note and
            // processing goes on.
            List<Level> levels = WallSplitter2.GetLevels(document);
            if (levels.Count == 0) report.Note(StringTable.ahl());
            // The outer group collects every successful per-wall attempt. If its final Assimilate
            // does not commit, the report is flagged as rolled back.
            using (TransactionGroup group = new TransactionGroup(document, StringTable.ahM()))
            {
                group.Start();
                foreach (Wall wall in walls)
                {
                    if (wall == null) continue;
                    ElementId wallId = wall.Id;
                    LocationCurve location = wall.Location as LocationCurve;
                    // Walls without a location curve cannot be sampled and are counted as refused.
                    if (location == null || location.Curve == null) { report.RefusedNoCurve++; report.RefusedIds.Add(wallId); continue; }
                    Curve curve;
                    // A copy is taken so that later length and Evaluate calls do not depend on the
                    // wall's own location curve, which the split transactions change. If cloning
                    // throws, the original curve is used.
                    try { curve = location.Curve.Clone(); } catch { curve = location.Curve; }
                    // baseZ is both the ray origin height and the reference for turning hit
                    // elevations into unconnected heights.
                    double baseZ = GetWallBaseElevation(document, wall);
                    // The sampler calls back with points on the curve. Each returned segment has
                    // normalized Start and End parameters, with Value holding the lowest hit
                    // elevation over that stretch.
                    List<CurveSegment> segments = CurveSampler.SampleCurve(curve, point => MeasureHitHeight(document, intersector, source, categoryIds, point, baseZ));
                    // No segment means no qualifying face was found above any sample of the wall.
                    if (segments.Count == 0) { report.NoTargetAbove++; report.RefusedIds.Add(wallId); continue; }
                    List<RangeMath.CostSegment> costs = segments.Select(segment => new RangeMath.CostSegment(segment.Start, segment.End, segment.Value)).ToList();
                    List<WallSplitter2.InsertSpan> inserts = WallSplitter2.GetInsertSpans(wall);
                    List<double[]> blocked = new List<double[]>();
                    foreach (WallSplitter2.InsertSpan insert in inserts)
                    {
                        // Spans of inserts hosted on the wall, or whose position on the curve was
                        // not found, are passed as blocked so that cuts are kept out of them.
                        if (insert.HostedOnWall || !insert.Found) blocked.Add(new double[] { insert.StartParameter, insert.EndParameter });
                    }
                    // The minimum piece length is converted to the curve's normalized scale. For
                    // example, a minimum of 2.0 on a 40.0 ft wall gives 0.05. Math.Max avoids
                    // dividing by zero on a degenerate curve.
                    costs = RangeMath.BuildAssignments(costs, blocked, WallSplitter2.MinSegmentLength / Math.Max(curve.Length, 1e-9), out int cutsMoved, out int cutsDropped);
                    List<CurveSegment> merged = costs.Select(cost => new CurveSegment(cost.Start, cost.End, cost.Cost)).ToList();
                    if (merged.Count == 0) { report.NoTargetAbove++; report.RefusedIds.Add(wallId); continue; }
                    // Straddle modes are tried only when a cut had to move or be dropped, the wall
                    // is straight, and it has no non-family insert. In that case Overhang, then
                    // ExtendJoin, then a plain split are tried in order.
                    bool tryStraddle = cutsMoved + cutsDropped > 0 && curve is Line && !WallSplitter2.TryGetNonFamilyInsertName(wall, out string insertName);
                    StraddleMode[] modes = tryStraddle ? new[] { StraddleMode.Overhang, StraddleMode.ExtendJoin, StraddleMode.None } : new[] { StraddleMode.None };
                    List<string> failures = new List<string>();
                    List<CurveSegment> usedSegments = null;
                    foreach (StraddleMode mode in modes)
                    {
                        // Each mode writes to its own report, which is merged into the main report
                        // only when the mode succeeds, so failed modes leave no counts behind.
                        WallSplitReport attempt = new WallSplitReport();
                        FailureCollector collector = new FailureCollector();
                        bool applied = false;
                        bool wallGone = false;
                        TransactionStatus status = TransactionStatus.Uninitialized;
                        // The inner transaction alone cannot undo committed work. The attempt
                        // group lets a committed but unacceptable result be rolled back before the
                        // next mode is tried.
                        using (TransactionGroup attemptGroup = new TransactionGroup(document, StringTable.ahM()))
                        {
                            attemptGroup.Start();
                            using (Transaction transaction = new Transaction(document, StringTable.ahM()))
                            {
                                transaction.Start();
                                FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                                options.SetFailuresPreprocessor(collector);
                                options.SetClearAfterRollback(true);
                                transaction.SetFailureHandlingOptions(options);
                                // The wall is fetched again by id because the Wall object from the
                                // input list may no longer refer to a live element. If it is gone,
                                // all remaining modes for this wall are skipped.
                                Wall currentWall = document.GetElement(wallId) as Wall;
                                if (currentWall == null)
                                {
                                    try { transaction.RollBack(); } catch { }
                                    wallGone = true;
                                }
                                else
                                {
                                    try
                                    {
                                        // A plain split uses the cut-adjusted segments, while
                                        // straddle modes use the raw sampled segments.
                                        applied = mode == StraddleMode.None
                                            ? ApplySplit(document, currentWall, merged, baseZ, levels, cutsMoved, cutsDropped, segments, inserts, curve, attempt)
                                            : ApplyStraddle(document, currentWall, segments, baseZ, levels, mode, attempt);
                                    }
                                    catch (Exception ex)
                                    {
                                        applied = false;
                                        // Only the first exception message is kept, so deeper
                                        // failures do not overwrite the root cause.
                                        if (attempt.FirstError.Length == 0) attempt.FirstError = ErrorMessages.SummarizeException(ex);
                                    }
                                    if (!applied)
                                    {
                                        try { transaction.RollBack(); } catch { }
                                    }
                                    else
                                    {
                                        // Commit can return a status other than Committed when
                                        // FailureCollector requests rollback because of errors;
                                        // that case is checked below.
                                        status = transaction.Commit();
                                    }
                                }
                            }
                            // A vanished wall ends the mode loop with usedSegments still null, so
                            // the wall is reported as refused.
                            if (wallGone)
                            {
                                try { attemptGroup.RollBack(); } catch { }
                                failures.Add(StringTable.ahm());
                                break;
                            }
                            if (!applied)
                            {
                                try { attemptGroup.RollBack(); } catch { }
                                failures.Add(DescribeMode(mode) + StringTable.D() + DescribeFailure(attempt));
                                continue;
                            }
                            if (status != TransactionStatus.Committed)
                            {
                                try { attemptGroup.RollBack(); } catch { }
                                failures.Add(DescribeMode(mode) + StringTable.ahN() + (collector.Errors.Count > 0 ? StringTable.StringAt696() + collector.Errors[0] + StringTable.StringAt697() : StringTable.cv()));
                                continue;
                            }
                            // A committed result is also rejected when any created piece no longer
                            // resolves to a valid element after commit, because Revit's failure
                            // handling may have removed it.
                            int lostPieces = 0;
                            foreach (ElementId createdId in attempt.CreatedIds)
                            {
                                Element created = null;
                                try { created = document.GetElement(createdId); } catch { created = null; }
                                if (created == null || !created.IsValidObject) lostPieces++;
                            }
                            if (lostPieces > 0)
                            {
                                try { attemptGroup.RollBack(); } catch { }
                                failures.Add(DescribeMode(mode) + StringTable.ahn() + lostPieces.ToString() + StringTable.ahO());
                                continue;
                            }
                            // Assimilate folds this attempt into the outer group, so the whole run
                            // becomes a single undo entry.
                            attemptGroup.Assimilate();
                        }
                        // Warnings that FailureCollector deleted during commit are copied into the
                        // attempt report without duplicates.
                        foreach (string warning in collector.Warnings)
                        {
                            if (!attempt.Warnings.Contains(warning)) attempt.Warnings.Add(warning);
                        }
                        // Reaching the plain split after straddle modes means those modes failed.
                        // Their failures are listed in a note, and StraddleFellBack is counted
                        // only if the fallback actually split or raised the wall.
                        if (mode == StraddleMode.None && tryStraddle)
                        {
                            if (attempt.WallsSplit > 0 || attempt.WallsRaisedInPlace > 0)
                            {
                                attempt.StraddleFellBack++;
                                attempt.Note(StringTable.aho() + ElementSelection.ToIdText(wallId) + StringTable.ahP() + string.Join(StringTable.GetString2631(), failures) + StringTable.ahp());
                            }
                            else
                            {
                                attempt.Note(StringTable.aho() + ElementSelection.ToIdText(wallId) + StringTable.ahQ() + string.Join(StringTable.GetString2631(), failures) + StringTable.ahq() + DescribeFailure(attempt) + StringTable.StringAt434());
                            }
                        }
                        report.Merge(attempt);
                        // Records which segment list was applied so that the summary below
                        // describes the geometry actually used.
                        usedSegments = mode == StraddleMode.None ? merged : segments;
                        break;
                    }
                    // A null value here means every mode failed or the wall vanished.
                    if (usedSegments == null)
                    {
                        report.RefusedCreate++;
                        report.RefusedIds.Add(wallId);
                        report.Note(StringTable.aho() + ElementSelection.ToIdText(wallId) + StringTable.ahR() + string.Join(StringTable.GetString2631(), failures) + StringTable.ahr());
                    }
                    else if (walls.Count <= 5)
                    {
                        // The per-segment summary is built only for small selections of five walls
                        // or fewer. It casts one extra ray at each segment's midpoint to name the
                        // element that set the top; any exception is swallowed because the note is
                        // informational only.
                        try { double length = curve.Length; StringBuilder summary = new StringBuilder(); summary.Append("Mur " + ElementSelection.ToIdText(wallId) + ": "); for (int i = 0; i < usedSegments.Count; i++) { CurveSegment segment = usedSegments[i]; double hitZ; XYZ midPoint = curve.Evaluate((segment.Start + segment.End) * 0.5, true); string hit = DescribeHit(document, intersector, source, categoryIds, midPoint, baseZ, out hitZ); if (i > 0) summary.Append(", "); summary.Append(FormatLength(segment.Start * length)).Append('-').Append(FormatLength(segment.End * length)).Append(" m: ").Append(hit.Length > 0 ? hit : "rien").Append(" top " + FormatLength(segment.Value - baseZ) + " m"); } summary.Append('.'); report.Note(summary.ToString()); } catch { }
                    }
                }
                // The status is checked here because Assimilate may fail to commit even when every
                // per-wall attempt succeeded.
                if (group.Assimilate() != TransactionStatus.Committed) report.RolledBack = true;
            }
            // The scan view is deleted after the outer group closes, in its own transaction, so
            // its removal is not part of the split undo entry.
            DeleteScanView(document, scanView, ownsView);
            // One summary note is added whenever any wall found no target above, giving the count
            // of such walls.
            if (report.NoTargetAbove > 0) report.Note("A " + (choices.AttachTarget.Label.ToLowerInvariant()) + " retenu au-dessus de " + (source.IsHost ? "ce modele" : source.Label) + " sous le trace de " + report.NoTargetAbove.ToString() + " mur(s): voir 'mur audela' ci-dessus. Si pourtant visible, verifie le decochage/la coupe de visibilite de la categorie dans chaque vue 3D de l'arbre Navigator.");
            return report;
        }

        /// <summary>
        /// Handles three cases in order. A single segment spanning almost the whole wall (starting
        /// before 0.01 and ending after 0.99) raises the wall in place. A wall with a non-family
        /// insert is raised to the lowest segment top; for example, tops of 10.0 and 9.0 give 9.0.
        /// Any other wall is split into pieces. Both raise paths return true even when the top
        /// change is refused, so that refusal is counted while the transaction still commits.
        /// </summary>
        private static bool ApplySplit(Document document, Wall wall, List<CurveSegment> segments, double baseZ, IList<Level> levels, int cutsMoved, int cutsDropped, List<CurveSegment> rawSegments, List<WallSplitter2.InsertSpan> inserts, Curve curve, WallSplitReport report)
        {
            report.CutsMovedOffDoors += cutsMoved;
            report.CutsDroppedForDoors += cutsDropped;
            if (cutsDropped > 0) NoteDoorCuts(report, wall, curve, rawSegments, inserts);
            if (segments.Count == 1 && segments[0].Start < 0.01 && segments[0].End > 0.99) { if (WallSplitter2.SetWallLevelAndHeight(wall, levels, segments[0].Value, segments[0].Value - baseZ)) { report.WallsRaisedInPlace++; report.TopsConstrained++; } else { report.TopRefused++; report.RefusedIds.Add(wall.Id); } return true; }
            if (WallSplitter2.TryGetNonFamilyInsertName(wall, out string insertName)) { double lowestTop = segments[0].Value; foreach (CurveSegment segment in segments) if (segment.Value < lowestTop) lowestTop = segment.Value; if (WallSplitter2.SetWallLevelAndHeight(wall, levels, lowestTop, lowestTop - baseZ)) { report.WallsRaisedInPlace++; report.TopsConstrained++; report.Note("Mur " + ElementSelection.ToIdText(wall.Id) + " (" + insertName + "): pas decoupe (ce serait impossible), mais au-dessus de chaque cote tenu il est remonte / sa base constituee pour emmancher l'une ou l'autre."); } else { report.TopRefused++; report.RefusedIds.Add(wall.Id); } return true; }
            WallSplitter2.SplitWall(document, wall, BuildPieces(segments, baseZ), report, levels, null);
            return true;
        }

        /// <summary>
        /// Success requires SplitWall to return at least one created element; a null or empty
        /// result makes the caller roll back and try the next mode.
        /// </summary>
        private static bool ApplyStraddle(Document document, Wall wall, List<CurveSegment> segments, double baseZ, IList<Level> levels, StraddleMode mode, WallSplitReport report)
        {
            List<ElementId> created = WallSplitter2.SplitWall(document, wall, BuildPieces(segments, baseZ), report, levels, new WallSplitOptions { Straddle = mode });
            return created != null && created.Count > 0;
        }

        /// <summary>
        /// Each segment becomes one piece with height equal to top minus baseZ. Segments whose
        /// height is 1 mm or less are skipped, so for example a top only 0.002 ft above base
        /// produces no piece.
        /// </summary>
        private static List<WallPieceSpec> BuildPieces(List<CurveSegment> segments, double baseZ)
        {
            List<WallPieceSpec> pieces = new List<WallPieceSpec>();
            foreach (CurveSegment segment in segments) { double height = segment.Value - baseZ; if (height <= Geometry2D.MmToFeet(1.0)) continue; pieces.Add(new WallPieceSpec { T0 = segment.Start, T1 = segment.End, UnconnectedHeight = height, TopZ = segment.Value }); }
            return pieces;
        }

        private static string DescribeMode(StraddleMode mode)
        {
            switch (mode) { case StraddleMode.Overhang: return "arret prolonge (depasse l'autre dalle)"; case StraddleMode.ExtendJoin: return "cote court prolonge"; default: return "une seule coupe"; }
        }

        /// <summary>
        /// Returns the first reason in a fixed order: the stored exception text first, then each
        /// refusal counter. "?" is returned when nothing was recorded.
        /// </summary>
        private static string DescribeFailure(WallSplitReport report)
        {
            if (report.FirstError.Length > 0) return report.FirstError;
            if (report.RefusedInsertInCut > 0) return "Insert dans la zone coupee";
            if (report.RefusedInsertFailed > 0) return "Insert refuse";
            if (report.RefusedOtherInsert > 0) return "Autre insert hors zone";
            if (report.RefusedCreate > 0) return "Creation piece refusee";
            if (report.RefusedDelete > 0) return "Suppression mur refusee";
            if (report.RefusedInGroup > 0) return "Mur dans un groupe";
            if (report.RefusedPinned > 0) return "Mur epingle";
            if (report.RefusedStacked > 0) return "Mur superpose";
            return "?";
        }

        /// <summary>
        /// Writes a diagnostic note with the wall length, the cut positions (each segment end
        /// except the last), and each insert with its span or a not-found marker. Any exception is
        /// swallowed.
        /// </summary>
        private static void NoteDoorCuts(WallSplitReport report, Wall wall, Curve curve, List<CurveSegment> segments, List<WallSplitter2.InsertSpan> inserts)
        {
            try { double length = curve.Length; System.Text.StringBuilder text = new System.Text.StringBuilder(); text.Append("Mur " + ElementSelection.ToIdText(wall.Id) + ": l=" + FormatLength(length) + " porte="); if (segments.Count < 2) text.Append("(tout)"); for (int i = 0; i < segments.Count - 1; i++) { if (i > 0) text.Append(" / "); text.Append(FormatLength(segments[i].End * length)); } text.Append(" serre=["); if (inserts.Count == 0) text.Append("RIEN (mur plein)"); for (int j = 0; j < inserts.Count; j++) { WallSplitter2.InsertSpan insert = inserts[j]; if (j > 0) text.Append(" + "); text.Append(insert.Label).Append(insert.HostedOnWall ? "(questionnable)" : "(sur)"); if (!insert.Found) text.Append(" sur le chemin n'a pas trouve le mur a l'axe"); else text.Append(FormatLength(insert.StartParameter * length)).Append("..").Append(FormatLength(insert.EndParameter * length)); } text.Append('.'); report.Note(text.ToString()); } catch { }
        }

        /// <summary>
        /// Divides the feet value by the size of one millimetre in feet, then formats the result
        /// with a format string taken from StringTable.
        /// </summary>
        private static string FormatLength(double value)
        {
            return (value / Geometry2D.MmToFeet(1.0)).ToString(StringTable.StringAt659()) + " m";
        }

        /// <summary>
        /// Ray casting needs a 3D view in which the targets are visible. The view is therefore
        /// created with no template, fine detail and the section box off, and with the target
        /// categories unhidden. For a link source, the link category and the link instance are
        /// unhidden as well. Each setting is attempted separately, so one failure does not stop the
        /// rest. The random name suffix avoids clashing with existing view names.
        /// </summary>
        internal static View3D CreateScanView(Document document, IList<BuiltInCategory> categories, ModelSourceChoice source, out string error)
        {
            error = StringTable.cv();
            View3D view = null;
            ViewFamilyType viewType = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(type => type.ViewFamily == ViewFamily.ThreeDimensional);
            if (viewType == null) { error = "Aucun type de vue 3D disponible."; return null; }
            using (Transaction transaction = new Transaction(document, "GROW"))
            {
                transaction.Start();
                try { view = View3D.CreateIsometric(document, viewType.Id); }
                catch { view = null; }
                if (view != null)
                {
                    try { view.Name = "GROW " + System.Guid.NewGuid().ToString("N").Substring(0, 6); } catch { }
                    try { view.ViewTemplateId = ElementId.InvalidElementId; } catch { }
                    try { view.DetailLevel = ViewDetailLevel.Fine; } catch { }
                    try { view.IsSectionBoxActive = false; } catch { }
                    if (categories != null)
                    {
                        foreach (BuiltInCategory category in categories)
                        {
                            try { ElementId categoryId = new ElementId(category); if (view.CanCategoryBeHidden(categoryId)) view.SetCategoryHidden(categoryId, false); } catch { }
                        }
                    }
                    if (source != null && !source.IsHost)
                    {
                        try { ElementId linksId = new ElementId(BuiltInCategory.OST_RvtLinks); if (view.CanCategoryBeHidden(linksId)) view.SetCategoryHidden(linksId, false); } catch { }
                        try { view.UnhideElements(new List<ElementId> { source.LinkInstanceId }); } catch { }
                    }
                }
                transaction.Commit();
            }
            if (view == null) error = "Vue 3D temporaire impossible.";
            return view;
        }
        /// <summary>
        /// Removal is best effort, and every failure is swallowed so that cleanup never hides the
        /// split results.
        /// </summary>
        internal static void DeleteScanView(Document document, View3D view, bool ownsView)
        {
            if (!ownsView || view == null) return;
            try { using (Transaction transaction = new Transaction(document, "GROW cleanup")) { transaction.Start(); try { document.Delete(view.Id); } catch { } transaction.Commit(); } } catch { }
        }

        /// <summary>
        /// Applies the same hit filtering as MeasureHitHeight, but also returns a category and
        /// element name for the lowest qualifying hit. That elevation is reported through hitZ,
        /// which stays NaN when nothing qualifies.
        /// </summary>
        private static string DescribeHit(Document document, ReferenceIntersector intersector, ModelSourceChoice source, HashSet<long> categoryIds, XYZ point, double baseZ, out double hitZ)
        {
            hitZ = double.NaN;
            // The origin starts 0.02 ft above the wall base so that faces lying exactly at base
            // level are not the first hit.
            XYZ origin = new XYZ(point.X, point.Y, baseZ + 0.02);
            IList<ReferenceWithContext> hits;
            try { hits = intersector.Find(origin, XYZ.BasisZ); }
            catch { return StringTable.cv(); }
            if (hits == null || hits.Count == 0) return StringTable.cv();
            string description = StringTable.cv();
            foreach (ReferenceWithContext hit in hits)
            {
                if (hit == null) continue;
                Reference reference;
                try { reference = hit.GetReference(); } catch { continue; }
                if (reference == null) continue;
                Element element = null;
                try
                {
                    // For the host model, references that point into links are skipped. For a
                    // link, only references on the chosen instance are kept, and those are
                    // resolved inside the link document.
                    if (source.IsHost) { if (reference.LinkedElementId != null && reference.LinkedElementId != ElementId.InvalidElementId) continue; element = document.GetElement(reference.ElementId); }
                    else { if (reference.ElementId != source.LinkInstanceId) continue; if (source.LinkDocument == null) continue; element = source.LinkDocument.GetElement(reference.LinkedElementId); }
                }
                catch { element = null; }
                if (element == null || element.Category == null || !categoryIds.Contains(ElementSelection.ToIdValue(element.Category.Id))) continue;
                double z = origin.Z + hit.Proximity;
                // Hits at or within 0.001 ft above the base are ignored as surfaces the wall
                // stands on.
                if (z <= baseZ + 0.001) continue;
                if (!(double.IsNaN(hitZ) || z < hitZ)) continue;
                hitZ = z;
                string categoryName = StringTable.cv();
                string elementName = StringTable.cv();
                try { categoryName = element.Category.Name; }
                catch { }
                try { elementName = element.Name; }
                catch { }
                description = (categoryName.Length > 0 ? categoryName : "Element") + (elementName.Length > 0 ? ": " + elementName : "");
            }
            return description;
        }

        /// <summary>
        /// Returns the lowest qualifying face elevation above the point, or NaN when there is none
        /// or the ray cast throws. For example, with baseZ 10.0 the origin is at 10.02, and a hit
        /// at proximity 8.0 gives 18.02.
        /// </summary>
        internal static double MeasureHitHeight(Document document, ReferenceIntersector intersector, ModelSourceChoice source, HashSet<long> categoryIds, XYZ point, double baseZ)
        {
            XYZ origin = new XYZ(point.X, point.Y, baseZ + 0.02);
            IList<ReferenceWithContext> hits;
            try { hits = intersector.Find(origin, XYZ.BasisZ); }
            catch { return double.NaN; }
            if (hits == null || hits.Count == 0) return double.NaN;
            double lowest = double.NaN;
            foreach (ReferenceWithContext hit in hits)
            {
                if (hit == null) continue;
                Reference reference;
                try { reference = hit.GetReference(); } catch { continue; }
                if (reference == null) continue;
                Element element = null;
                try
                {
                    if (source.IsHost) { if (reference.LinkedElementId != null && reference.LinkedElementId != ElementId.InvalidElementId) continue; element = document.GetElement(reference.ElementId); }
                    else { if (reference.ElementId != source.LinkInstanceId) continue; if (source.LinkDocument == null) continue; element = source.LinkDocument.GetElement(reference.LinkedElementId); }
                }
                catch { element = null; }
                if (element == null || element.Category == null || !categoryIds.Contains(ElementSelection.ToIdValue(element.Category.Id))) continue;
                double z = origin.Z + hit.Proximity;
                if (z <= baseZ + 0.001) continue;
                if (double.IsNaN(lowest) || z < lowest) lowest = z;
            }
            return lowest;
        }

        /// <summary>
        /// Computes the base level's project elevation plus the base offset. If reading a parameter
        /// throws, whatever was already summed is kept, and the result is 0 when neither parameter
        /// is available.
        /// </summary>
        private static double GetWallBaseElevation(Document document, Wall wall)
        {
            double elevation = 0.0;
            try
            {
                Parameter baseLevelParameter = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                Level baseLevel = baseLevelParameter != null ? document.GetElement(baseLevelParameter.AsElementId()) as Level : null;
                if (baseLevel != null) elevation = baseLevel.ProjectElevation;
                Parameter baseOffsetParameter = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                if (baseOffsetParameter != null) elevation += baseOffsetParameter.AsDouble();
            }
            catch { }
            return elevation;
        }

        /// <summary>
        /// One instance is attached to each attempt's transaction. Warnings are recorded and
        /// deleted so they do not stop the commit. Any error makes the commit roll back, and its
        /// text is kept for the failure note. Duplicate descriptions are stored once.
        /// </summary>
        internal sealed class FailureCollector : IFailuresPreprocessor
        {
            public readonly List<string> Warnings = new List<string>();
            public readonly List<string> Errors = new List<string>();
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                bool hasErrors = false;
                foreach (FailureMessageAccessor message in failuresAccessor.GetFailureMessages())
                {
                    string description;
                    try { description = message.GetDescriptionText(); }
                    catch { description = StringTable.GetCachedString4559(); }
                    if (message.GetSeverity() == FailureSeverity.Warning) { if (!this.Warnings.Contains(description)) this.Warnings.Add(description); failuresAccessor.DeleteWarning(message); continue; }
                    if (!this.Errors.Contains(description)) this.Errors.Add(description);
                    hasErrors = true;
                }
                return hasErrors ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }
    }
}
