/*
 * Builds Revit walls from imported CAD wall rows inside one transaction group, then joins walls
 * that meet end to end and can lay floors over closed wall outlines. BuildWalls drives the work:
 * it may first plan and create levels from the row elevations, then places each included row
 * either between its nearest planned levels or on one base level with offsets, optionally lowering
 * it by a foundation depth and adding a wall foundation. Each created wall id is written back into
 * the row's CreatedIdValues, which the joining and floor steps later read to find the walls.
 * Outcomes are tallied in CadImportSummary counters, and failure texts gathered during commit are
 * appended to the summary's messages.
 */
namespace CadWallImport;

using System.Linq;
using Alignment;
using App.Resources;
using ElementPlacement;
using PELBEZA.Models;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

/// <summary>
/// Creates walls from CAD wall rows, optionally with generated levels, wall foundations and floors.
/// </summary>
public static class CadWallBuilder
{
    /// <summary>
    /// Returns a summary whose counters record each outcome. With a null document, null or empty
    /// rows, or Offsets mode without a resolvable base level, it returns an untouched summary and
    /// changes nothing. All edits share one transaction, so a failed commit discards the work
    /// together and clears the element ids, several counters and the rows' stored ids.
    /// </summary>
    public static CadImportSummary BuildWalls(Document doc, System.Collections.Generic.IList<CadWallRow> rows,
                         ElementId wallTypeId, ElementId baseLevelId,
                         bool structural, WallElevationMode elevationMode,
                         string levelPrefix, double levelSpacing,
                         bool addFoundations = false, double foundationDepth = 0.0,
                         ElementId foundationTypeId = null,
                         bool createFloors = false, ElementId floorTypeId = null)
    {
        // A missing or invalid foundation type turns foundations off by zeroing the depth, so
        // walls are not extended downward for a foundation that cannot be created.
        if (foundationTypeId == null) foundationTypeId = ElementId.InvalidElementId;
        if (!addFoundations || foundationTypeId == ElementId.InvalidElementId) foundationDepth = 0.0;
        // Floors are disabled unless a valid floor type is given.
        if (floorTypeId == null) floorTypeId = ElementId.InvalidElementId;
        if (floorTypeId == ElementId.InvalidElementId) createFloors = false;

        CadImportSummary result = new CadImportSummary();
        if (doc == null || rows == null || rows.Count == 0) return result;

        Autodesk.Revit.DB.Level baseLevel = doc.GetElement(baseLevelId) as Autodesk.Revit.DB.Level;
        // Offsets mode measures every wall from the base level, so it cannot proceed without one;
        // CreateLevels mode can, with the base elevation left at zero.
        if (baseLevel == null && elevationMode == WallElevationMode.Offsets) return result;

        double baseLevelElev = 0.0;
        if (baseLevel != null)
        {
            // This elevation becomes the z of wall curves on the base level and the reference for
            // floor offsets; if it cannot be read, zero is used.
            try { baseLevelElev = baseLevel.ProjectElevation; }
            catch { baseLevelElev = 0.0; }
        }

        // Its messages are copied into the summary on both the success and the failure path.
        FailureMessageCollector collector = new FailureMessageCollector();

        // The group wraps the single transaction so a failed commit can roll the group back, while
        // a successful one is merged into one undo step by Assimilate.
        using (TransactionGroup tg = new TransactionGroup(doc, StringTable.CachedString740()))
        {
            tg.Start();

            using (Transaction trans = new Transaction(doc, StringTable.CachedString740()))
            {
                trans.Start();

                FailureHandlingOptions fho = trans.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(collector);
                // With the collector attached, commit-time warnings are deleted and resolvable
                // errors resolved by it, each text being recorded; pending failures are cleared if
                // the transaction rolls back.
                fho.SetClearAfterRollback(true);
                trans.SetFailureHandlingOptions(fho);

                // Both are filled only in CreateLevels mode; the base-level path never reads them.
                System.Collections.Generic.Dictionary<PlanLevel, ElementId> levelByMmIndex = null;
                LevelSet levelPlan = null;

                if (elevationMode == WallElevationMode.CreateLevels)
                {
                    // The level plan takes the bottom and top of every non-blocked row, including
                    // rows not marked Include, so the planned elevations do not depend on which
                    // rows are selected.
                    System.Collections.Generic.List<double> allElevsFt = new System.Collections.Generic.List<double>();
                    foreach (CadWallRow row in rows)
                    {
                        if (row == null || row.Tone == CadRowTone.Blocked) continue;
                        allElevsFt.Add(row.BottomFeet);
                        allElevsFt.Add(row.TopFeet);
                    }

                    levelPlan = LevelFactory.CreateLevelSet(doc, allElevsFt, levelPrefix, LevelFactory.DefaultTolerance, levelSpacing);

                    // Collects the planned levels that included rows snap to within the default
                    // tolerance; this set is passed to CreateMissingLevels together with the full
                    // plan.
                    System.Collections.Generic.HashSet<PlanLevel> included = new System.Collections.Generic.HashSet<PlanLevel>();
                    foreach (CadWallRow row in rows)
                    {
                        if (row == null || !row.Include) continue;
                        PlanLevel bottomLevel = levelPlan.FindNearest(row.BottomFeet, LevelFactory.DefaultTolerance);
                        PlanLevel topLevel = levelPlan.FindNearest(row.TopFeet, LevelFactory.DefaultTolerance);
                        if (bottomLevel != null) included.Add(bottomLevel);
                        if (topLevel != null) included.Add(topLevel);
                    }

                    int created;
                    levelByMmIndex = LevelFactory.CreateMissingLevels(doc, levelPlan, result.Messages, included, out created);
                    // ErrorCount receives the number of levels created, WarningCount the used
                    // levels for which IsUnlinked is false, and FatalCount the unlinked planned
                    // levels that no included row uses.
                    result.ErrorCount = created;
                    result.WarningCount = included.Count(delegate(PlanLevel x) { return !x.IsUnlinked(); });
                    result.FatalCount = levelPlan.Levels.Count(delegate(PlanLevel x) { return x.IsUnlinked() && !included.Contains(x); });
                }

                // Rows are placed in input order; null or excluded rows are skipped without being
                // counted.
                foreach (CadWallRow row in rows)
                {
                    if (row == null || !row.Include) continue;

                    if (elevationMode == WallElevationMode.CreateLevels)
                        CreateWallOnLevels(doc, row, wallTypeId, levelPlan, levelByMmIndex, structural, result, addFoundations, foundationDepth, foundationTypeId);
                    else
                        CreateWallOnBaseLevel(doc, row, wallTypeId, baseLevelId, baseLevelElev, structural, result, addFoundations, foundationDepth, foundationTypeId);
                }

                // Regenerating first gives the new walls current geometry before the join step
                // reads and joins them.
                doc.Regenerate();
                // Joining reads the wall ids just stored in each row's CreatedIdValues, so it must
                // run after every row has been placed.
                JoinConnectedWalls(doc, rows, result);

                if (createFloors)
                {
                    CreateFloors(doc, rows, elevationMode, baseLevelId, baseLevelElev,
                                   levelPlan, levelByMmIndex, floorTypeId, result);
                }

                // If the commit does not end as Committed, IsEmpty is set, the listed counters,
                // element ids and every row's CreatedIdValues are cleared so no rolled-back wall
                // is reported, and the collected messages still explain the outcome.
                TransactionStatus status = trans.Commit();
                if (status != TransactionStatus.Committed)
                {
                    result.IsEmpty = true;
                    result.LinkIndex = 0;
                    result.FaceCount = 0;
                    result.FaceHoleCount = 0;
                    result.FaceSkipCount = 0;
                    result.MeshCount = 0;
                    result.MeshHoleCount = 0;
                    result.MeshSkipCount = 0;
                    result.ElementIds.Clear();
                    foreach (CadWallRow row in rows) if (row != null) row.CreatedIdValues.Clear();
                    // Rollback errors are swallowed so the messages can still be returned.
                    try { tg.RollBack(); } catch { }
                    foreach (string s in collector.Messages) result.Messages.Add(s);
                    return result;
                }
            }

            // Assimilate merges the group's transaction into a single undo entry.
            tg.Assimilate();
        }

        // On success the commit-time texts follow any messages added during level creation.
        foreach (string s in collector.Messages) result.Messages.Add(s);
        return result;
    }

