/*
 * Tests fixture rehosting end to end. RehostScanner builds a RehostPlan that groups fixtures by
 * the wall or ceiling they should move to and lists refused fixtures in Sections. FixturePlacer
 * rebuilds the planned fixtures, and RehostStepHandler walks a user through staging and verifying
 * each group. The solver tests feed hand-made ray hits to RehostSolver.Choose to pin down how
 * range, facing, side and embedding pick or refuse a target. A theory checks how
 * ClassifyOrientation picks wall or ceiling mode. Each scan-based test starts from a fresh
 * RehostTestModel, so no state carries between tests.
 */
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElementPlacement;
using PELBEZA.Models;
using PELBEZA.UI;
using Xunit;

namespace PELBEZA.Tests
{
    public class RehostTests
    {
        [Fact]
        public void Scan_places_fixtures_on_the_nearest_wall_or_ceiling_and_refuses_one_too_far()
        {
            var m = new RehostTestModel();
            var onWall = m.Fixture(new XYZ(5, 1, 4), XYZ.BasisY);            // 0.75 ft in front of the wall
            var underCeiling = m.Fixture(new XYZ(5, 5, 8), -XYZ.BasisZ);     // 1 ft below the ceiling
            // The ceiling face the others reach is at z 9, so this fixture is 12 ft off it, while
            // the 3000 mm range is about 9.84 ft (3000 / 304.8), so the scan refuses it.
            var farBelow = m.Fixture(new XYZ(12, 5, -3), -XYZ.BasisZ);       // 12 ft below it, past 3000 mm

            // Records come back one per target, wall before ceiling here, and each holds the
            // fixtures moved to that target with their planned points on its face.
            RehostPlan plan = RehostScanner.BuildRehostReportFull(m.Doc, new List<ElementId> { onWall.Id, underCeiling.Id, farBelow.Id },
                RehostMode.Auto, 3000, null, false, ElementId.InvalidElementId);

            Assert.True(string.IsNullOrEmpty(plan.Title));
            Assert.Equal(new[] { m.Wall.Id.Value, m.Ceiling.Id.Value }, plan.Records.Select(g => g.TargetId.Value));
            Assert.Equal(new[] { onWall.Id.Value, underCeiling.Id.Value }, plan.Records.Select(g => g.Items.Single().SourceId.Value));
            // The wall face is at y 0.25, so the fixture at y 1 is moved 0.75 ft back onto it; the
            // ceiling fixture likewise rises from z 8 to the face at z 9.
            Assert.True(plan.Records[0].Items[0].Location.IsAlmostEqualTo(new XYZ(5, 0.25, 4)));
            Assert.True(plan.Records[1].Items[0].Location.IsAlmostEqualTo(new XYZ(5, 5, 9)));
            ElementInfo refused = Assert.Single(plan.Sections);
            Assert.Equal(farBelow.Id.Value, refused.ElementId.Value);
            Assert.Equal(StringTable.GetString3003(), refused.Category);

            // Placing replaces each planned fixture with a new instance hosted on its target face
            // and deletes the old one, while the refused fixture is left in the model.
            BuildingSummary summary = FixturePlacer.PlaceFamilyInstances(m.Doc, plan, new NameFilter());

            Assert.Equal(2, summary.Placed);
            Assert.Null(m.Doc.GetElement(onWall.Id));
            Assert.Null(m.Doc.GetElement(underCeiling.Id));
            var rebuilt = summary.LevelIds.Select(id => (FamilyInstance)m.Doc.GetElement(id)).ToList();
            Assert.Equal(new[] { m.Wall.Id.Value, m.Ceiling.Id.Value }, rebuilt.Select(f => f.HostFace.ElementId.Value));
            Assert.True(((LocationPoint)rebuilt[0].Location).Point.IsAlmostEqualTo(new XYZ(5, 0.25, 4)));
            Assert.NotNull(m.Doc.GetElement(farBelow.Id));
        }

