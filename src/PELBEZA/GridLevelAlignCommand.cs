/*
 * Checks the subscription and updates, then opens the Align Link window modally on the active
 * document; any exception is shown in a dialog and the run fails.
 */
using WallSplitting;

namespace PELBEZA;

/// <summary>
/// Opens Align Link: moves a linked model so its grids (and optionally a level) land on this model's.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class GridLevelAlignCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("GRID_LEVEL_ALIGN")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("GRID_LEVEL_ALIGN");
        // A null command data also gives a null uidoc here, so the check below covers it.
        var uidoc = cd?.Application.ActiveUIDocument;
        if (uidoc == null || uidoc.Document == null)
        { msg = "No active document."; return Result.Failed; }
        try
        {
            var win = new UI.GridLevelAlignWindow(uidoc);
            win.ShowDialog();
            // Returns Succeeded however the window was closed.
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("PELBEZA", $"{ex.GetType().Name}: {ex.Message}{Environment.NewLine}{Environment.NewLine}{ex.StackTrace}");
            // Revit gets only the message; the stack trace goes to the dialog alone.
            msg = ex.Message; return Result.Failed;
        }
    }
}