    /// <summary>
    /// Records each failure text once: warnings are stored as they are and deleted, errors are
    /// stored behind a table-string prefix and resolved when they offer resolutions. Returning
    /// Continue lets the commit carry on with whatever remains.
    /// </summary>
    private sealed class FailureMessageCollector : Autodesk.Revit.DB.IFailuresPreprocessor
    {
        public readonly System.Collections.Generic.List<string> Messages = new System.Collections.Generic.List<string>();

        public Autodesk.Revit.DB.FailureProcessingResult PreprocessFailures(Autodesk.Revit.DB.FailuresAccessor failuresAccessor)
        {
            foreach (Autodesk.Revit.DB.FailureMessageAccessor fma in failuresAccessor.GetFailureMessages())
            {
                string desc;
                // If the description cannot be read, a fixed table string is recorded instead, so
                // every failure still yields an entry.
                try { desc = fma.GetDescriptionText(); }
                catch { desc = StringTable.GetCachedString4418(); }

                if (fma.GetSeverity() == Autodesk.Revit.DB.FailureSeverity.Warning)
                {
                    // The Contains check keeps each text once even when the same warning repeats
                    // across many walls.
                    if (!Messages.Contains(desc)) Messages.Add(desc);
                    failuresAccessor.DeleteWarning(fma);
                }
                else
                {
                    if (!Messages.Contains(StringTable.GetCachedString4419() + desc)) Messages.Add(StringTable.GetCachedString4419() + desc);
                    try
                    {
                        // A failing resolution attempt is ignored; errors without resolutions are
                        // left as they are.
                        if (fma.HasResolutions()) failuresAccessor.ResolveFailure(fma);
                    }
                    catch { }
                }
            }

            return Autodesk.Revit.DB.FailureProcessingResult.Continue;
        }
    }

