using WallSplitting;

namespace PELBEZA;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class FloorFromWallsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("FLOOR_FROM_WALLS")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("FLOOR_FROM_WALLS");
        var uidoc = cd.Application.ActiveUIDocument;
        if (uidoc == null) { msg = "No active document."; return Result.Failed; }
        var doc = uidoc.Document;

        // SELECT-FIRST: check selection before opening any UI.
        // Wall(s) must be pre-selected OR the user is prompted here;
        // the window only opens when a valid wall is confirmed.
        var selectedWalls = uidoc.Selection.GetElementIds()
            .Select(id => doc.GetElement(id))
            .OfType<Wall>()
            .ToList();

        // Non-wall elements in the pre-selection are dropped; the picker opens only when no walls
        // remain.
        if (selectedWalls.Count == 0)
        {
            try
            {
                // ESC or cancel makes PickObjects throw; any exception here ends the command as
                // Cancelled.
                var refs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new WallSelectionFilter(),
                    "Select wall(s) to trace — click each wall in sequence around the perimeter");
                selectedWalls = refs.Select(r => doc.GetElement(r))
                                    .OfType<Wall>().ToList();
            }
            catch { return Result.Cancelled; } // ESC or Cancel
        }

        // Fewer than three walls cannot enclose an area, so 0, 1 or 2 walls cancel, whether
        // pre-selected or picked.
        if (selectedWalls.Count < 3)
        {
            TaskDialog.Show("Floor from Walls",
                "Select at least 3 walls in sequence to trace the floor boundary.\n\n" +
                "Click the walls in order around the perimeter, then run the tool.");
            return Result.Cancelled;
        }

        // Open the floor window only after valid walls are confirmed
        var win = new UI.FloorFromWallsWindow(doc, selectedWalls);
        // With no try/catch here, window errors reach Revit.
        win.ShowDialog();
        return Result.Succeeded;
    }

    private class WallSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) => e is Wall;
        /// <summary>
        /// References are never accepted, so only whole walls can be picked.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p) => false;
    }
}
