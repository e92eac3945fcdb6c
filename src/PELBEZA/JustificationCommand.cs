using WallSplitting;

namespace PELBEZA;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class JustificationCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        // A true result refuses the run before any document access.
        if (SubscriptionGuard.RequireSubscription("JUSTIFICATION")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("JUSTIFICATION");
        var uidoc = cd.Application.ActiveUIDocument;
        if (uidoc == null)
        { msg = "No active document."; return Result.Failed; }
        try
        {
            // Each tab's panel runs its own transactions; Succeeded follows once the window closes.
            var win = new UI.JustificationWindow(uidoc);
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