    /// <summary>
    /// Creates the wall on the level nearest the row bottom with an unconnected height, then
    /// switches its top constraint to the level nearest the row top with zero top offset. Rows
    /// whose planned levels cannot be found, were not created, or do not resolve to a Level element
    /// are counted in PolyLineCount and skipped.
    /// </summary>
    private static void CreateWallOnLevels(Document doc, CadWallRow row, ElementId wallTypeId,
                                               LevelSet levelSet,
                                               System.Collections.Generic.Dictionary<PlanLevel, ElementId> levelIds,
                                               bool structural, CadImportSummary summary,
                                               bool addFoundation, double foundationDepth, ElementId foundationTypeId)
    {
        if (levelSet == null || levelIds == null)
        {
            summary.PolyLineCount++;
            return;
        }

        PlanLevel bottomLevel = levelSet.FindNearest(row.BottomFeet, LevelFactory.DefaultTolerance);
        PlanLevel topLevel = levelSet.FindNearest(row.TopFeet, LevelFactory.DefaultTolerance);
        ElementId bLevelId, tLevelId;
        if (bottomLevel == null || topLevel == null
            || !levelIds.TryGetValue(bottomLevel, out bLevelId)
            || !levelIds.TryGetValue(topLevel, out tLevelId))
        {
            summary.PolyLineCount++;
            return;
        }

        Autodesk.Revit.DB.Level baseLvl = doc.GetElement(bLevelId) as Autodesk.Revit.DB.Level;
        if (baseLvl == null)
        {
            summary.PolyLineCount++;
            return;
        }

        double baseElev;
        // If the level elevation cannot be read, the row's own bottom is used, which that level
        // was snapped to within tolerance.
        try { baseElev = baseLvl.ProjectElevation; }
        catch { baseElev = row.BottomFeet; }

        // Height and base offset are widened by the foundation depth so the wall reaches below the
        // level: a 10 ft row with a 0.5 ft depth gives a 10.5 ft wall starting 0.5 ft below the
        // base level, while a zero depth leaves the row unchanged.
        Autodesk.Revit.DB.Wall wall = CreateWall(doc, row, wallTypeId, bLevelId, baseElev,
                                                                 row.HeightFeet + foundationDepth, -foundationDepth, structural, summary);
        if (wall == null) return;

        if (addFoundation) AddFoundation(doc, wall, foundationTypeId, summary);

        // WALL_HEIGHT_TYPE is the wall's top constraint. If it cannot be set, the wall keeps its
        // unconnected height and SkippedPolyLineCount records this, but the wall is still
        // recorded.
        Parameter topLevelParam = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
        bool setOk = false;
        if (topLevelParam != null && topLevelParam.IsReadOnly == false)
        {
            try { setOk = topLevelParam.Set(tLevelId); }
            catch { setOk = false; }
        }
        if (!setOk)
        {
            summary.SkippedPolyLineCount++;
        }
        else
        {
            // The top offset is cleared only after the top level has been set, so the top lands on
            // that level; a failure here is ignored.
            Parameter topOffsetParam = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
            if (topOffsetParam != null && topOffsetParam.IsReadOnly == false)
            {
                try { topOffsetParam.Set(0.0); }
                catch { }
            }
        }

        RecordWall(wall, row, summary);
    }

