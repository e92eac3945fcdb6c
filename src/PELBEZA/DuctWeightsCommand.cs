/*
 * Opens the duct weights window as a modal dialog with the active Document and the Revit
 * application object. When no document is active, the command returns Failed with a message.
 */
using WallSplitting;

namespace PELBEZA;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class DuctWeightsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        // The guard and the update checker receive the same feature key string, DUCT_WEIGHTS.
        if (SubscriptionGuard.RequireSubscription("DUCT_WEIGHTS")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("DUCT_WEIGHTS");
        var uiApp = cd.Application;
        var uidoc = uiApp.ActiveUIDocument;
        if (uidoc == null)
        { msg = "No active document."; return Result.Failed; }
        try
        {
            var win = new UI.DuctWeightsWindow(uidoc.Document, uiApp.Application);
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