        [Fact]
        public void Walkthrough_stages_each_group_verifies_the_rehosted_ones_and_requeues_the_rest_counting_each_fixture_once()
        {
            var m = new RehostTestModel();
            var onWall = m.Fixture(new XYZ(5, 1, 4), XYZ.BasisY);
            var onWall2 = m.Fixture(new XYZ(8, 1, 4), XYZ.BasisY);
            var underCeiling = m.Fixture(new XYZ(5, 5, 8), -XYZ.BasisZ);
            RehostPlan plan = RehostScanner.BuildRehostReport(m.Doc, new List<ElementId> { onWall.Id, onWall2.Id, underCeiling.Id }, RehostMode.Auto, 3000, null);
            var uidoc = new UIDocument(m.Doc);
            var uiapp = new UIApplication(null) { ActiveUIDocument = uidoc };
            // Each Step hands the handler one request, runs it at once through Execute and returns
            // the reply that the Finished event stored.
            var handler = new RehostStepHandler(m.Doc, plan, null);
            RehostStepReply reply = null;
            handler.Finished += (s, r) => reply = r;
            RehostStepReply Step(RehostStepAction action)
            {
                // TrySetRequest holds one pending request at a time, so it fails while an earlier
                // request is still waiting to run.
                Assert.True(handler.TrySetRequest(new RehostStepRequest { Action = action }));
                handler.Execute(uiapp);
                return reply;
            }

            // Staging makes the active view a 3D view with its section box on and selects the
            // group's fixtures, here the two wall fixtures.
            Assert.True(Step(RehostStepAction.StageFirst).Ok);
            var view = (View3D)m.Doc.ActiveView;
            Assert.True(view.IsSectionBoxActive);
            Assert.Equal(new[] { onWall.Id.Value, onWall2.Id.Value }, uidoc.Selection.GetElementIds().Select(id => id.Value));

            // The designer picks the planned wall face as the new host of one wall fixture only.
            void Rehost(FamilyInstance f, int i) { f.HostFace = new Reference(m.Wall); ((LocationPoint)f.Location).Point = plan.Records[0].Items[i].Location; }
            // Rehost stands in for the designer: it sets the host face to the wall and moves the
            // fixture to its planned point, so verification accepts onWall while the untouched
            // onWall2 is requeued.
            Rehost(onWall, 0);
            // VerifyThenStage counts the staged fixtures that were rehosted as verified, sends the
            // rest back to the queue and stages the next group, the ceiling fixture.
            RehostStepReply next = Step(RehostStepAction.VerifyThenStage);
            Assert.Equal(1, next.Verified);
            Assert.Equal(1, next.Requeued);
            Assert.Equal(new[] { underCeiling.Id.Value }, uidoc.Selection.GetElementIds().Select(id => id.Value));

            // The ceiling fixture was left where it was: it comes round once more.
            next = Step(RehostStepAction.VerifyThenStage);
            Assert.Equal(1, next.Requeued);
            Assert.False(next.Done);

            // The wall group comes round again; its second check counts only the newly verified fixture.
            Rehost(onWall2, 1);
            next = Step(RehostStepAction.VerifyThenStage);
            // Verified is a running count: it reaches 2, not 3, because onWall, verified on the
            // first pass, is not counted again.
            Assert.Equal(2, next.Verified);
            Assert.Equal(0, next.Requeued);

            // A request whose event Revit refused is withdrawn: the slot frees and the request never runs.
            Assert.True(handler.TrySetRequest(new RehostStepRequest { Action = RehostStepAction.SkipThenStage }));
            // CancelRequest empties the pending slot, so the next TrySetRequest inside Step
            // succeeds and SkipThenStage is never executed.
            handler.CancelRequest();
            next = Step(RehostStepAction.Finish);
            // Finish ends the walkthrough, reports the total of verified fixtures and deletes the
            // 3D view that staging made.
            Assert.True(next.Done);
            Assert.Equal(2, next.VerifiedTotal);
            Assert.Null(m.Doc.GetElement(view.Id));
        }

        [Fact]
        public void Wall_scan_hands_back_a_fixture_that_faces_down()
        {
            var m = new RehostTestModel();
            var underCeiling = m.Fixture(new XYZ(5, 5, 8), -XYZ.BasisZ);

            // In walls mode a fixture facing down is refused with its own category, not the
            // out-of-range one, and no record is made.
            RehostPlan plan = RehostScanner.BuildRehostReport(m.Doc, new List<ElementId> { underCeiling.Id }, RehostMode.Walls, 1500, null);

            Assert.Empty(plan.Records);
            Assert.Equal(StringTable.GetString2992(), Assert.Single(plan.Sections).Category);
        }

        /// <summary>
        /// Builds one ray hit with a known face normal; the default dot of -1 counts as a facing
        /// surface, whereas 0.9 is rejected as a back face below.
        /// </summary>
        private static RehostCandidate Hit(int ray, double ft, long target, double dot = -1) =>
            new RehostCandidate { RayIndex = ray, ProximityFt = ft, TargetElementId = target, NormalKnown = true, FaceNormalDot = dot };

