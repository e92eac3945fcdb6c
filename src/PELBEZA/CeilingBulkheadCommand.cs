using WallSplitting;

namespace PELBEZA;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class CeilingBulkheadCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("CEILING_BULKHEAD")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("CEILING_BULKHEAD");
        var uidoc = cd.Application.ActiveUIDocument;
        if (uidoc == null) { msg = "No active document."; return Result.Failed; }
        var doc = uidoc.Document;

        // SELECT-FIRST: check selection before opening any UI.
        // A ceiling must be pre-selected OR the user is prompted here;
        // the window only opens when a valid ceiling is confirmed.
        var selectedCeilings = uidoc.Selection.GetElementIds()
            .Select(id => doc.GetElement(id))
            .OfType<Ceiling>()
            .ToList();

        // Pre-selected non-ceiling elements are dropped by OfType; the user is asked to pick only
        // when no ceilings remain.
        if (selectedCeilings.Count == 0)
        {
            try
            {
                // PickObjects throws when the user presses ESC; any exception from picking ends
                // the command as Cancelled.
                var refs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new CeilingSelectionFilter(),
                    "Select a ceiling to work with, then run the tool");
                selectedCeilings = refs.Select(r => doc.GetElement(r))
                                       .OfType<Ceiling>().ToList();
            }
            catch { return Result.Cancelled; } // ESC or Cancel
        }

        // Finishing the pick with nothing chosen leaves the list empty.
        if (selectedCeilings.Count == 0)
        {
            TaskDialog.Show("Ceiling Bulkhead",
                "No ceiling is selected.\n\n" +
                "Please select one ceiling before running this tool.");
            return Result.Cancelled;
        }

        // Open the bulkhead window only after a valid ceiling is confirmed
        var win = new UI.BulkheadWindow(doc, selectedCeilings);
        // Every selected ceiling is passed, not just one; with no try/catch, window errors reach
        // Revit.
        win.ShowDialog();
        return Result.Succeeded;
    }

    private class CeilingSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) => e is Ceiling;
        /// <summary>
        /// References are never accepted, so only whole ceiling elements can be picked.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p) => false;
    }
}
