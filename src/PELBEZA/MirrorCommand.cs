using System.Collections.Generic;
using Autodesk.Revit.DB;
using ElementPlacement;
using WallSplitting;

namespace PELBEZA;

/// <summary>
/// Mirrors the selection about an axis picked as two points. The window can send the user back
/// to pick the axis again, or hand over to Revit's own Mirror Project.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class MirrorCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("MIRROR")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("MIRROR");
        var uidoc = cd?.Application.ActiveUIDocument;
        if (uidoc == null || uidoc.Document == null)
        { msg = "No active document."; return Result.Failed; }
        var doc = uidoc.Document;
        var seed = uidoc.Selection.GetElementIds().ToList();

        UI.MirrorWindow win;
        do
        {
            XYZ a, b;
            try
            {
                a = uidoc.Selection.PickPoint("Mirror: pick the first point of the axis");
                b = uidoc.Selection.PickPoint("Mirror: pick the second point of the axis");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }

            // A refused axis is explained; the window still opens and offers to pick again.
            var axis = MirrorPlanner.CreateMirrorPlane(a, b, out var refusal);
            if (axis == null) TaskDialog.Show("Mirror", refusal);

            win = new UI.MirrorWindow(doc, seed, axis);
            win.ShowDialog();
        }
        while (win.PickAxisAgainRequested);

        if (win.PostMirrorProjectRequested)
        {
            cd.Application.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.MirrorProject));
            return Result.Succeeded;
        }

        // What the run flagged (or its new copies) is left selected.
        var ids = new List<ElementId>();
        foreach (var text in win.RefusedIdTexts ?? new List<string>())
            if (ElementSelection.TryParseElementId(text, out var id)) ids.Add(id);
        if (ids.Count > 0) ElementSelection.SelectElements(uidoc, ids);
        return Result.Succeeded;
    }
}
