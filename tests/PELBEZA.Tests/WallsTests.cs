/*
 * Runs the wall tools end to end as xUnit facts. The facts cover reading DXF layers and segments,
 * pairing CAD face lines into wall runs with fillets, and turning planned rows into walls, levels
 * and floors. They also cover finding wall enclosures and their floor fills, converting wall
 * sweeps into skirting walls, and splitting a wall into pieces. Each fact builds its own Document
 * and drawing through WallsTestData, so nothing is shared between facts and they can run in any
 * order.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Alignment;
using Autodesk.Revit.DB;
using CadWallImport;
using PELBEZA.Models;
using WallSplitting;
using Xunit;

namespace PELBEZA.Tests
{
    public class WallsTests
    {
        [Fact]
        public void CadReaderReadsLayersHeaderAndTheChosenLayersGeometry()
        {
            // Three layer names differ only in case and hold one polyline and two lines; the
            // second line has zero length. The polyline's bulge list puts 1 on vertex 1, so the
            // edge from (10,0) to (10,5) is a half circle, since a DXF bulge of 1 is tan of a
            // quarter of 180 degrees.
            string path = WallsTestData.Dxf(
                WallsTestData.Polyline("Walls", new double[] { 0, 0, 10, 0, 10, 5, 0, 5 }, new double[] { 0, 1, 0, 0 }),
                WallsTestData.Line("walls", 20, 0, 30, 0),
                WallsTestData.Line("WALLS", 40, 0, 40, 0),
                WallsTestData.Line("Notes", 0, 0, 1, 1),
                WallsTestData.Arc("Notes", 0, 0, 2, 0, 90));

            // Read with only a path reports the header and layer list but collects no segments.
            CadImportResult layersOnly = CadReader.Read(path);
            Assert.True(layersOnly.Loaded);
            Assert.Equal("AutoCad2000", layersOnly.AcadVersion);
            Assert.Equal("Millimeters", layersOnly.InsertionUnits);
            Assert.Empty(layersOnly.Segments);
            // The three spellings merge under the first one seen, "Walls". Its count of 3 includes
            // the zero-length line, because layer counts are taken per entity before any segment
            // is dropped. Layers with no entities are still listed, with a count of 0.
            Assert.Equal(new[] { "Walls", "Notes", "0", "EMPTY" }, layersOnly.Layers.Select(l => l.Name));
            Assert.Equal(new[] { 3, 2, 0, 0 }, layersOnly.Layers.Select(l => l.Count));

            // The layer is matched regardless of case, so "WALLS" picks up the polyline and both
            // lines of the Walls group.
            CadImportResult walls = CadReader.ReadDocument(path, "WALLS", null);
            Assert.Equal(1, walls.PolylineCount);
            // Four closed polyline edges (one a bulge arc) and one line; the zero-length line is dropped.
            Assert.Equal(5, walls.Segments.Count);
            var arc = walls.Segments.Single(s => s.IsArc);
            // The arc rises 5 in Y from start to end, so it is the (10,0) to (10,5) edge, and its
            // radius of 2.5 is half that chord.
            Assert.Equal(5.0, arc.End.Y - arc.Start.Y, 6);
            Assert.Equal(2.5, arc.Radius, 6);
            // The last segment is the 20 to 30 line, so polyline edges come first and the lines
            // follow in file order.
            Assert.Equal(10.0, walls.Segments.Last().Length, 6);

            // The Notes layer yields its line and its arc; the arc keeps the radius 2 it was
            // written with.
            CadImportResult notes = CadReader.ReadDocument(path, "Notes", null);
            Assert.Equal(2, notes.Segments.Count);
            Assert.Equal(2.0, notes.Segments.Single(s => s.IsArc).Radius, 6);
        }

        [Fact]
        public void CadReaderReportsMissingAndMalformedFiles()
        {
            // A path in a fresh empty folder is certain not to exist, so Read must report the
            // failure through Loaded and ErrorMessage rather than throw.
            string missing = Path.Combine(TestEnvironment.NewFolder(), "none.dxf");
            Assert.False(CadReader.Read(missing).Loaded);
            Assert.NotNull(CadReader.Read(missing).ErrorMessage);

            string broken = Path.Combine(TestEnvironment.NewFolder(), "broken.dxf");
            // A DXF alternates integer group-code lines with value lines, so "not a group code"
            // where a code is expected makes the file unreadable.
            File.WriteAllText(broken, "SECTION\nnot a group code\n");
            CadImportResult result = CadReader.Read(broken);
            Assert.False(result.Loaded);
            Assert.NotNull(result.ErrorMessage);
        }
    
        [Fact]
        public void FloorFromWallsFindsTheEnclosureAndFillsIt()
        {
            var doc = new Document();
            // Going by the asserted areas, the room's wall centrelines enclose 20 by 10 ft and the
            // walls are 1 ft thick: the inner faces enclose 19 by 9 ft, which is 171 sq ft,
            // against 200 sq ft on the centrelines.
            var walls = WallsTestData.Room(doc, 20, 10, out Level level);
            var floorType = doc.AddElement(new FloorType { Name = "Slab" });
            var report = new EnclosureReport();

            // Passing the same report to every call lets the refusal flags build up, so AnyRefusal
            // being false covers both the inner-face and the centreline builds.
            var rows = EnclosureBuilder.BuildEnclosures(doc, walls, WallEdgeMode.InnerFaces, 0, report);
            var row = Assert.Single(rows);
            Assert.False(report.AnyRefusal);
            Assert.Equal(19 * 9, row.AreaSqFt, 6);
            Assert.Equal(10, row.TopZ, 6);
            Assert.Equal(4, row.WallIds.Count);
            Assert.Equal(200, EnclosureBuilder.BuildEnclosures(doc, walls, WallEdgeMode.Centrelines, 0, report)[0].AreaSqFt, 6);

            // A floor is placed over the enclosure with its bounding box from Z 9 to 10, for the
            // SearchFloors mode to find.
            var floor = Floor.Create(doc, new List<CurveLoop> { row.FloorLoop }, floorType.Id, row.TopLevelId);
            floor.ModelBoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 9), Max = new XYZ(20, 10, 10) };
            // SearchFloors gives a depth of 9, the bottom of the floor found over the enclosure.
            // The Direct call then gives 9.5, which matches TopZ 10 less the 0.5 passed.
            FloorFiller.FillEnclosureRows(doc, rows, FloorFiller.FillMode.SearchFloors, 0, report);
            Assert.Equal(9, row.FillDepth, 6);
            FloorFiller.FillEnclosureRows(doc, rows, FloorFiller.FillMode.Direct, 0.5, report);
            Assert.Equal(9.5, row.FillDepth, 6);

            var fillReport = new EnclosureReport();
            // The fill is made from the depth left on the row by the last FillEnclosureRows call,
            // so its type's compound width and its height above level are both 9.5.
            FloorFiller.CreateFills(doc, rows, floorType, ElementId.InvalidElementId, fillReport);
            Assert.Equal(1, fillReport.FillsCreated);
            // The floor placed earlier is excluded by id, so Single proves exactly one fill floor
            // was added.
            var fill = new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().Single(f => f.Id != floor.Id);
            Assert.Equal(9.5, ((FloorType)doc.GetElement(fill.GetTypeId())).GetCompoundStructure().GetWidth(), 6);
            Assert.Equal(9.5, fill.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble(), 6);
        }

        [Fact]
        public void EnclosureRefusesBranchesTooFewWallsAndCollapsedOffsets()
        {
            var doc = new Document();
            var walls = WallsTestData.Room(doc, 20, 10, out Level level);
            // The spur shares the (20,0) corner with the room, so three walls meet there and the
            // ring is not a simple loop.
            var spur = Wall.Create(doc, Line.CreateBound(new XYZ(20, 0, 0), new XYZ(30, 0, 0)), walls[0].GetTypeId(), level.Id, 10, 0, false, false);
            var report = new EnclosureReport();
            // With the spur present, no enclosure is returned and the refusal is counted as
            // OpenRing.
            Assert.Empty(EnclosureBuilder.BuildEnclosures(doc, new List<Wall>(walls) { spur }, WallEdgeMode.Centrelines, 0, report));
            Assert.Equal(1, report.OpenRing);

            report = new EnclosureReport();
            // Two walls alone are refused under TooFewWalls.
            Assert.Empty(EnclosureBuilder.BuildEnclosures(doc, walls.GetRange(0, 2), WallEdgeMode.Centrelines, 0, report));
            Assert.Equal(1, report.TooFewWalls);

            // Three walls of the four: the open ends are bridged.
            Assert.Equal(200, EnclosureBuilder.BuildEnclosures(doc, walls.GetRange(0, 3), WallEdgeMode.Centrelines, 0, new EnclosureReport())[0].AreaSqFt, 6);

            report = new EnclosureReport();
            // An offset of 6 ft taken from both sides of the 9 ft inner width would leave less
            // than nothing (9 − 12 < 0), so the ring is refused as OffsetCollapsed.
            Assert.Empty(EnclosureBuilder.BuildEnclosures(doc, walls, WallEdgeMode.InnerFaces, 6, report));
            Assert.Equal(1, report.OffsetCollapsed);
        }

        [Fact]
        public void RangeMathKeepsCutsOffDoorsAndFindsPiecesBetweenObstructions()
        {
            // Two cost segments split the unit range at 0.5. The obstruction from 0.45 to 0.52
            // covers that cut, and the cut is moved to 0.52, so the first assignment now ends
            // there.
            var costs = new List<RangeMath.CostSegment> { new RangeMath.CostSegment(0, 0.5, 10), new RangeMath.CostSegment(0.5, 1, 12) };
            var moved = RangeMath.BuildAssignments(costs, new List<double[]> { new[] { 0.45, 0.52 } }, 0.1, out int cutsMoved, out int cutsDropped);
            Assert.Equal((1, 0), (cutsMoved, cutsDropped));
            Assert.Equal(0.52, moved[0].End, 9);

            // This obstruction's edges both sit 0.05 from an end of the range, less than the 0.1
            // passed. The cut is dropped, and one assignment is left that carries the first
            // segment's cost of 10.
            var dropped = RangeMath.BuildAssignments(costs, new List<double[]> { new[] { 0.05, 0.95 } }, 0.1, out cutsMoved, out cutsDropped);
            Assert.Equal((0, 1), (cutsMoved, cutsDropped));
            var single = Assert.Single(dropped);
            Assert.Equal(10, single.Cost);

            // The first two intervals overlap (0.38 < 0.4) and merge into 0.3 to 0.5, leaving gaps
            // 0 to 0.3 and 0.5 to 0.97. The zero-length gap at 1.0 is neither returned nor counted
            // as short.
            var gaps = RangeMath.FindGaps(new List<RangeMath.Interval> { new RangeMath.Interval(0.3, 0.4), new RangeMath.Interval(0.38, 0.5), new RangeMath.Interval(0.97, 1.0) }, 0.05, out int short1);
            Assert.Equal(new[] { (0.0, 0.3), (0.5, 0.97) }, gaps.ConvertAll(g => (g.Start, g.End)));
            Assert.Equal(0, short1);
            // The gap from 0 to 0.02 is shorter than the 0.05 minimum, so it is counted in short2
            // and only the 0.5 to 1 gap is returned.
            Assert.Single(RangeMath.FindGaps(new List<RangeMath.Interval> { new RangeMath.Interval(0.02, 0.5) }, 0.05, out int short2));
            Assert.Equal(1, short2);

            // The result is true when 0.2 to 0.3 lies within 0.1 to 0.3. It is false for 0.2 to
            // 0.4, which runs past 0.3, even though the two ranges share 0.2 to 0.3.
            Assert.True(RangeMath.RangesOverlap(0.2, 0.3, 0.1, 0.3, 0.001));
            Assert.False(RangeMath.RangesOverlap(0.2, 0.4, 0.1, 0.3, 0.001));
        }
    
        [Fact]
        public void CadLinesOnTheWallLayerBecomeRunsWithAFilletAndShortRunsAreDropped()
        {
            string path = WallsTestData.Dxf(
                WallsTestData.Line("WALLS", 0, 0, 10, 0), WallsTestData.Line("WALLS", 10, 0, 10, 8),
                WallsTestData.Line("WALLS", 0, 0.5, 9.5, 0.5), WallsTestData.Line("WALLS", 9.5, 0.5, 9.5, 8),
                WallsTestData.Line("WALLS", 20, 0, 20.3, 0), WallsTestData.Line("WALLS", 20, 0.5, 20.3, 0.5),
                WallsTestData.Line("NOTES", 0, 0.25, 10, 0.25));
            CadImportResult read = CadReader.ReadDocument(path, "walls", null);
            Assert.Equal(6, read.Segments.Count);

            var summary = new CadPlanSummary();
            // Each L leg pairs with its parallel partner, and the short lines pair too, giving 3
            // pairs. The 0.3 ft pair makes a run that is too short, so only the L becomes a run.
            // That run is 0.5 wide, with two centreline segments at y = 0.25 and x = 9.75.
            List<Route> runs = RunBuilder.BuildRunsWithLeftovers(read.Segments, new FilletSettings(), summary, 0);
            Assert.Equal((3, 1, 1, 0), (summary.PairsFound, summary.RunsBuilt, summary.TooShort, summary.UnpairedFaces));
            Route run = Assert.Single(runs);
            Assert.Equal(0.5, run.Width, 6);
            Assert.Equal(2, run.Segments.Count);

            // Filleting meets the two centrelines at their corner (9.75, 0.25), so the run's
            // length is 9.75 along x plus 8 − 0.25 = 7.75 up y.
            FilletPlanner.BuildFillets(runs, new WallDefaults(), summary);
            Assert.Equal(0, summary.CornersOpen);
            Assert.Equal((9.75, 0.25), (run.Segments[0].End.X, run.Segments[0].End.Y));
            Assert.Equal((9.75, 0.25), (run.Segments[1].Start.X, run.Segments[1].Start.Y));
            Assert.Equal(9.75 + 7.75, run.Length(), 6);

            // With a wall type width, a line left without a partner is built as a one-line wall.
            read.Segments.Add(Geometry2D.CreateLine(9, 0, new Geometry2D.Point2D(0, 20), new Geometry2D.Point2D(6, 20), "9"));
            summary = new CadPlanSummary();
            // With a width of 0.4 passed, the unpaired line becomes a centreline-only run of that
            // width and is flagged UseAngleTolerance. RunsBuilt rises to 2.
            runs = RunBuilder.BuildRunsWithLeftovers(read.Segments, new FilletSettings(), summary, 0.4);
            Assert.Equal((1, 1, 2), (summary.UnpairedFaces, summary.CenterlineOnlyRuns, summary.RunsBuilt));
            Assert.Equal(0.4, runs.Single(r => r.UseAngleTolerance).Width, 6);
        }
    
        [Fact]
        public void CadRunsPlannedAgainstTheLinkBecomeWallsOnTheHostLevelOrOnCreatedLevels()
        {
            var doc = new Document();
            // CadPlan fills the options for a drawing of the Room faces. The wall type, the level
            // and the link source are all read back from those options.
            var options = WallsTestData.CadPlan(doc, Room);
            var (type, level, link) = ((WallType)doc.GetElement(options.BaseLevelId), (Level)doc.GetElement(options.TopLevelId), options.SourceId);

            // When the source id is the level rather than the link, BuildReport returns an item
            // that is not a summary.
            options.SourceId = level.Id.Value;
            Assert.False(CadWallImporter.BuildReport(options).IsSummary);
            options.SourceId = link;
            ResultItem plan = CadWallImporter.BuildReport(options);
            Assert.True(plan.IsSummary, plan.Label);
            // One closed run of four pieces round the room. The level-text pattern is a hidden string here, so no tag is read and every row waits blocked.
            Assert.Equal((1, 1), (plan.Summary.RunsBuilt, plan.Summary.RunsWithNoLabel));
            // The centrelines run midway between the faces at 0 and 0.5 and at 19.5 and 20. The
            // run is therefore 19.75 − 0.25 = 19.5 by 9.75 − 0.25 = 9.5, and each row is 0.5
            // thick.
            Assert.Equal(new[] { 19.5, 9.5, 19.5, 9.5 }, plan.Rows.Select(r => System.Math.Round(r.LengthFeet, 6)));
            Assert.All(plan.Rows, r => Assert.Equal((CadRowTone.Blocked, false, 0.5), (r.Tone, r.Include, r.ThicknessFeet)));
            // Every row is blocked and excluded, so building creates nothing. LinkIndex, which the
            // later asserts compare with the number of walls built, stays 0.
            Assert.Equal(0, CadWallBuilder.BuildWalls(doc, plan.Rows, type.Id, level.Id, false, WallElevationMode.Offsets, "", plan.Elevation).LinkIndex);

            // The values a tag (bottom 3 ft, top 12 ft) gives each row over this level, as the importer writes them.
            foreach (var r in plan.Rows)
            {
                (r.BottomFeet, r.TopFeet, r.HeightFeet, r.BaseOffsetFeet, r.Tone) = (3, 12, 9, 1, CadRowTone.Ready);
                r.Include = true;
            }
            // With ready rows but an invalid level id, nothing is built either.
            Assert.Equal(0, CadWallBuilder.BuildWalls(doc, plan.Rows, type.Id, ElementId.InvalidElementId, false, WallElevationMode.Offsets, "", 0).LinkIndex);
            var slab = doc.AddElement(new FloorType { Name = "Slab" });
            // The extra arguments carry the slab floor type. MeshCount 1 below records the single
            // floor made for the closed run.
            CadImportSummary onLevel = CadWallBuilder.BuildWalls(doc, plan.Rows, type.Id, level.Id, false, WallElevationMode.Offsets, "", plan.Elevation, false, 0, null, true, slab.Id);
            // Four walls, joined at the four corners of the closed run, the location line set on each; the room gets a floor at the wall top.
            Assert.Equal((4, 4, 0, 1), (onLevel.LinkIndex, onLevel.FaceCount, onLevel.SkippedPolyCount, onLevel.MeshCount));
            var floor = new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().Single();
            // The floor sits at 10 ft, which is the base offset 1 plus the height 9 set on each
            // row.
            Assert.Equal(10, floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble(), 6);
            var walls = onLevel.ElementIds.Select(id => (Wall)doc.GetElement(id)).ToList();
            // Each wall's location curve has the length of the row it came from.
            Assert.Equal(plan.Rows.Select(r => System.Math.Round(r.LengthFeet, 6)), walls.Select(w => System.Math.Round(((LocationCurve)w.Location).Curve.Length, 6)));
            // The first wall ends at the filleted centreline corner (19.75, 0.25).
            Assert.Equal(new XYZ(19.75, 0.25, 2).ToString(), ((LocationCurve)walls[0].Location).Curve.GetEndPoint(1).ToString());
            Assert.All(walls, w => Assert.Equal((level.Id, 1.0, 9.0), (w.LevelId, w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble(), w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble())));

            // In CreateLevels mode the rows' bottom and top values of 3 and 12 ft become new
            // levels, named with the "CAD " prefix passed.
            CadImportSummary onNewLevels = CadWallBuilder.BuildWalls(doc, plan.Rows, type.Id, ElementId.InvalidElementId, false, WallElevationMode.CreateLevels, "CAD ", plan.Elevation);
            Assert.Equal((4, 2), (onNewLevels.LinkIndex, onNewLevels.ErrorCount));
            // The host level is excluded, and the remaining levels are sorted by elevation so that
            // index 0 is the bottom one.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Where(l => l.Id != level.Id).OrderBy(l => l.Elevation).ToList();
            Assert.Equal(new[] { 3.0, 12.0 }, levels.Select(l => l.Elevation));
            // Each wall stands on the level made at its bottom, full height, with no base offset.
            Assert.All(onNewLevels.ElementIds.Select(id => (Wall)doc.GetElement(id)), w => Assert.Equal((levels[0].Id, 3.0, 0.0, 9.0), (w.LevelId,
                ((LocationCurve)w.Location).Curve.GetEndPoint(0).Z, w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble(), w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble())));
        }
    
        // The faces of a room 20 by 10 ft with walls 0.5 ft thick.
        static readonly double[][] Room = { new double[] { 0, 0, 20, 0, 20, 10, 0, 10, 0, 0 }, new[] { 0.5, 0.5, 19.5, 0.5, 19.5, 9.5, 0.5, 9.5, 0.5, 0.5 } };

        [Fact]
        public void CadCurvedWallDrawnAsTwoConcentricArcsIsBuiltAsAnArcWall()
        {
            var doc = new Document();
            // Below the room, a quarter-round wall 0.6 ft thick that a straight one runs on from (the arc joins its run back to front), and an arc with no partner.
            var options = WallsTestData.CadPlan(doc, Room.Append(new double[] { 5, -20, 5, -25 }).Append(new[] { 5.6, -20, 5.6, -25 }).ToArray(),
                new double[] { 0, -20, 5, 0, 90 }, new double[] { 0, -20, 5.6, 0, 90 }, new double[] { 60, 0, 3, 0, 90 });
            ResultItem plan = CadWallImporter.BuildReport(options);
            Assert.True(plan.IsSummary, plan.Label);
            // The 6 pairs are the room's 4 sides, the arc pair and the straight pair. These make 2
            // runs, and the radius-3 arc is left unpaired.
            Assert.Equal((6, 2, 1), (plan.Summary.PairsFound, plan.Summary.RunsBuilt, plan.Summary.UnpairedFaces));
            CadWallRow row = Assert.Single(plan.Rows, r => r.IsArc);
            // The centreline radius is (5 + 5.6) / 2 = 5.3 and the thickness 5.6 − 5 = 0.6. A
            // quarter turn gives 5.3·π/2 ≈ 8.325 ft.
            Assert.Equal((5.3, 0.6, System.Math.Round(5.3 * System.Math.PI / 2, 6)), (System.Math.Round(row.RadiusFeet, 6), System.Math.Round(row.ThicknessFeet, 6), System.Math.Round(row.LengthFeet, 6)));

            (row.BottomFeet, row.TopFeet, row.HeightFeet, row.BaseOffsetFeet, row.Tone, row.Include) = (3, 12, 9, 1, CadRowTone.Ready, true);
            // Only the arc row is made ready and included, so exactly one wall is built, and its
            // location is an Arc about (0,−20).
            CadImportSummary built = CadWallBuilder.BuildWalls(doc, plan.Rows, options.BaseLevelId, options.TopLevelId, false, WallElevationMode.Offsets, "", plan.Elevation);
            var arc = Assert.IsType<Arc>(((LocationCurve)doc.GetElement(built.ElementIds.Single()).Location).Curve);
            Assert.Equal((0.0, -20.0, 5.3), (System.Math.Round(arc.Center.X, 6), System.Math.Round(arc.Center.Y, 6), System.Math.Round(arc.Radius, 6)));

            // Faces that share only the far end of a long arc pair too: the outer face three quarters round, the inner one from 200 degrees.
            ResultItem late = CadWallImporter.BuildReport(WallsTestData.CadPlan(new Document(), Room, new double[] { 0, -20, 5.6, 0, 270 }, new double[] { 0, -20, 5, 200, 270 }));
            Assert.Equal((5, 0, System.Math.Round(5.3 * System.Math.PI * 70 / 180, 6)), (late.Summary.PairsFound, late.Summary.UnpairedFaces, System.Math.Round(Assert.Single(late.Rows, r => r.IsArc).LengthFeet, 6)));
        }

        [Fact]
        public void CadQuarterRoundRoomKeepsItsArcOnItsCircleInEveryDrawingOrder()
        {
            // Below the room, a quarter-round room about (0, -20): two straight walls 200 mm thick along the axes, a curved one of centreline radius 3000 mm.
            double t = Geometry2D.MmToFeet(200), r = Geometry2D.MmToFeet(3000), ri = r - t / 2, ro = r + t / 2, xi = System.Math.Sqrt(ri * ri - t * t), a = System.Math.Asin(t / ri);
            // Here xi is where the inner arc (radius ri) meets the inner face y = t, and a =
            // asin(t/ri) is that point's angle off the axis. The inner arc therefore spans a to
            // 90° − a, and each face is a triangle of two straight corners and an arc.
            double[] outer = { 0, -20, ro, -20, 0, ro - 20 }, inner = { t, t - 20, xi, t - 20, t, xi - 20 };
            // Each face a closed polyline from each of its corners, either way round; the arc leaves corner 1 for corner 2 (bulge tan of a quarter of its angle).
            for (int from = 0; from < 3; from++)
                foreach (int way in new[] { 1, 2 })
                {
                    // k lists the three corners starting at from. A way of 1 steps forwards and a
                    // way of 2 steps backwards modulo 3, which gives six drawing orders.
                    int[] k = { from, (from + way) % 3, (from + 2 * way) % 3 };
                    // The bulge sits on corner way. Its sign (3 − 2·way) is +1 going forwards and
                    // −1 going backwards, so the arc always joins corners 1 and 2 with the right
                    // turn. Its size is tan(angle/4), from the DXF bulge rule.
                    string Face(double[] xy, double angle) => WallsTestData.Polyline("WALLS", k.SelectMany(i => new[] { xy[2 * i], xy[2 * i + 1] }).ToArray(), k.Select(i => i == way ? (3 - 2 * way) * System.Math.Tan(angle / 4) : 0).ToArray());
                    var doc = new Document();
                    var options = WallsTestData.CadPlan(doc, Room.Append(new[] { 0, ro - 20, 0, -20, ro, -20 }).Append(new[] { t, xi - 20, t, t - 20, xi, t - 20 }).ToArray(),
                        new double[] { 0, -20, ro, 0, 90 }, new double[] { 0, -20, ri, a * 180 / System.Math.PI, 90 - a * 180 / System.Math.PI });
                    // ViewName is given the path of a DXF that holds the room faces and the two
                    // quarter-round faces as closed polylines in this drawing order.
                    options.ViewName = WallsTestData.Dxf(WallsTestData.Polyline("WALLS", Room[0], null), WallsTestData.Polyline("WALLS", Room[1], null), Face(outer, System.Math.PI / 2), Face(inner, System.Math.PI / 2 - 2 * a));
                    ResultItem plan = CadWallImporter.BuildReport(options);
                    Assert.True(plan.IsSummary, plan.Label);
                    // Only the quarter-round room lies below y = 0, so AY < 0 keeps its rows.
                    var rows = plan.Rows.Where(row => row.AY < 0).ToList();
                    Assert.Equal((3, 1), (rows.Count, rows.Count(row => row.IsArc)));
                    // Every end lies on the centreline circle, or at the straight walls' corner.
                    Assert.All(rows.SelectMany(row => new[] { new XYZ(row.AX, row.AY + 20, 0), new XYZ(row.BX, row.BY + 20, 0) }),
                        p => Assert.True(System.Math.Abs(p.GetLength() - r) < 1e-6 || p.IsAlmostEqualTo(new XYZ(t / 2, t / 2, 0), 1e-6), $"{from} {way} {p}"));
                }
        }

        [Fact]
        public void SkirtingRowsComeFromTheTypeSweepWithAPlanPerWallOfTheType()
        {
            var doc = new Document();
            var walls = WallsTestData.Room(doc, 20, 10, out Level level);
            var type = (WallType)doc.GetElement(walls[0].GetTypeId());
            // The sweep is added to the room walls' type with an invalid profile id.
            WallsTestData.AddSweep(type, ElementId.InvalidElementId);

            var report = new SkirtingReport();
            // Only the first wall is passed in, but the row covers the whole type. It holds a plan
            // for each of the type's 4 walls, and only the passed wall's host is marked Selected.
            var rows = SkirtingRowBuilder.BuildRows(doc, walls.GetRange(0, 1), report);
            var row = Assert.Single(rows);
            Assert.Equal(1, row.WallCount);
            Assert.Equal("W1", row.HostTypeName);
            Assert.Equal(4, row.Plans.Count);
            Assert.Single(row.Plans, p => p.Host.Selected);
        }

        [Fact]
        public void SkirtingFromSweepSetsTheHostsBackOnlyWhenTheWallIsSetBack()
        {
            // 18 mm is about 0.059 ft, the profile thickness used below.
            double t = Geometry2D.MmToFeet(18);
            // The wall along y = 0 has its faces 0.5 ft either side and the sweep on its +Y face.
            foreach (var (fit, hostY, skirtingY) in new[] { (SkirtingFit.HostMovesBack, -t, 0.5 - t / 2), (SkirtingFit.RecessIntoWall, 0, 0.5 - t / 2), (SkirtingFit.AsTheSweepWas, 0, 0.5 + t / 2) })
            {
                var doc = new Document();
                var walls = WallsTestData.Room(doc, 20, 10, out Level level);
                var family = doc.AddElement(new Family { Name = "Skirting" });
                // The two profile lines make a section t wide and 0.3 high, from which the row is
                // sized.
                Document sketch = doc.EditFamily(family);
                sketch.AddElement(new CurveElement { GeometryCurve = Line.CreateBound(XYZ.Zero, new XYZ(t, 0, 0)) });
                sketch.AddElement(new CurveElement { GeometryCurve = Line.CreateBound(new XYZ(t, 0, 0), new XYZ(t, 0.3, 0)) });
                WallsTestData.AddSweep((WallType)doc.GetElement(walls[0].GetTypeId()), doc.AddElement(new FamilySymbol { Name = "18", Family = family }).Id);

                // As the window does: the rows listed, the row (sized from its profile) ticked, then converted with the fit chosen.
                var rows = SkirtingRowBuilder.BuildRows(doc, new List<Wall>(), new SkirtingReport());
                rows[0].Include = true;
                var report = new SkirtingReport();
                SkirtingRowBuilder.ApplySweeps(doc, rows.Where(r => r.Include && !r.Blocked).ToList(), false, fit, report);
                Assert.Equal((4, fit == SkirtingFit.HostMovesBack ? 4 : 0), (report.WallsCreated, report.HostsMovedBack));
                Assert.Equal(hostY, ((LocationCurve)walls[0].Location).Curve.GetEndPoint(0).Y, 6);
                // Of the skirting walls, only the one along the y = 0 wall has its midpoint below
                // y = 1; the others lie near y = 9.5 or have midpoints at y = 5.
                Assert.Equal(skirtingY, report.CreatedIds.Select(id => ((LocationCurve)doc.GetElement(id).Location).Curve.Evaluate(0.5, true).Y).Single(y => y < 1), 6);
            }
        }

        [Fact]
        public void SkirtingHostSetBackReturnsWhenItsTypeIsNotConverted()
        {
            // As above, set back, with one wall selected and converted alone; another wall of the type is in a group, so the type stays.
            double t = Geometry2D.MmToFeet(18);
            var doc = new Document();
            var walls = WallsTestData.Room(doc, 20, 10, out Level level);
            // Putting the third wall in a group is what keeps the type from being converted in
            // this case.
            walls[2].GroupId = new ElementId(7);
            var family = doc.AddElement(new Family { Name = "Skirting" });
            Document sketch = doc.EditFamily(family);
            sketch.AddElement(new CurveElement { GeometryCurve = Line.CreateBound(XYZ.Zero, new XYZ(t, 0, 0)) });
            sketch.AddElement(new CurveElement { GeometryCurve = Line.CreateBound(new XYZ(t, 0, 0), new XYZ(t, 0.3, 0)) });
            WallsTestData.AddSweep((WallType)doc.GetElement(walls[0].GetTypeId()), doc.AddElement(new FamilySymbol { Name = "18", Family = family }).Id);

            var rows = SkirtingRowBuilder.BuildRows(doc, walls.GetRange(0, 1), new SkirtingReport());
            rows[0].Include = true;
            var report = new SkirtingReport();
            // Because the type is not converted, the host set back is undone, so no hosts count as
            // moved and the first wall's start stays at y = 0.
            SkirtingRowBuilder.ApplySweeps(doc, rows, true, SkirtingFit.HostMovesBack, report);
            Assert.Equal((1, 0, 0.0), (report.TypesNotConverted, report.HostsMovedBack, ((LocationCurve)walls[0].Location).Curve.GetEndPoint(0).Y));
        }

        [Fact]
        public void SkirtingInstanceSweepOverASelectedAndAnUnselectedWallIsConvertedWhole()
        {
            double t = Geometry2D.MmToFeet(18);
            foreach (bool selectedOnly in new[] { true, false })
            {
                // One placed sweep along the inner faces of the walls on y = 0 and x = 20; only the first is selected.
                var doc = new Document();
                var walls = WallsTestData.Room(doc, 20, 10, out Level level);
                // Box extrudes a 0.3 ft high rectangle from the Z = 0 plane, standing in for one
                // straight length of the sweep's geometry.
                Solid Box(double x0, double y0, double x1, double y1) => GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { CurveLoop.Create(new List<Curve> {
                    Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y0, 0)), Line.CreateBound(new XYZ(x1, y0, 0), new XYZ(x1, y1, 0)),
                    Line.CreateBound(new XYZ(x1, y1, 0), new XYZ(x0, y1, 0)), Line.CreateBound(new XYZ(x0, y1, 0), new XYZ(x0, y0, 0)) }) }, XYZ.BasisZ, 0.3);
                // The two boxes run along the inner faces of the y = 0 wall (y 0.5 to 0.5 + t) and
                // of the x = 20 wall (x 19.5 − t to 19.5). The sweep is hosted on both walls.
                var sweep = doc.AddElement(new WallSweep { TypeId = doc.AddElement(new ElementType { Name = "Base" }).Id,
                    ModelGeometry = new GeometryElement(new GeometryObject[] { Box(1, 0.5, 19, 0.5 + t), Box(19.5 - t, 1, 19.5, 9) }) });
                sweep.AddWall(walls[0].Id);
                sweep.AddWall(walls[1].Id);

                var rows = SkirtingRowBuilder.BuildRows(doc, walls.GetRange(0, 1), new SkirtingReport());
                var row = Assert.Single(rows);
                row.Include = true;
                var report = new SkirtingReport();
                SkirtingRowBuilder.ApplySweeps(doc, rows, selectedOnly, SkirtingFit.AsTheSweepWas, report);
                // The unselected wall keeps the sweep when only selected walls convert; otherwise both walls get their skirting.
                Assert.Equal((selectedOnly, selectedOnly ? 0 : 2), (doc.GetElement(sweep.Id) != null, report.CreatedIds.Count(id => doc.GetElement(id) != null)));
            }
        }
    
        [Fact]
        public void WallSplitIntoPiecesAndAStraddlingDoorIsRefused()
        {
            var doc = new Document();
            var walls = WallsTestData.Room(doc, 20, 10, out Level level);
            // On the 20 ft first wall, pieces 0 to 0.4 and 0.6 to 1 are each 0.4 × 20 = 8 ft long,
            // leaving a 4 ft gap. The second piece carries a height of 8.
            var pieces = new List<WallPieceSpec> { new WallPieceSpec { T0 = 0, T1 = 0.4, UnconnectedHeight = 10 }, new WallPieceSpec { T0 = 0.6, T1 = 1, UnconnectedHeight = 8 } };
            var report = new WallSplitReport();
            // Every change is made inside one transaction that is rolled back at the end, so the
            // document is left as it was.
            using (var t = new Transaction(doc, "split"))
            {
                t.Start();
                var created = WallSplitter2.SplitWall(doc, walls[0], pieces, report);
                Assert.Equal(2, created.Count);
                // The original wall is deleted once its pieces are created.
                Assert.Null(doc.GetElement(walls[0].Id));
                var lengths = created.Select(id => ((LocationCurve)doc.GetElement(id).Location).Curve.Length).ToList();
                Assert.Equal(new[] { 8.0, 8.0 }, lengths.Select(l => System.Math.Round(l, 6)));
                Assert.Equal(8, doc.GetElement(created[1]).get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble(), 6);

                // A door across the cut between two pieces, with straddling refused.
                var symbol = doc.AddElement(new FamilySymbol { Name = "Door" });
                symbol.Activate();
                // The door is hosted on the third wall, at y = 10, with its box spanning x 9 to
                // 11.
                var door = doc.Create.NewFamilyInstance(new XYZ(10, 10, 0), symbol, walls[2], level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                door.ModelBoundingBox = new BoundingBoxXYZ { Min = new XYZ(9, 9.5, 0), Max = new XYZ(11, 10.5, 7) };
                var refused = new WallSplitReport();
                // The cut at 0.5 falls at x = 10, the middle of the 20 ft wall whichever way it
                // runs, and so inside the door's span.
                pieces = new List<WallPieceSpec> { new WallPieceSpec { T0 = 0, T1 = 0.5, UnconnectedHeight = 10 }, new WallPieceSpec { T0 = 0.5, T1 = 1, UnconnectedHeight = 10 } };
                // The refused split creates nothing, counts one RefusedInsertInCut, and leaves the
                // host wall in place.
                Assert.Empty(WallSplitter2.SplitWall(doc, walls[2], pieces, refused));
                Assert.Equal(1, refused.RefusedInsertInCut);
                Assert.NotNull(doc.GetElement(walls[2].Id));
                t.RollBack();
            }
        }
    }
}
