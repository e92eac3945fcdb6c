/*
 * Opens the cost code window for the active UI document and also passes it the Revit application
 * object. Any exception the window throws is reported and fails the command.
 */
using WallSplitting;

namespace PELBEZA;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class AssignCostCodesCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        // A true result from the guard ends the command as Cancelled before the update check or
        // any window runs.
        if (SubscriptionGuard.RequireSubscription("ASSIGN_COST_CODES")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("ASSIGN_COST_CODES");
        var uiApp = cd.Application;
        var doc = uiApp.ActiveUIDocument;
        if (doc == null)
        { msg = "No active document."; return Result.Failed; }
        try
        {
            var win = new UI.AssignCostCodesWindow(doc, uiApp.Application);
            win.ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("PELBEZA", $"{ex.GetType().Name}: {ex.Message}{Environment.NewLine}{Environment.NewLine}{ex.StackTrace}");
            msg = ex.Message; return Result.Failed;
        }
    }
}
