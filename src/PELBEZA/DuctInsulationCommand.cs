/*
 * Opens the duct insulation window modally with the active Document and the Revit application
 * object, after the subscription gate and update check. A missing document fails the command with
 * a message.
 */
using WallSplitting;

namespace PELBEZA;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class DuctInsulationCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("DUCT_INSULATION")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("DUCT_INSULATION");
        var uiApp = cd.Application;
        var uidoc = uiApp.ActiveUIDocument;
        if (uidoc == null)
        { msg = "No active document."; return Result.Failed; }
        try
        {
            // uiApp.Application is the database-level Application, not the UIApplication, so this
            // command gives the window no UI-level object.
            var win = new UI.DuctInsulationWindow(uidoc.Document, uiApp.Application);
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