    /// <summary>
    /// Places the wall on the chosen base level, lowering the row's base offset and raising its
    /// height by the foundation depth so the top stays where the row puts it. For example, offset
    /// 0.5 ft, height 8 ft and depth 1 ft give offset -0.5 ft and height 9 ft, with the top still
    /// 8.5 ft above the level.
    /// </summary>
    private static void CreateWallOnBaseLevel(Document doc, CadWallRow row, ElementId wallTypeId,
                                               ElementId baseLevelId, double baseElevation,
                                               bool structural, CadImportSummary summary,
                                               bool addFoundation, double foundationDepth, ElementId foundationTypeId)
    {
        Autodesk.Revit.DB.Wall wall = CreateWall(doc, row, wallTypeId, baseLevelId, baseElevation,
                                                                  row.HeightFeet + foundationDepth,
                                                                  row.BaseOffsetFeet - foundationDepth,
                                                                  structural, summary);
        if (wall == null) return;

        if (addFoundation) AddFoundation(doc, wall, foundationTypeId, summary);

        RecordWall(wall, row, summary);
    }

    /// <summary>
    /// A created foundation counts in SolidCount, while a null result or an exception counts in
    /// SolidHoleCount; an invalid type does nothing.
    /// </summary>
    private static void AddFoundation(Document doc, Autodesk.Revit.DB.Wall wall,
                                             ElementId foundationTypeId, CadImportSummary summary)
    {
        if (foundationTypeId == null || foundationTypeId == ElementId.InvalidElementId) return;
        try
        {
            Autodesk.Revit.DB.WallFoundation wf = Autodesk.Revit.DB.WallFoundation.Create(doc, foundationTypeId, wall.Id);
            if (wf != null) summary.SolidCount++;
            else summary.SolidHoleCount++;
        }
        catch { summary.SolidHoleCount++; }
    }

    /// <summary>
    /// Builds the row's location curve at the given elevation and creates the wall, or returns null
    /// after raising one counter: LineCount for a too-low height, ArcCount for a too-short row,
    /// SkippedArcCount for curve failures and UnknownLayerCount for creation failures.
    /// </summary>
    private static Autodesk.Revit.DB.Wall CreateWall(Document doc, CadWallRow row,
                                                            ElementId wallTypeId, ElementId levelId, double elevation,
                                                            double height, double baseOffset,
                                                            bool structural, CadImportSummary summary)
    {
        // The height test uses <= and the length test uses <, so a height exactly at the threshold
        // is rejected but a length exactly at it is kept.
        if (height <= Geometry2D.FiftyMillimetersInFeet)        { summary.LineCount++; return null; }
        if (row.LengthFeet < Geometry2D.FiftyMillimetersInFeet) { summary.ArcCount++; return null; }

        Autodesk.Revit.DB.Curve curve;
        Autodesk.Revit.DB.Wall wall;
        try
        {
            Autodesk.Revit.DB.XYZ p0 = new Autodesk.Revit.DB.XYZ(row.AX, row.AY, elevation);
            Autodesk.Revit.DB.XYZ p1 = new Autodesk.Revit.DB.XYZ(row.BX, row.BY, elevation);

            if (row.IsArc)
            {
                Autodesk.Revit.DB.XYZ mid = new Autodesk.Revit.DB.XYZ(row.MidX, row.MidY, elevation);
                // Arc.Create takes both ends and a point on the arc. An arc longer than three
                // times the row length plus 50 mm is replaced by a straight line, e.g. a 2 ft row
                // gives a limit of about 6.16 ft; if the line fails too, the arc is kept.
                curve = Autodesk.Revit.DB.Arc.Create(p0, p1, mid);
                if (curve.Length > row.LengthFeet * 3.0 + Geometry2D.MmToFeet(50.0))
                {
                    try { curve = Autodesk.Revit.DB.Line.CreateBound(p0, p1); }
                    catch { }
                }
            }
            else
            {
                curve = Autodesk.Revit.DB.Line.CreateBound(p0, p1);
            }
        }
        catch { summary.SkippedArcCount++; return null; }

        // Curves shorter than Geometry2D.Tolerance are rejected before Wall.Create sees them.
        if (curve == null || curve.Length < Geometry2D.Tolerance) { summary.SkippedArcCount++; return null; }

        try
        {
            // The false argument leaves the wall unflipped; height and base offset are in feet
            // relative to the given level.
            wall = Autodesk.Revit.DB.Wall.Create(doc, curve, wallTypeId, levelId, height, baseOffset, false, structural);
        }
        catch (System.Exception ex)
        {
            summary.UnknownLayerCount++;
            // Only the first creation error's text is kept in LayerLabel; later failures only
            // raise the count.
            if (summary.LayerLabel.Length == 0) summary.LayerLabel = ErrorMessages.SummarizeException(ex);
            return null;
        }
        if (wall == null)
        {
            summary.UnknownLayerCount++;
            if (summary.LayerLabel.Length == 0) summary.LayerLabel = StringTable.CachedString741();
            return null;
        }

        // Automatic joins at both wall ends are turned off, so walls are joined only where
        // JoinConnectedWalls chooses; each call's failure is ignored separately.
        try { Autodesk.Revit.DB.WallUtils.DisallowWallJoinAtEnd(wall, 0); } catch { }
        try { Autodesk.Revit.DB.WallUtils.DisallowWallJoinAtEnd(wall, 1); } catch { }

        return wall;
    }