        [Fact]
        public void Solver_takes_the_nearest_facing_surface_in_range()
        {
            // Target 1 at 0.5 ft has a dot of 0.9 and is rejected as a back face, and target 3 at
            // 9 ft is past the 5 ft range, so target 2 at 2 ft, index 1, wins.
            RehostChoice c = RehostSolver.Choose(new[] { Hit(0, 0.5, 1, 0.9), Hit(0, 2, 2), Hit(1, 9, 3) }, RehostMode.Ceilings, 5);
            Assert.True(c.Ok);
            Assert.Equal(2, c.TargetElementId);
            Assert.Equal(1, c.WinnerIndex);
            Assert.Equal(1, c.RejectedBackFace);
            Assert.Equal(1, c.RejectedTooFar);
            Assert.False(c.Ambiguous);

            // Another target within 10 mm of the winner makes the choice ambiguous.
            Assert.True(RehostSolver.Choose(new[] { Hit(0, 1, 1), Hit(1, 1.02, 2) }, RehostMode.Ceilings, 5).Ambiguous);

            // In wall mode the ray into the wall wins over a nearer hit behind the fixture.
            c = RehostSolver.Choose(new[] { Hit(0, 1, 1), Hit(1, 0.5, 2) }, RehostMode.Walls, 5);
            // Ray 0 hits target 1 at 1 ft and ray 1 hits target 2 at 0.5 ft; in wall mode the
            // nearer hit from ray 1 counts as wrong side, and target 1 wins.
            Assert.Equal(1, c.TargetElementId);
            Assert.Equal(1, c.RejectedWrongSide);

            // A single hit at 6 ft, past the 5 ft range, leaves nothing to choose, so the choice
            // is not Ok.
            c = RehostSolver.Choose(new[] { Hit(0, 6, 1) }, RehostMode.Ceilings, 5);
            Assert.False(c.Ok);
            Assert.Equal(1, c.RejectedTooFar);
        }

        [Fact]
        public void Solver_moves_a_fixture_buried_in_a_wall_finish_and_refuses_one_deep_in_the_core()
        {
            // Both rays meet the same target with a dot of +1; only 0.05 ft in, the fixture is
            // taken as embedded in the finish, flipped and rehosted by ray 0.
            RehostChoice shallow = RehostSolver.Choose(new[] { Hit(0, 0.05, 1, 1), Hit(1, 0.45, 1, 1) }, RehostMode.Walls, 5);
            Assert.True(shallow.Ok && shallow.Embedded && shallow.Flipped);
            Assert.Equal(0, shallow.WinnerIndex);

            // The same pattern 0.5 ft in is treated as buried deep and refused, so the limit lies
            // between 0.05 and 0.5 ft.
            RehostChoice deep = RehostSolver.Choose(new[] { Hit(0, 0.5, 1, 1), Hit(1, 0.6, 1, 1) }, RehostMode.Walls, 5);
            Assert.False(deep.Ok);
            Assert.True(deep.BuriedDeep);
        }

        [Theory]
        [InlineData(true, 0.1, false, 0.0, "", RehostMode.Walls)]
        [InlineData(true, -0.9, false, 0.0, "", RehostMode.Ceilings)]
        [InlineData(false, 0.0, true, 0.0, "", RehostMode.Walls)]
        [InlineData(false, 0.0, false, 0.0, "Wall light", RehostMode.Walls)]
        [InlineData(false, 0.0, false, 0.0, "Ceiling spot", RehostMode.Ceilings)]
        [InlineData(false, 0.0, true, -1.0, "Spot", RehostMode.Ceilings)]
        [InlineData(false, 0.0, false, 0.0, "Spot", RehostMode.Auto)]
        public void Orientation_decides_wall_or_ceiling(bool planeKnown, double planeZ, bool facingKnown, double facingZ, string name, RehostMode expected)
        {
            // Each row tests one kind of evidence on its own: a known plane Z (0.1 gives walls,
            // -0.9 gives ceilings), a known facing Z (0 gives walls, -1 gives ceilings), the
            // family name when neither is known, and Auto when nothing settles it.
            Assert.Equal(expected, RehostSolver.ClassifyOrientation(planeKnown, planeZ, facingKnown, facingZ, name));
        }
    }
}
