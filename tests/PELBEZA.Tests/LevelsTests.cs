/*
 * Exercises the level tools against in-memory documents: copying to another level, walking
 * connected MEP elements, reassigning elements to a level by elevation, position snapshots stored
 * in a workbook, grouping of level dependents, aligning a linked model onto the host's grids and
 * levels, and mirroring. Most tests follow one chain of calls: GetLevelItems and BuildElementIndex
 * feed the counting and matching calls, whose ids then drive a copy, reassign or restore. The
 * index is a snapshot of the document, so a test rebuilds it after changing the model before
 * querying it again.
 */
using System.Collections.Generic;
using System.Linq;
using Alignment;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using PELBEZA.Models;
using Xunit;

namespace PELBEZA.Tests
{
    public class LevelsTests
    {
        private static Level AddLevel(Document doc, string name, double elevation)
        {
            // The name is set after Level.Create, so tests can look levels up by name and list
            // them in this order.
            var level = Level.Create(doc, elevation);
            level.Name = name;
            return level;
        }

        /// <summary>A point-placed family instance on a level, with its level and offset parameters.</summary>
        private static FamilyInstance AddFixture(Document doc, Level level, double offset, double x = 1, BuiltInCategory cat = BuiltInCategory.OST_PlumbingFixtures)
        {
            // The point's Z is the level elevation plus the offset, so the location and the offset
            // parameter describe the same height; for example, level 0 with offset 2 gives Z = 2.
            var fi = doc.AddElement(new FamilyInstance { Category = Category.GetCategory(doc, cat), LevelId = level.Id, Location = new LocationPoint(new XYZ(x, 1, level.Elevation + offset)) });
            // Both parameters are registered under built-in ids, so
            // get_Parameter(BuiltInParameter) in the tools and in the asserts can find them.
            fi.AddParameter("Level", StorageType.ElementId, BuiltInParameter.FAMILY_LEVEL_PARAM).Set(level.Id);
            fi.AddParameter("Offset", StorageType.Double, BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM).Set(offset);
            return fi;
        }