    /// <summary>
    /// Endpoints are bucketed by coordinates rounded to whole millimetres, and only nodes where
    /// exactly two walls meet are joined. Each node with three or more walls adds one to
    /// FaceSkipCount and is left unjoined; single-wall nodes are open ends. Joined or
    /// already-joined pairs count in FaceCount, and exceptions count in FaceHoleCount.
    /// </summary>
    private static void JoinConnectedWalls(Document doc, System.Collections.Generic.IList<CadWallRow> rows, CadImportSummary summary)
    {
        System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ElementId>> nodeNeighbors
            = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ElementId>>();

        foreach (CadWallRow row in rows)
        {
            if (row == null || row.CreatedIdValues.Count == 0) continue;
            // The first stored id is the wall created for this row; rows without one were not
            // built.
            long wallIdV = row.CreatedIdValues[0];
            ElementId wallId = ElementSelection.ToElementId(wallIdV);
            AddNodeWall(nodeNeighbors, row.AX, row.AY, wallId);
            AddNodeWall(nodeNeighbors, row.BX, row.BY, wallId);
        }

        foreach (System.Collections.Generic.List<ElementId> ids in nodeNeighbors.Values)
        {
            if (ids.Count != 2) { summary.FaceSkipCount += (ids.Count > 2 ? 1 : 0); continue; }
            Autodesk.Revit.DB.Wall w1 = doc.GetElement(ids[0]) as Autodesk.Revit.DB.Wall;
            Autodesk.Revit.DB.Wall w2 = doc.GetElement(ids[1]) as Autodesk.Revit.DB.Wall;
            if (w1 == null || w2 == null) continue;

            try
            {
                if (!Autodesk.Revit.DB.JoinGeometryUtils.AreElementsJoined(doc, w1, w2))
                    Autodesk.Revit.DB.JoinGeometryUtils.JoinGeometry(doc, w1, w2);
                summary.FaceCount++;
            }
            catch { summary.FaceHoleCount++; }
        }
    }

    private static void CreateFloors(Document doc, System.Collections.Generic.IList<CadWallRow> rows,
                                             WallElevationMode elevationMode,
                                             ElementId baseLevelId, double baseLevelElevation,
                                             LevelSet levelSet,
                                             System.Collections.Generic.Dictionary<PlanLevel, ElementId> levelIds,
                                             ElementId floorTypeId, CadImportSummary summary)
    {
        // Groups built rows by top elevation rounded to whole millimetres, so only walls that top
        // out at the same height can share a floor; tops of 9.8425 ft and 9.8426 ft both key to
        // 3000.
        System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<CadWallRow>> byElev
            = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<CadWallRow>>();
        foreach (CadWallRow row in rows)
        {
            if (row == null || row.CreatedIdValues.Count == 0) continue;
            long key = (long)System.Math.Round(row.TopFeet * 304.8);
            System.Collections.Generic.List<CadWallRow> list;
            if (!byElev.TryGetValue(key, out list))
            {
                list = new System.Collections.Generic.List<CadWallRow>();
                byElev[key] = list;
            }
            list.Add(row);
        }

        foreach (System.Collections.Generic.List<CadWallRow> group in byElev.Values)
        {
            // An outline needs at least three walls, so smaller groups are skipped.
            if (group.Count < 3) continue;
            System.Collections.Generic.List<System.Collections.Generic.List<CadWallRow>> loops = FindClosedGroups(group);
            foreach (System.Collections.Generic.List<CadWallRow> loop in loops)
            {
                // Each closed component becomes its own floor; failures are counted inside
                // CreateFloor.
                CreateFloor(doc, loop, elevationMode, baseLevelId, baseLevelElevation, levelSet, levelIds, floorTypeId, summary);
            }
        }
    }

