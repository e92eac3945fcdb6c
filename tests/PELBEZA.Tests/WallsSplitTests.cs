/*
 * Tests wall splitting on small hand-built models. BuildSplitRows finds columns crossing each wall
 * and turns them into per-wall rows with pieces as fractions of the wall curve, plus blocks and
 * notes. ApplySplits replaces the included walls with their pieces and moves doors onto them.
 * SplitWalls instead cuts each wall where the floor or roof above it changes height and sets each
 * piece's height to the underside it reaches. The last test traces a ceiling's edges to find the
 * higher ceilings beside it, and Box and Rect build the solids and outlines every test uses.
 */
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using CadWallImport;
using PELBEZA.Models;
using WallSplitting;
using Xunit;

namespace PELBEZA.Tests
{
    public class WallsSplitTests
    {
        [Fact]
        public void WallsAreSplitAtColumnsAndADoorAcrossAColumnBlocksItsWall()
        {
            var doc = new Document();
            var level = doc.AddElement(new Level { Name = "L0", Elevation = 0 });
            var type = doc.AddElement(new WallType { Name = "W1", Width = 1.0 });
            // Three 20 ft walls along X at y 0, 30 and 60, each 1 ft thick and 10 ft high, and
            // each one gets a 1 ft column at x 9 to 10.
            var walls = new[] { 0.0, 30, 60 }.Select(y => Wall.Create(doc, Line.CreateBound(new XYZ(0, y, 0), new XYZ(20, y, 0)), type.Id, level.Id, 10, 0, false, false)).ToList();
            walls[0].ModelGeometry = Box(0, -0.5, 0, 20, 0.5, 10);   // the second wall has no solid: its column is found from the column's edges
            foreach (var wall in walls)
            {
                double y = ((LocationCurve)wall.Location).Curve.GetEndPoint(0).Y;
                doc.AddElement(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_StructuralColumns), ModelGeometry = Box(9, y - 0.5, 0, 10, y + 0.5, 10) });
            }
            var symbol = doc.AddElement(new FamilySymbol { Name = "Door" });
            symbol.Activate();
            void Door(Wall host, double x0, double x1)
            {
                double y = ((LocationCurve)host.Location).Curve.GetEndPoint(0).Y;
                doc.Create.NewFamilyInstance(new XYZ((x0 + x1) / 2, y, 0), symbol, host, level, StructuralType.NonStructural)
                    .ModelBoundingBox = new BoundingBoxXYZ { Min = new XYZ(x0, y - 0.5, 0), Max = new XYZ(x1, y + 0.5, 7) };
            }
            // The first door, at 3 to 5 ft, clears the column, while the second, at 8.5 to 9.5 ft,
            // straddles the column's start at 9 ft.
            Door(walls[0], 3, 5);
            Door(walls[2], 8.5, 9.5);

            var rows = WallSplitter3.BuildSplitRows(doc, walls, new SplitOptions { Source = WallSplitter.GetModelSources(doc)[0] }, new WallSplitReport());
            Assert.All(rows, r => Assert.Equal(1, r.Hits));
            // The column removes 9 to 10 ft of a 20 ft wall, so the pieces run from 0 to 9/20 =
            // 0.45 and from 10/20 = 0.5 to 1.
            Assert.Equal(new[] { (0.0, 0.45), (0.5, 1.0) }, rows[0].Pieces.Select(p => (System.Math.Round(p.T0, 6), System.Math.Round(p.T1, 6))));
            // With no wall solid, the column is found from its own edges, and the row notes this.
            Assert.Contains(StringTable.BoundaryFallbackNote(), rows[1].Note);
            Assert.Equal((true, false), (rows[0].Include, rows[0].Blocked));
            // The door across the column would have no piece to sit in, so its wall is blocked and
            // left out.
            Assert.Equal((false, true), (rows[2].Include, rows[2].Blocked));
            Assert.Contains(StringTable.UncoveredOpeningsNote(), rows[2].Note);

