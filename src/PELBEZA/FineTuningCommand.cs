/*
 * Opens the fine-tuning window modally with only the active Document, after the subscription gate
 * and update check. An exception from the window is shown with its stack trace and fails the
 * command.
 */
using WallSplitting;

namespace PELBEZA;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class FineTuningCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("FINE_TUNING")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("FINE_TUNING");
        var uidoc = cd.Application.ActiveUIDocument;
        if (uidoc == null)
        { msg = "No active document."; return Result.Failed; }
        try
        {
            // Only uidoc.Document is passed, so the window receives no UIDocument from this
            // command.
            var win = new UI.FineTuningWindow(uidoc.Document);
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