    /// <summary>
    /// In CreateLevels mode the floor goes on the level nearest the outline top with no offset;
    /// otherwise it sits on the base level, raised by the top elevation minus that level's
    /// elevation. A missing level, a null floor or an exception adds to MeshHoleCount, an outline
    /// that does not close adds to MeshSkipCount, and a created floor adds to MeshCount.
    /// </summary>
    private static void CreateFloor(Document doc,
                                           System.Collections.Generic.List<CadWallRow> rows,
                                           WallElevationMode elevationMode,
                                           ElementId baseLevelId, double baseLevelElevation,
                                           LevelSet levelSet,
                                           System.Collections.Generic.Dictionary<PlanLevel, ElementId> levelIds,
                                           ElementId floorTypeId, CadImportSummary summary)
    {
        ElementId floorLevelId = baseLevelId;
        // The first row's top stands for the group, which shares it to the millimetre; a 10 ft top
        // over a base level at 2 ft gives an 8 ft offset.
        double floorOffset = rows[0].TopFeet - baseLevelElevation;

        if (elevationMode == WallElevationMode.CreateLevels)
        {
            PlanLevel topLevel = levelSet == null ? null : levelSet.FindNearest(rows[0].TopFeet, LevelFactory.DefaultTolerance);
            ElementId lid;
            if (topLevel == null || levelIds == null || !levelIds.TryGetValue(topLevel, out lid))
            {
                summary.MeshHoleCount++;
                return;
            }
            floorLevelId = lid;
            floorOffset = 0.0;
        }

        Autodesk.Revit.DB.CurveLoop loop;
        if (!TryBuildLoop(rows, out loop))
        {
            summary.MeshSkipCount++;
            return;
        }

        try
        {
            System.Collections.Generic.List<Autodesk.Revit.DB.CurveLoop> loops
                = new System.Collections.Generic.List<Autodesk.Revit.DB.CurveLoop> { loop };
            Autodesk.Revit.DB.Floor floor = Autodesk.Revit.DB.Floor.Create(doc, loops, floorTypeId, floorLevelId);
            if (floor == null)
            {
                summary.MeshHoleCount++;
                return;
            }

            // Offsets of 0.5 mm or less are not written, so the floor stays on its level.
            if (System.Math.Abs(floorOffset) > Geometry2D.MmToFeet(0.5))
            {
                Parameter hp = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                if (hp != null && hp.IsReadOnly == false)
                {
                    try { hp.Set(floorOffset); }
                    catch { }
                }
            }

            summary.MeshCount++;
        }
        catch { summary.MeshHoleCount++; }
    }

