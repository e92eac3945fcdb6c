/*
 * Opens the duct lining window modally with the active Document and the Revit application object.
 * Any exception is reported in a dialog with its type, message and stack trace, and the message is
 * copied into msg before the command returns Failed.
 */
using WallSplitting;

namespace PELBEZA;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class DuctLiningCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("DUCT_LINING")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("DUCT_LINING");
        var uiApp = cd.Application;
        var uidoc = uiApp.ActiveUIDocument;
        if (uidoc == null)
        { msg = "No active document."; return Result.Failed; }
        try
        {
            var win = new UI.DuctLiningWindow(uidoc.Document, uiApp.Application);
            win.ShowDialog();
            // The window's own outcome is not inspected, so closing it always yields Succeeded.
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("PELBEZA", $"{ex.GetType().Name}: {ex.Message}{Environment.NewLine}{Environment.NewLine}{ex.StackTrace}");
            msg = ex.Message; return Result.Failed;
        }
    }
}