        [Fact]
        public void CopyToLevelCopiesRehostsMovesWallTopsAndUndoRemovesTheCopies()
        {
            var doc = new Document();
            // Three levels ten feet apart at 0, 10 and 20; the copy goes from L1 to L2, and the
            // wall's top then has to move on to L3.
            var l1 = AddLevel(doc, "L1", 0); var l2 = AddLevel(doc, "L2", 10); var l3 = AddLevel(doc, "L3", 20);
            var fixture = AddFixture(doc, l1, 2);
            var wall = doc.AddElement(new Wall { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls), LevelId = l1.Id });
            // The wall's base is L1 and its top is L2, so a copy one level up should span L2 to
            // L3.
            wall.AddParameter("Base", StorageType.ElementId, BuiltInParameter.WALL_BASE_CONSTRAINT).Set(l1.Id);
            wall.AddParameter("Top", StorageType.ElementId, BuiltInParameter.WALL_HEIGHT_TYPE).Set(l2.Id);
            // This generic model has no location and no level parameter, so the copy cannot rehost
            // it and it keeps its source level.
            var loose = doc.AddElement(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel), LevelId = l1.Id });

            var tools = new LevelElementTools();
            var levels = tools.GetLevelItems(doc);
            Assert.Equal(new[] { "L1", "L2", "L3" }, levels.Select(l => l.Name));
            var index = tools.BuildElementIndex(doc);
            var counts = tools.GetCategoryCounts(index, l1.Id, Phase.Start);
            // The fixture, the wall and the loose generic model are all counted on L1.
            Assert.Equal(3, counts.Sum(c => c.Count));
            // Passing every counted category name selects all three elements.
            var ids = tools.GetMatchingIds(index, l1.Id, new HashSet<string>(counts.Select(c => c.Name)), Phase.Start);
            // Nothing sits yet at any source position plus 10 feet, so the count is zero before
            // the copy.
            Assert.Equal(0, tools.CountMatchingElements(doc, index, ids, levels[0], levels[1], new XYZ(0, 0, 10)));

            var result = tools.CopyElementsToLevel(doc, levels[0], levels[1], ids, true, XYZ.Zero, false, levels);

            // Three copies are made; two are rehosted (the fixture and the wall), and the generic
            // model is the one kept on its source level, tallied under its category name.
            Assert.Equal(3, result.Copied);
            Assert.Equal(2, result.Rehosted);
            Assert.Equal(1, result.KeptSource);
            Assert.Equal(1, result.KeptSourceByCategory["GenericModel"]);
            // The wall copy's top moves from L2 to L3, one level up like its base, while the
            // original wall still ends at L2.
            Assert.Equal(1, result.TopsMoved);
            var copies = result.ElementIds.Select(doc.GetElement).ToList();
            var fixtureCopy = copies.OfType<FamilyInstance>().Single(c => c.Category.Name == "PlumbingFixtures");
            // The copy keeps its offset of 2 above its new level: L2 at 10 plus 2 gives Z = 12.
            Assert.True(new XYZ(1, 1, 12).IsAlmostEqualTo(((LocationPoint)fixtureCopy.Location).Point, 1e-9));
            Assert.Equal(l2.Id, fixtureCopy.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM).AsElementId());
            Assert.Equal(2, fixtureCopy.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM).AsDouble(), 9);
            var wallCopy = copies.OfType<Wall>().Single();
            Assert.Equal(l2.Id, wallCopy.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).AsElementId());
            Assert.Equal(l3.Id, wallCopy.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId());
            Assert.Equal(l2.Id, wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId());

            // A second run would land on top of the first copy.
            index = tools.BuildElementIndex(doc);
            Assert.Equal(1, tools.CountMatchingElements(doc, index, ids, levels[0], levels[1], new XYZ(0, 0, 10)));

            // DeleteElements returns a count and an error; removing the three new ids undoes the
            // copy and leaves the source fixture in place.
            var (deleted, error) = tools.DeleteElements(doc, result.ElementIds);
            Assert.Null(error);
            Assert.Equal(3, deleted);
            Assert.All(result.ElementIds, id => Assert.Null(doc.GetElement(id)));
            Assert.NotNull(doc.GetElement(fixture.Id));
        }

        [Fact]
        public void ConnectionWalkGrowsTheSelectionAndStaysOnTheSourceLevelWhenAsked()
        {
            var doc = new Document();
            var l1 = AddLevel(doc, "L1", 0); var l2 = AddLevel(doc, "L2", 10);
            var type = doc.AddElement(new DuctType { Name = "Round" });
            // Each duct is one foot long along X at height 1, and its connector 1 joins the next
            // duct's connector 0, forming the chain a, b, c, d with only c on L2.
            Duct Add(Level l, double x) => Duct.Create(doc, null, type.Id, l.Id, new XYZ(x, 0, 1), new XYZ(x + 1, 0, 1));
            var a = Add(l1, 0); var b = Add(l1, 1); var c = Add(l2, 2); var d = Add(l1, 3);
            a.ConnectorManager.Lookup(1).ConnectTo(b.ConnectorManager.Lookup(0));
            b.ConnectorManager.Lookup(1).ConnectTo(c.ConnectorManager.Lookup(0));
            c.ConnectorManager.Lookup(1).ConnectTo(d.ConnectorManager.Lookup(0));
            var tools = new LevelElementTools();

            // Staying on L1, the walk from a reaches b and stops at c; b is the one added element
            // and c is counted once as a level crossing, and d is never reached because the only
            // way to it passes through c.
            var stay = tools.CollectConnectedElements(doc, new List<ElementId> { a.Id }, 4, 100, l1.Id, true, out var added, out var cross).ToList();
            Assert.Equal(new[] { a.Id, b.Id }, stay);
            Assert.Equal(1, added);
            Assert.Equal(1, cross);

            // Without the level restriction the walk passes c and reaches d, adding three elements
            // to the seed.
            var all = tools.CollectConnectedElements(doc, new List<ElementId> { a.Id }, 4, 100, l1.Id, false, out added, out cross).ToList();
            Assert.Equal(new[] { a.Id, b.Id, c.Id, d.Id }, all);
            Assert.Equal(3, added);

            // Ducts without a level parameter take the target as their reference level.
            var levels = tools.GetLevelItems(doc);
            // Ducts carry no level parameter, yet both copies count as rehosted because their
            // reference level is set to the target.
            var copy = tools.CopyElementsToLevel(doc, levels[0], levels[1], new List<ElementId> { a.Id, b.Id }, true, XYZ.Zero, false, levels);
            var copies = copy.ElementIds.Select(doc.GetElement).Cast<Duct>().ToList();
            Assert.Equal(2, copy.Rehosted);
            Assert.All(copies, c2 => Assert.Equal(l2.Id, c2.ReferenceLevel.Id));

            // With 1 in place of 4 the walk takes a single step from a, returning only a and b.
            Assert.Equal(2, tools.CollectConnectedElements(doc, new List<ElementId> { a.Id }, 1, 100, l1.Id, false, out _, out _).Count());
        }

        [Fact]
        public void ReassignByElevationKeepsTheHeightAndRefusesWhatItMustNot()
        {
            var doc = new Document();
            var l1 = AddLevel(doc, "L1", 0); var l2 = AddLevel(doc, "L2", 10);
            // An offset of 11 above L1 puts Z at 11, above L2 at 10, so its elevation points to
            // L2.
            var high = AddFixture(doc, l1, 11);                      // sits on L2
            var low = AddFixture(doc, l1, 3, 2);                     // sits on L1 already
            // These four fixtures and the two elements after them all sit at Z = 12, which points
            // to L2, but each one is blocked or skipped for a different reason.
            var pinned = AddFixture(doc, l1, 12, 3); pinned.Pinned = true;
            var grouped = AddFixture(doc, l1, 12, 4); grouped.GroupId = new ElementId(7);
            var readOnly = AddFixture(doc, l1, 12, 5); readOnly.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM).IsReadOnly = true;
            var noParam = doc.AddElement(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel), LevelId = l1.Id, Location = new LocationPoint(new XYZ(0, 0, 12)) });
            var centreline = AddFixture(doc, l1, 12, 6, BuiltInCategory.OST_DuctCurvesCenterLine);

            var tools = new LevelElementTools();
            var levels = tools.GetLevelItems(doc);
            var index = tools.BuildElementIndex(doc);
            // AssignLevels fills each index record's TargetLevelId from its elevation; the
            // reassign step then reads those targets.
            tools.AssignLevels(doc, index, levels);
            var target = index.Records.ToDictionary(r => r.Id, r => r.TargetLevelId);
            Assert.Equal(l2.Id, target[high.Id]);
            Assert.Equal(l1.Id, target[low.Id]);
            // Phase.End matches by target level, so every element bound for L2 is listed and only
            // the low fixture, which stays on L1, is left out.
            Assert.Equal(new[] { high.Id, pinned.Id, grouped.Id, readOnly.Id, noParam.Id, centreline.Id },
                tools.GetMatchingIds(index, l2.Id, new HashSet<string>(index.CategoryNames.Values), Phase.End));

            var ids = index.Records.Select(r => r.Id).ToList();
            // The reassigner takes the target through a callback, here the dictionary built from
            // the index.
            var res = new LevelReassigner().ReassignLevels(doc, ids, id => target[id], levels);

            // All seven records are attempted, but only one actually changes level.
            Assert.Equal(7, res.Attempted);
            Assert.Equal(1, res.Changed);
            Assert.Equal(new[] { high.Id }, res.ChangedIds);
            Assert.Equal(l2.Id, high.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM).AsElementId());
            // The offset becomes 11 - 10 = 1, so the fixture keeps its height of 11 above zero.
            Assert.Equal(1, high.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM).AsDouble(), 9);
            Assert.Equal(1, res.AlreadyThere);
            Assert.Equal(1, res.RefusedPinned);
            Assert.Equal(1, res.RefusedInGroup);
            Assert.Equal(1, res.RefusedReadOnly);
            Assert.Equal(1, res.RefusedNoLevelParam);
            Assert.Equal(1, res.SkippedCentreline);
            // Pinned, grouped, read-only and missing-parameter elements make four refused ids; the
            // centreline element counts as skipped, not refused.
            Assert.Equal(4, res.RefusedIds.Count);
            Assert.Equal(l1.Id, pinned.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM).AsElementId());
        }

        [Fact]
        public void SnapshotRoundTripsThroughItsWorkbookAndFindsMovedUnchangedMissingAndLevelChanged()
        {
            var doc = new Document("Tower");
            var l1 = AddLevel(doc, "L1", 0); var l2 = AddLevel(doc, "L2", 10);
            // Four fixtures one foot above L1 at x = 1, 5, 9 and 13, each with a point location at
            // (x, 1, 1).
            var moved = AddFixture(doc, l1, 1, 1); var still = AddFixture(doc, l1, 1, 5);
            var gone = AddFixture(doc, l1, 1, 9); var relevelled = AddFixture(doc, l1, 1, 13);
            // A pipe-category instance with a curve location, so its shape can change without its
            // start point moving.
            var pipe = doc.AddElement(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves), LevelId = l1.Id,
                Location = new LocationCurve(Line.CreateBound(new XYZ(0, 0, 1), new XYZ(10, 0, 1))) });
            var service = new PositionService();
            Assert.Equal(new[] { "PipeCurves", "PlumbingFixtures" }, service.ListCategoryFilters(doc).Select(c => c.Name));
            var ids = service.CollectIdsByCategory(doc, new HashSet<string> { "PlumbingFixtures", "PipeCurves" });
            var path = System.IO.Path.Combine(TestEnvironment.NewFolder(), "snap.xlsx");
            // The label text is stored in the workbook and comes back as the snapshot's Label.
            service.ExportToExcel(path, doc, service.ReadPositionRows(doc, ids), "5 rows");

            // 3.28084 feet is one metre, so the reported distance of 1.0 shows that distances are
            // given in metres.
            ElementTransformUtils.MoveElement(doc, moved.Id, new XYZ(3.28084, 0, 0));
            doc.Delete(gone.Id);
            relevelled.LevelId = l2.Id;
            ((LocationCurve)pipe.Location).Curve = Line.CreateBound(new XYZ(0, 0, 1), new XYZ(10, 5, 1));

            var snap = service.ImportFromExcel(path);
            Assert.Equal("Tower", snap.DocumentTitle);
            Assert.Equal("5 rows", snap.Label);
            var diffs = service.ComparePositions(doc, snap);
            // Rows whose element no longer exists have a null Id, so they are dropped before
            // keying by id.
            var byId = diffs.Where(d => d.Id != null).ToDictionary(d => d.Id, d => d);
            // The deleted fixture's row comes first and is identified only by the id text saved in
            // the snapshot.
            Assert.Equal(PositionStatus.Missing, diffs[0].Status);
            Assert.Equal(gone.Id.Value.ToString(), diffs[0].IdText);
            Assert.Equal(PositionStatus.Moved, byId[moved.Id].Status);
            Assert.Equal(1.0, byId[moved.Id].DistanceM, 3);
            Assert.Equal(PositionStatus.Unchanged, byId[still.Id].Status);
            Assert.Equal(PositionStatus.LevelChanged, byId[relevelled.Id].Status);
            Assert.True(byId[pipe.Id].ShapeChanged);
            // A changed curve is reported as a shape change that the restore cannot undo.
            Assert.False(byId[pipe.Id].CanRestore);

            // Only the moved fixture is put back; the level-changed fixture and the reshaped pipe
            // are neither restored nor counted as skipped.
            var (restored, skipped, _) = service.RestorePositions(doc, diffs);
            Assert.Equal(1, restored);
            Assert.Equal(0, skipped);
            Assert.True(new XYZ(1, 1, 1).IsAlmostEqualTo(((LocationPoint)moved.Location).Point, 1e-6));
            Assert.Equal(PositionStatus.Unchanged, service.ComparePositions(doc, snap).Single(d => d.Id == moved.Id).Status);
        }

        [Fact]
        public void SnapshotTakenOnACommaDecimalMachineReadsBackItsOwnCoordinates()
        {
            var doc = new Document("Tower");
            var fixture = AddFixture(doc, AddLevel(doc, "L1", 0), 1);
            var service = new PositionService();
            var path = System.IO.Path.Combine(TestEnvironment.NewFolder(), "snap.xlsx");
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma; export and import both run under it, and an
            // Unchanged result shows the coordinates read back to the same values.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                service.ExportToExcel(path, doc, service.ReadPositionRows(doc, new List<ElementId> { fixture.Id }), "");
                Assert.Equal(PositionStatus.Unchanged, service.ComparePositions(doc, service.ImportFromExcel(path)).Single().Status);
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void LevelDependentsKeepHostsApartFromLevelledFamiliesAndCountEachOnce()
        {
            var doc = new Document();
            var l1 = AddLevel(doc, "L1", 0);
            var wall = doc.AddElement(new Wall { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls), LevelId = l1.Id });
            wall.AddParameter("Base", StorageType.ElementId, BuiltInParameter.WALL_BASE_CONSTRAINT).Set(l1.Id);
            // The door is hosted by the wall, while the second fixture has no host.
            AddFixture(doc, l1, 0, cat: BuiltInCategory.OST_Doors).Host = wall;
            AddFixture(doc, l1, 0);

            var result = new ElementGrouper().Collect(doc, l1.Id, "L1");
            // The wall is kept apart from the other dependents, and the hosted door is grouped
            // with the free fixture rather than listed as an insert, so three elements are each
            // counted once.
            Assert.Equal(new[] { wall.Id }, result.Walls);
            Assert.Equal(2, result.Floors.Count);
            Assert.Empty(result.Inserts);
            Assert.Equal(3, result.TotalCount);
        }

        [Fact]
        public void GridsAndLevelsOfALinkAreAlignedOntoTheHostsWithTheirOffset()
        {
            var host = new Document("Host");
            var linked = new Document("Arch");
            foreach (var d in new[] { host, linked })
            {
                // Both documents get the same two grids: A along X and 1 along Y, both starting at
                // the origin.
                d.AddElement(new Grid { Name = "A", Curve = Line.CreateBound(new XYZ(0, 0, 0), new XYZ(100, 0, 0)) });
                d.AddElement(new Grid { Name = "1", Curve = Line.CreateBound(new XYZ(0, 0, 0), new XYZ(0, 100, 0)) });
            }
            // The host level is at 2 and the link level at 0, so the solve should report an
            // elevation delta of 2.
            AddLevel(host, "L0", 2); AddLevel(linked, "Ground", 0);
            var type = host.AddElement(new RevitLinkType { Name = "Arch.rvt", LinkedDocument = linked });
            // The link is placed at (10, 5, 0) and turned 0.3 radians, which the alignment has to
            // undo.
            var link = host.AddElement(new RevitLinkInstance { Name = "Arch.rvt", TypeId = type.Id, Pinned = true,
                Location = new LocationPoint(new XYZ(10, 5, 0)) { Rotation = 0.3 } });

            var info = RevitModelQueries.GetRevitLinks(host).Single();
            Assert.True(info.IsLinkLoaded);
            var linkDoc = RevitModelQueries.GetLinkDocument(host, info.IdText);
            var t = RevitModelQueries.GetLinkTransform(host, info.IdText);
            var hostGrids = RevitModelQueries.GetGridInfos(host, null);
            var linkGrids = RevitModelQueries.GetGridInfos(linkDoc, t);
            // Through the link transform, grid 1's start lands at x = 10, the link's placement
            // offset.
            Assert.Equal(10, linkGrids[1].Line.Ax, 9);
            var solve = AlignmentSolver.Solve(linkGrids[1].Line, linkGrids[0].Line, hostGrids[1].Line, hostGrids[0].Line,
                RevitModelQueries.GetLevelInfos(linkDoc, t)[0].ElevationFeet, RevitModelQueries.GetLevelInfos(host, null)[0].ElevationFeet);
            Assert.True(solve.Ok, solve.Problem);
            // Turning by -0.3 cancels the link's rotation, and 2 - 0 gives the elevation delta.
            Assert.Equal(-0.3, solve.AngleRadians, 9);
            Assert.Equal(2, solve.ElevationDeltaFeet, 9);

            // Apply moves the link instance, so both the link transform and the levels read
            // through it change.
            var result = AlignmentApplier.Apply(host, info.IdText, solve, true, null);

            Assert.False(result.RolledBack);
            Assert.Equal(1, result.LevelsShifted);
            Assert.NotEmpty(result.Warnings);
            t = RevitModelQueries.GetLinkTransform(host, info.IdText);
            var moved = RevitModelQueries.GetGridInfos(linkDoc, t);
            // After the move, each host grid and its transformed link grid, paired in order, share
            // a start point and an angle to six places.
            foreach (var (h, l) in hostGrids.Zip(moved))
            {
                Assert.Equal(h.Line.Ax, l.Line.Ax, 6); Assert.Equal(h.Line.Ay, l.Line.Ay, 6);
                Assert.Equal(h.Line.AngleRadians, l.Line.AngleRadians, 6);
            }
            // The link level, read through the new transform, now sits at the host level's
            // elevation of 2.
            Assert.Equal(2, RevitModelQueries.GetLevelInfos(linkDoc, t)[0].ElevationFeet, 9);

            // Two parallel pairs give no pivot, and Apply refuses a failed solve without a change.
            var bad = AlignmentSolver.Solve(hostGrids[0].Line, hostGrids[0].Line, hostGrids[1].Line, hostGrids[0].Line, null, null);
            Assert.False(bad.Ok);
            Assert.True(AlignmentApplier.Apply(host, info.IdText, bad, false, null).RolledBack);
        }

        [Fact]
        public void MirrorPlanMirrorsWhatItCanAndExcludesALockedAndALinkedElementWithTheReason()
        {
            var doc = new Document();
            var l1 = AddLevel(doc, "L1", 0);
            // Fixtures at x = 1, 2 and 3 on L1, the third pinned, plus a link instance at x = 4.
            var a = AddFixture(doc, l1, 0, 1); var b = AddFixture(doc, l1, 0, 2);
            var pinned = AddFixture(doc, l1, 0, 3); pinned.Pinned = true;
            var link = doc.AddElement(new RevitLinkInstance { Name = "Arch.rvt", Location = new LocationPoint(new XYZ(4, 0, 0)) });

            var plan = ElementPlacement.MirrorPlanner.BuildMirrorPlan(doc, new List<ElementId> { a.Id, b.Id, pinned.Id, link.Id }, true);
            var reasons = plan.Items.ToDictionary(i => i.IdText, i => i.Exclude);
            Assert.Equal(MirrorExcludeReason.None, reasons[a.Id.ToString()]);
            Assert.Equal(MirrorExcludeReason.Locked, reasons[pinned.Id.ToString()]);
            Assert.Equal(MirrorExcludeReason.LinkedFile, reasons[link.Id.ToString()]);
            // Only a and b are planned for mirroring; the pinned fixture and the link are kept
            // with their reasons.
            Assert.Equal(2, plan.ToMirror);

            // Two equal points define no line, so no plane is made and the refusal text is filled
            // in.
            Assert.Null(ElementPlacement.MirrorPlanner.CreateMirrorPlane(new XYZ(5, 0, 0), new XYZ(5, 0, 0), out var refusal));
            Assert.NotEmpty(refusal);
            // These points give a vertical plane through x = 5 running along Y.
            var plane = ElementPlacement.MirrorPlanner.CreateMirrorPlane(new XYZ(5, 0, 0), new XYZ(5, 10, 0), out refusal);

            var result = ElementPlacement.MirrorPlanner.ApplyMirror(doc, plan, plane, true);

            Assert.False(result.RolledBack, string.Join("; ", result.Failures));
            Assert.Equal(2, result.Mirrored);
            var xs = result.NewIdTexts.Select(t => ((LocationPoint)doc.GetElement(new ElementId(long.Parse(t))).Location).Point.X).OrderBy(x => x);
            // Mirroring about x = 5 maps x to 10 - x, so 1 becomes 9 and 2 becomes 8.
            Assert.Equal(new[] { 8.0, 9.0 }, xs.Select(x => System.Math.Round(x, 6)));
            // The originals keep their places, so the mirrored elements are new ones.
            Assert.Equal(1.0, ((LocationPoint)a.Location).Point.X, 9);
            Assert.Equal(3.0, ((LocationPoint)pinned.Location).Point.X, 9);
        }
    }
}