    /// <summary>
    /// A node's valence counts the row ends at that rounded point; only rows whose two ends both
    /// have valence exactly two are kept. The kept rows are split into connected components by a
    /// depth-first walk, and each component of three or more rows is returned; whether it actually
    /// closes is checked later by TryBuildLoop.
    /// </summary>
    private static System.Collections.Generic.List<System.Collections.Generic.List<CadWallRow>> FindClosedGroups(
        System.Collections.Generic.List<CadWallRow> rows)
    {
        System.Collections.Generic.List<System.Collections.Generic.List<CadWallRow>> result
            = new System.Collections.Generic.List<System.Collections.Generic.List<CadWallRow>>();

        System.Collections.Generic.Dictionary<string, int> nodeValence
            = new System.Collections.Generic.Dictionary<string, int>();
        foreach (CadWallRow row in rows)
        {
            string kA = NodeKey(row.AX, row.AY);
            string kB = NodeKey(row.BX, row.BY);
            int v;
            nodeValence[kA] = nodeValence.TryGetValue(kA, out v) ? v + 1 : 1;
            nodeValence[kB] = nodeValence.TryGetValue(kB, out v) ? v + 1 : 1;
        }

        System.Collections.Generic.List<CadWallRow> candidates = rows.Where(delegate(CadWallRow q)
        {
            // Example: in a rectangle of four walls with a fifth wall meeting one corner, that
            // corner has valence three, so both rectangle walls there drop out and too few remain.
            return nodeValence[NodeKey(q.AX, q.AY)] == 2 && nodeValence[NodeKey(q.BX, q.BY)] == 2;
        }).ToList();

        if (candidates.Count < 3) return result;

        System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<CadWallRow>> nodeEdges
            = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<CadWallRow>>();
        foreach (CadWallRow row in candidates)
        {
            string[] keys = new string[] { NodeKey(row.AX, row.AY), NodeKey(row.BX, row.BY) };
            foreach (string kk in keys)
            {
                System.Collections.Generic.List<CadWallRow> eList;
                if (!nodeEdges.TryGetValue(kk, out eList))
                {
                    eList = new System.Collections.Generic.List<CadWallRow>();
                    nodeEdges[kk] = eList;
                }
                eList.Add(row);
            }
        }

        System.Collections.Generic.HashSet<CadWallRow> visited
            = new System.Collections.Generic.HashSet<CadWallRow>();

        foreach (CadWallRow seed in candidates)
        {
            if (visited.Contains(seed)) continue;
            System.Collections.Generic.List<CadWallRow> component = new System.Collections.Generic.List<CadWallRow>();
            System.Collections.Generic.Stack<CadWallRow> stack = new System.Collections.Generic.Stack<CadWallRow>();
            stack.Push(seed);
            // Rows are marked visited when pushed rather than when popped, so each row enters
            // exactly one component once.
            visited.Add(seed);

            while (stack.Count > 0)
            {
                CadWallRow cur = stack.Pop();
                component.Add(cur);

                string[] keys = new string[] { NodeKey(cur.AX, cur.AY), NodeKey(cur.BX, cur.BY) };
                foreach (string kk in keys)
                {
                    // Every key of a candidate is present here because each candidate registered
                    // itself under both of its keys.
                    foreach (CadWallRow nb in nodeEdges[kk])
                    {
                        if (visited.Contains(nb)) continue;
                        visited.Add(nb);
                        stack.Push(nb);
                    }
                }
            }

            if (component.Count >= 3)
            {
                result.Add(component);
            }
        }

        return result;
    }

    /// <summary>
    /// Walks from node to node, orienting each row's curve from the current node to its other end
    /// so the curves chain head to tail for CurveLoop.Create. It fails when a row starts and ends
    /// on one node, any node is not touched by exactly two rows, the walk does not return to its
    /// start having used every row (as with two separate rings), fewer than three curves result, or
    /// a curve or the loop is rejected.
    /// </summary>
    private static bool TryBuildLoop(System.Collections.Generic.List<CadWallRow> rows,
                                           out Autodesk.Revit.DB.CurveLoop curveLoop)
    {
        curveLoop = null;

        System.Collections.Generic.Dictionary<string, Autodesk.Revit.DB.XYZ> nodePos
            = new System.Collections.Generic.Dictionary<string, Autodesk.Revit.DB.XYZ>();
        System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Tuple<CadWallRow, bool>>> nodeIncidence
            = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Tuple<CadWallRow, bool>>>();

        foreach (CadWallRow row in rows)
        {
            string kA = NodeKey(row.AX, row.AY);
            string kB = NodeKey(row.BX, row.BY);
            if (kA == kB) return false;

            if (!nodePos.ContainsKey(kA))
                nodePos[kA] = new Autodesk.Revit.DB.XYZ(row.AX, row.AY, row.TopFeet);
            if (!nodePos.ContainsKey(kB))
                nodePos[kB] = new Autodesk.Revit.DB.XYZ(row.BX, row.BY, row.TopFeet);

            AddIncidence(nodeIncidence, kA, row, true);
            AddIncidence(nodeIncidence, kB, row, false);
        }

        foreach (System.Collections.Generic.List<System.Tuple<CadWallRow, bool>> inc in nodeIncidence.Values)
        {
            if (inc.Count != 2) return false;
        }

        string startKey = nodeIncidence.Keys.First();
        string currentKey = startKey;
        System.Collections.Generic.HashSet<CadWallRow> consumed
            = new System.Collections.Generic.HashSet<CadWallRow>();
        System.Collections.Generic.List<Autodesk.Revit.DB.Curve> curves
            = new System.Collections.Generic.List<Autodesk.Revit.DB.Curve>();

        // The walk takes at most rows.Count + 1 steps; a proper ring stops earlier when it returns
        // to startKey.
        for (int step = 0; step <= rows.Count; step++)
        {
            System.Collections.Generic.List<System.Tuple<CadWallRow, bool>> incList = nodeIncidence[currentKey];
            CadWallRow nextWall = null;
            bool usesAtA = false;
            // Takes the first unused row at the node; with two rows per node this is the one not
            // just walked.
            foreach (System.Tuple<CadWallRow, bool> pr in incList)
            {
                if (consumed.Contains(pr.Item1)) continue;
                nextWall = pr.Item1;
                usesAtA = pr.Item2;
                break;
            }
            if (nextWall == null) break;
            consumed.Add(nextWall);

            // Item2 tells whether the row touches this node at its A end, so the walk leaves
            // through the opposite end.
            string otherKey = usesAtA
                ? NodeKey(nextWall.BX, nextWall.BY)
                : NodeKey(nextWall.AX, nextWall.AY);

            Autodesk.Revit.DB.XYZ pA = nodePos[currentKey];
            Autodesk.Revit.DB.XYZ pB = nodePos[otherKey];

            Autodesk.Revit.DB.Curve curve;
            if (nextWall.IsArc)
            {
                // The arc's middle point uses the row's own top, while the ends come from nodePos.
                Autodesk.Revit.DB.XYZ mid = new Autodesk.Revit.DB.XYZ(nextWall.MidX, nextWall.MidY, nextWall.TopFeet);
                try { curve = Autodesk.Revit.DB.Arc.Create(pA, pB, mid); }
                catch { return false; }
            }
            else
            {
                try { curve = Autodesk.Revit.DB.Line.CreateBound(pA, pB); }
                catch { return false; }
            }
            curves.Add(curve);

            currentKey = otherKey;
            if (currentKey == startKey) break;
        }

        if (consumed.Count != rows.Count) return false;
        if (currentKey != startKey) return false;
        if (curves.Count < 3) return false;

        try { curveLoop = Autodesk.Revit.DB.CurveLoop.Create(curves); }
        catch { return false; }

        return true;
    }

