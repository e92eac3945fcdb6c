/*
 * Opens the audit window for the active document under a read-only transaction mode, after the
 * same subscription gate and update check the other commands use.
 */
using WallSplitting;

namespace PELBEZA;

[Transaction(TransactionMode.ReadOnly)]
[Regeneration(RegenerationOption.Manual)]
public class AuditCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("AUDIT")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("AUDIT");
        var doc = cd.Application.ActiveUIDocument;
        if (doc == null || doc.Document == null)
        { msg = "No active document."; return Result.Failed; }
        try
        {
            var win = new UI.AuditWindow(doc);
            // Show is modeless, so Execute returns Succeeded at once while the window stays open.
            // Exceptions raised later inside the window are not caught by this try block.
            win.Show();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("PELBEZA", $"{ex.GetType().Name}: {ex.Message}{Environment.NewLine}{Environment.NewLine}{ex.StackTrace}");
            msg = ex.Message; return Result.Failed;
        }
    }
}