            var report = WallSplitter3.ApplySplits(doc, rows);
            Assert.False(report.RolledBack);
            // Walls 0 and 1 are split, and only the door on wall 0 is moved, since wall 2 was
            // blocked.
            Assert.Equal((2, 1), (report.WallsSplit, report.InsertsRehosted));
            // Each split wall gives a 9 ft piece (0 to 9) and a 10 ft piece (10 to 20), in wall
            // order.
            Assert.Equal(new[] { 9.0, 10.0, 9.0, 10.0 }, report.CreatedIds.Select(id => System.Math.Round(((LocationCurve)doc.GetElement(id).Location).Curve.Length, 6)));
            Assert.Null(doc.GetElement(walls[0].Id));
            Assert.NotNull(doc.GetElement(walls[2].Id));
            // The door at 3 to 5 ft now hangs on the first piece, the one running from 0 to 9 ft.
            Assert.Contains(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>(), f => f.Symbol == symbol && f.Host?.Id == report.CreatedIds[0]);
        }

        [Fact]
        public void SplitRowsRefuseWallsWithoutCurvesOrHitsAndLookOnlyAtTheChosenStructure()
        {
            var doc = new Document();
            // The first column crosses walls[0], which gets one hit, while walls[1] meets no
            // column and so is neither included nor blocked.
            var walls = WallsTestData.Room(doc, 20, 10, out Level level);
            doc.AddElement(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_Columns), ModelGeometry = Box(9, -0.5, 0, 10, 0.5, 10) });
            // A wall with no location curve and a pinned wall are each blocked with their own
            // note.
            walls[2].Location = null;
            walls[3].Pinned = true;
            doc.AddElement(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_Columns), ModelGeometry = Box(-0.5, 4, 0, 0.5, 5, 10) });

            var rows = WallSplitter3.BuildSplitRows(doc, walls, new SplitOptions(), new WallSplitReport());
            Assert.Equal((1, true), (rows[0].Hits, rows[0].Include));
            Assert.Equal((0, false, false), (rows[1].Hits, rows[1].Include, rows[1].Blocked));
            Assert.Equal((true, StringTable.NoCurveNote()), (rows[2].Blocked, rows[2].Note));
            Assert.True(rows[3].Blocked);
            Assert.Contains(StringTable.PinnedNote(), rows[3].Note);

            // With IncludeStructuralElements off, the same wall gets no hit, and a null report is
            // accepted.
            Assert.All(WallSplitter3.BuildSplitRows(doc, walls.GetRange(0, 1), new SplitOptions { IncludeStructuralElements = false }, null), r => Assert.Equal(0, r.Hits));
            // None of the rows after the first is included, so nothing is attempted.
            Assert.Equal(0, WallSplitter3.ApplySplits(doc, rows.Skip(1).ToList()).WallsAttempted);
        }

        [Fact]
        public void WallsAttachToTheFloorAndRoofAboveThemPieceByPiece()
        {
            var doc = new Document();
            var level = doc.AddElement(new Level { Name = "L0", Elevation = 0 });
            var type = doc.AddElement(new WallType { Name = "W1", Width = 1.0 });
            doc.AddElement(new ViewFamilyType { Name = "3D", ViewFamily = ViewFamily.ThreeDimensional });
            var slab = doc.AddElement(new FloorType { Name = "Slab" });
            slab.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer> { new CompoundStructureLayer(1.0, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId) }));
            // The floor outline is at z 13 over x -5 to 12, and with its 1 ft slab the underside
            // the walls reach is at 12.
            Floor.Create(doc, new List<CurveLoop> { Rect(-5, -5, 12, 25, 13) }, slab.Id, level.Id);
            // A roof solid with its underside at 15 covers x 12 to 25 for y -5 to 5.
            doc.AddElement(new RoofBase { Category = Category.GetCategory(doc, BuiltInCategory.OST_Roofs), ModelGeometry = Box(12, -5, 15, 25, 5, 16) });
            Wall Make(double x0, double y, double x1) => Wall.Create(doc, Line.CreateBound(new XYZ(x0, y, 0), new XYZ(x1, y, 0)), type.Id, level.Id, 10, 0, false, false);
            // Wall 0 runs under the floor and then under the roof, wall 1 lies wholly under the
            // floor, and wall 2, at x 30 to 40, has nothing above it.
            var walls = new List<Wall> { Make(0, 0, 20), Make(0, 20, 10), Make(30, 0, 40) };
            // A door across the change of height, at 11.5 to 13 ft: the cut at 12 ft moves off it (to 11.5 ft less the probe spacing).
            var symbol = doc.AddElement(new FamilySymbol { Name = "Door" });
            symbol.Activate();
            doc.Create.NewFamilyInstance(new XYZ(12.25, 0, 0), symbol, walls[0], level, StructuralType.NonStructural).ModelBoundingBox = new BoundingBoxXYZ { Min = new XYZ(11.5, -0.5, 0), Max = new XYZ(13, 0.5, 7) };

            // Attach target 3 is taken, which in this model reaches both the floor and the roof.
            var choices = new SyncChoices { ModelSource = WallSplitter.GetModelSources(doc)[0], AttachTarget = WallSplitter.GetAttachTargets()[3] };
            var report = WallSplitter.SplitWalls(doc, walls, choices);
            Assert.False(report.RolledBack);
            // Wall 0 is split, wall 1 is only raised because a single target covers it, and wall 2
            // is refused for having none.
            Assert.Equal((1, 1, 1), (report.WallsSplit, report.WallsRaisedInPlace, report.NoTargetAbove));
            Assert.Equal((1, 1, 1), (report.CutsMovedOffDoors, report.StraddleFellBack, report.InsertsRehosted));
            Assert.Equal(new[] { walls[2].Id }, report.RefusedIds);
            var pieces = report.CreatedIds.Select(id => (Wall)doc.GetElement(id)).ToList();
            // The cut at 12 ft moves to 11.5 ft less ProbeSpacing to clear the door, so the pieces
            // are that long and 8.5 plus ProbeSpacing, still summing to 20.
            Assert.Equal(new[] { 11.5 - WallSplitter2.ProbeSpacing, 8.5 + WallSplitter2.ProbeSpacing }.Select(l => System.Math.Round(l, 3)), pieces.Select(w => System.Math.Round(((LocationCurve)w.Location).Curve.Length, 3)));
            // The piece under the floor rises to 12 ft, and the piece under the roof rises to 15
            // ft.
            Assert.Equal(new[] { 12.0, 15.0 }, pieces.Select(w => System.Math.Round(w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble(), 3)));
            Assert.Equal(12, walls[1].get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble(), 3);
            // The scan view that the split makes is deleted before SplitWalls returns.
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(View3D)).ToElements());

            // Default SyncChoices attempt no wall, and a document with no targets gives a single
            // note.
            Assert.Equal(0, WallSplitter.SplitWalls(doc, walls, new SyncChoices()).WallsAttempted);
            Assert.Single(WallSplitter.SplitWalls(new Document(), walls, choices).Notes);
        }

        [Fact]
        public void BulkheadEdgeIsSampledUpToTheHigherCeilingsBesideIt()
        {
            var doc = new Document();
            var level = doc.AddElement(new Level { Name = "L0", Elevation = 0 });
            doc.AddElement(new ViewFamilyType { Name = "3D", ViewFamily = ViewFamily.ThreeDimensional });
            var board = doc.AddElement(new CeilingType { Name = "Board" });
            board.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer> { new CompoundStructureLayer(0.1, MaterialFunctionAssignment.Finish1, ElementId.InvalidElementId) }));
            // A ceiling at 9 ft covers the square from 0 to 10, with ceilings at 11 and 12 ft
            // beside its x = 10 edge, divided at y 6.
            var low = Ceiling.Create(doc, new List<CurveLoop> { Rect(0, 0, 10, 10, 9) }, board.Id, level.Id);
            Ceiling.Create(doc, new List<CurveLoop> { Rect(10, 0, 20, 6, 11) }, board.Id, level.Id);
            Ceiling.Create(doc, new List<CurveLoop> { Rect(10, 6, 20, 10, 12) }, board.Id, level.Id);

            // As BulkheadWindow reads a ceiling: the edges of its lowest downward face, then each edge sampled beside and above.
            var bottom = low.get_Geometry(new Options()).OfType<Solid>().SelectMany(s => s.Faces.Cast<Face>()).OfType<PlanarFace>().Single(f => f.FaceNormal.Z < -0.99);
            // The bottom face found is at 9 ft, the height from which the edges are traced.
            Assert.Equal(9, bottom.Origin.Z, 9);
            var edges = bottom.EdgeLoops.Cast<EdgeArray>().SelectMany(l => l.Cast<Edge>()).Select(e => e.AsCurve()).ToList();
            var target = WallSplitter.GetAttachTargets()[0];
            var source = WallSplitter.GetModelSources(doc)[0];
            var view = WallSplitter.CreateScanView(doc, target.Categories, source, out string error);
            // The intersector finds only faces of the target categories, as seen in the scan view.
            var ri = new ReferenceIntersector(new ElementMulticategoryFilter(target.Categories), FindReferenceTarget.Face, view);
            var cats = new HashSet<long>(target.Categories.Select(c => ElementPlacement.ElementSelection.ToIdValue(new ElementId(c))));
            var traced = edges.Select(edge =>
            {
                // n is d turned a quarter turn in plan, flipped when needed so that it points away
                // from the ceiling's centre at (5, 5).
                XYZ d = (edge.GetEndPoint(1) - edge.GetEndPoint(0)).Normalize(), n = new XYZ(-d.Y, d.X, 0);
                if (n.DotProduct(edge.Evaluate(0.5, true) - new XYZ(5, 5, 9)) < 0) n = n.Negate();
                // Each sample probes up from a point 0.16 ft outside the edge and from the edge
                // point itself; heights not above 9.001 are dropped, so the low ceiling never
                // counts, and a sample with no higher hit gives NaN.
                return CurveSampler.SampleCurve(edge, p => new[] { WallSplitter.MeasureHitHeight(doc, ri, source, cats, new XYZ(p.X + n.X * 0.16, p.Y + n.Y * 0.16, 0), 9),
                    WallSplitter.MeasureHitHeight(doc, ri, source, cats, new XYZ(p.X, p.Y, 0), 9.1) }.Where(z => z > 9.001).DefaultIfEmpty(double.NaN).Min());
            }).ToList();
            // The edge running along x = 10 is the one with the higher ceilings beside it.
            var side = traced[edges.FindIndex(e => e.GetEndPoint(0).X == 10 && e.GetEndPoint(1).X == 10)];
            // Segment ends are fractions of the 10 ft edge, so multiplying by 10 gives feet: 6 ft
            // at 11 for y 0 to 6, and 4 ft at 12 for y 6 to 10.
            var parts = side.Select(s => (System.Math.Round(System.Math.Abs(s.End - s.Start) * 10, 3), s.Value)).OrderBy(s => s.Value);
            Assert.Equal(new[] { (6.0, 11.0), (4.0, 12.0) }, parts);
            // The other three edges have no ceiling beside them and give no segments.
            Assert.Equal(3, traced.Count(t => t.Count == 0));
        }

        /// <summary>
        /// Builds a box solid by extruding the rectangle at z0 upward by z1 - z0.
        /// </summary>
        static GeometryElement Box(double x0, double y0, double z0, double x1, double y1, double z1) =>
            new GeometryElement(new GeometryObject[] { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { Rect(x0, y0, x1, y1, z0) }, XYZ.BasisZ, z1 - z0) });

        static CurveLoop Rect(double x0, double y0, double x1, double y1, double z)
        {
            var p = new[] { new XYZ(x0, y0, z), new XYZ(x1, y0, z), new XYZ(x1, y1, z), new XYZ(x0, y1, z) };
            var loop = new CurveLoop();
            // (i + 1) % 4 joins the fourth corner back to the first, which closes the loop.
            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
            return loop;
        }
    }
}