    /// <summary>
    /// Creates a node's list on first use; isAEnd records which end of the row lies at the node.
    /// </summary>
    private static void AddIncidence(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Tuple<CadWallRow, bool>>> dict,
                                       string key, CadWallRow row, bool isAEnd)
    {
        System.Collections.Generic.List<System.Tuple<CadWallRow, bool>> list;
        if (!dict.TryGetValue(key, out list))
        {
            list = new System.Collections.Generic.List<System.Tuple<CadWallRow, bool>>();
            dict[key] = list;
        }
        list.Add(System.Tuple.Create(row, isAEnd));
    }

    /// <summary>
    /// Converts x and y from feet to whole millimetres (times 304.8, rounded) joined by a
    /// table-string separator, so points that round to the same millimetres share a key; x 3.2808
    /// ft, y 0 gives 1000 and 0.
    /// </summary>
    private static string NodeKey(double x, double y)
    {
        return System.Math.Round(x * 304.8) + StringTable.CachedString742() + System.Math.Round(y * 304.8);
    }

    /// <summary>
    /// Uses the same key format as NodeKey and adds each wall id only once per node.
    /// </summary>
    private static void AddNodeWall(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ElementId>> dict,
                                       double x, double y, ElementId id)
    {
        string key = System.Math.Round(x * 304.8) + StringTable.CachedString742() + System.Math.Round(y * 304.8);
        System.Collections.Generic.List<ElementId> list;
        if (!dict.TryGetValue(key, out list))
        {
            list = new System.Collections.Generic.List<ElementId>();
            dict[key] = list;
        }
        if (!list.Contains(id)) list.Add(id);
    }

    /// <summary>
    /// Sets the wall's location-line parameter to 0; if the parameter is missing, read-only or
    /// rejects the value, SkippedPolyCount rises, but the wall is still recorded. LinkIndex counts
    /// recorded walls, and the id value stored on the row is what the joining and floor steps read
    /// later.
    /// </summary>
    private static void RecordWall(Autodesk.Revit.DB.Wall wall, CadWallRow row, CadImportSummary summary)
    {
        Parameter flipParam = wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
        if (flipParam != null && flipParam.IsReadOnly == false)
        {
            try { flipParam.Set(0); }
            catch { summary.SkippedPolyCount++; }
        }
        else
        {
            summary.SkippedPolyCount++;
        }

        summary.LinkIndex++;
        summary.ElementIds.Add(wall.Id);
        row.CreatedIdValues.Add(ElementSelection.ToIdValue(wall.Id));
    }
}
