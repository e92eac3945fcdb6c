using WallSplitting;

namespace PELBEZA;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class FloorToCeilingCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("FLOOR_TO_CEILING")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("FLOOR_TO_CEILING");
        var uidoc = cd.Application.ActiveUIDocument;
        if (uidoc == null) { msg = "No active document."; return Result.Failed; }
        var doc = uidoc.Document;

        // Select first: the selected floors, or the floors picked now.
        var floors = uidoc.Selection.GetElementIds()
            .Select(id => doc.GetElement(id))
            .OfType<Floor>()
            .ToList();
        if (floors.Count == 0)
        {
            try
            {
                var refs = uidoc.Selection.PickObjects(ObjectType.Element, new FloorSelectionFilter(), "Select the floor(s) to copy as ceilings");
                floors = refs.Select(r => doc.GetElement(r)).OfType<Floor>().ToList();
            }
            catch { return Result.Cancelled; }
        }
        if (floors.Count == 0) return Result.Cancelled;

        try
        {
            new UI.FloorToCeilingWindow(doc, floors).ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("Floor to Ceiling", ex.Message);
            return Result.Failed;
        }
    }

    private class FloorSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) => e is Floor;
        public bool AllowReference(Reference r, XYZ p) => false;
    }
}
