/*
 * Sets up an in-memory panel schedule with circuits, then checks the panel model and the sort
 * planner: where circuits sit, which placements are refused, and how a plan of moves is applied or
 * rolled back. Each test builds a PanelModel from the schedule view, works on an Arrangement of
 * it, and passes the resulting MovePlan to ApplyMovePlan, which changes the circuits' start slots
 * only when the plan succeeds. The last test instead creates a new circuit from a picked device.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using CadWallImport;
using ElementPlacement;
using PELBEZA.Models;
using Xunit;

namespace PELBEZA.Tests
{
    public class MepTests
    {
        // A 12-slot panel numbered across (odd left, even right) and its schedule.
        private static PanelScheduleView Panel(Document doc)
        {
            var panel = doc.AddElement(new FamilyInstance { Name = "LP-1" });
            return doc.AddElement(new PanelScheduleView(panel.Id, new PanelScheduleData { NumberOfSlots = 12 }));
        }

        /// <summary>
        /// Circuits are placed on the panel by start slot and number of poles.
        /// </summary>
        private static ElectricalSystem Circuit(Document doc, PanelScheduleView view, string load, int start, int poles) =>
            doc.AddElement(new ElectricalSystem { LoadName = load, StartSlot = start, PolesNumber = poles, PanelId = view.GetPanel() });

        /// <summary>
        /// Looks up the schedule cell for the slot and locks its first cell.
        /// </summary>
        private static void Lock(PanelScheduleView view, int slot)
        {
            view.GetCellsBySlotNumber(slot, out IList<int> rows, out IList<int> cols);
            view.SetLockSlot(rows[0], cols[0], true);
        }

        [Fact]
        public void PanelSortIsPlannedThroughAParkingSlotAndAppliedAroundALockedCircuit()
        {
            var doc = new Document();
            var view = Panel(doc);
            var fan = Circuit(doc, view, "Fan", 1, 1);
            var pump = Circuit(doc, view, "Pump", 2, 2);      // slots 2 and 4
            var lights = Circuit(doc, view, "Lights", 5, 1);
            Lock(view, 1);

            PanelModel model = PanelScheduleTools.BuildPanelModel(doc, view);
            Assert.Equal(3, model.Items.Count);
            // A two-pole circuit starting at 2 takes 2 and 4, stepping by two so it stays on the
            // same side.
            Assert.Equal(new[] { 2, 4 }, model.Footprint(2, 2));
            Assert.True(model.Items.Single(i => i.LoadName == "Fan").Locked);

            // By load name: Lights to the first free slot (2), Pump to the next free pair (3, 5).
            Arrangement arrangement = ArrangementPlanner.BuildArrangement(model, ArrangementPlanner.SortOrder.Default, false, false);
            // Arrangement keys are "c" followed by the circuit's id text.
            Assert.Equal(2, arrangement.StartSlotOf("c" + ElementSelection.ToIdText(lights.Id)));
            Assert.Equal(3, arrangement.StartSlotOf("c" + ElementSelection.ToIdText(pump.Id)));
            // Fan is locked, so it keeps slot 1 whatever the sort order says.
            Assert.Equal(1, arrangement.StartSlotOf("c" + ElementSelection.ToIdText(fan.Id)));

            // Each wants the other's slot, so one of them parks in a free slot first.
            MovePlan plan = ArrangementPlanner.PlanMoves(model, arrangement);
            Assert.True(plan.Ok, string.Join("; ", plan.Problems));
            Assert.Equal(2, plan.RealMoveCount);
            // Two real moves plus one parking move make three steps.
            Assert.Equal(1, plan.ParkingMoveCount);

            ApplyResult result = PanelScheduleTools.ApplyMovePlan(doc, view, model, plan, null);
            Assert.False(result.RolledBack, string.Join("; ", result.Failures));
            // Moved counts only real moves; the circuit number "3,5" lists both slots the two-pole
            // pump now uses.
            Assert.Equal(2, result.Moved);
            Assert.Equal(new[] { 1, 3, 2 }, new[] { fan.StartSlot, pump.StartSlot, lights.StartSlot });
            Assert.Equal("3,5", pump.CircuitNumber);
        }

        [Fact]
        public void LockedSlotsRunOffAndTakenSlotsAreRefusedAndAPlanOntoALockedSlotChangesNothing()
        {
            var doc = new Document();
            var view = Panel(doc);
            Circuit(doc, view, "Fan", 1, 1);
            var pump = Circuit(doc, view, "Pump", 2, 2);
            var lights = Circuit(doc, view, "Lights", 5, 1);
            Lock(view, 7);

            PanelModel model = PanelScheduleTools.BuildPanelModel(doc, view);
            var arrangement = new Arrangement(model);
            PanelItem lightsItem = model.Items.Single(i => i.LoadName == "Lights");
            PanelItem pumpItem = model.Items.Single(i => i.LoadName == "Pump");

            // Slot 7 is locked even though no circuit sits in it.
            Assert.False(arrangement.CanPlace(lightsItem, 7, out string why));
            Assert.Contains("locked", why);
            Assert.False(arrangement.CanPlace(pumpItem, 11, out why));       // 11 and 13: off the panel
            Assert.Contains("run off", why);
            // Slot 4 is the second slot of the two-pole pump that starts at 2.
            Assert.False(arrangement.CanPlace(lightsItem, 4, out why));
            Assert.Contains("taken by " + pumpItem.Describe(), why);
            Assert.True(arrangement.CanPlace(lightsItem, 9, out _));
            // CanPlace only checks and changes nothing, so the arrangement still matches the
            // panel.
            Assert.Empty(arrangement.ChangedItems());

            // Place does not check, so lights can be forced onto the locked slot; the planner then
            // refuses the plan.
            arrangement.Place(lightsItem.Key, 7);
            MovePlan plan = ArrangementPlanner.PlanMoves(model, arrangement);
            Assert.False(plan.Ok);
            ApplyResult result = PanelScheduleTools.ApplyMovePlan(doc, view, model, plan, null);
            Assert.True(result.RolledBack);
            // A failed plan is rolled back with its problems as the failures, and no circuit
            // moves.
            Assert.Equal(plan.Problems, result.Failures);
            Assert.Equal(5, lights.StartSlot);
            Assert.Equal(2, pump.StartSlot);
        }

        [Fact]
        public void PickedDevicesBecomeACircuitOnThePanelAndAreThenRefused()
        {
            var doc = new Document();
            var view = Panel(doc);
            Circuit(doc, view, "Fan", 1, 1);
            var device = doc.AddElement(new FamilyInstance { Name = "Socket" });
            device.MEPModel = new MEPModel(device);
            // The device gets one electrical end connector that is not yet connected, which is
            // what allows a circuit to be made from it.
            device.MEPModel.ConnectorManager.AddConnector(Domain.DomainElectrical, ConnectorType.End, XYZ.Zero);
            var ids = new List<ElementId> { device.Id };

            Assert.True(PanelScheduleTools.HasUnconnectedElectricalConnector(device));
            var created = PanelScheduleTools.CreateCircuit(doc, view, ids);
            Assert.True(created.Succeeded, created.Message);
            // Fan holds slot 1, so the new circuit gets the next slot, 2.
            Assert.Equal("2", created.CircuitNumber);
            Assert.False(PanelScheduleTools.HasUnconnectedElectricalConnector(device));

            // The device's connector is now taken, so a second circuit from the same pick is
            // refused.
            var again = PanelScheduleTools.CreateCircuit(doc, view, ids);
            Assert.False(again.Succeeded);
            Assert.Contains("already have a circuit", again.Message);
        }
    }
}
