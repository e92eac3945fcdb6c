/*
 * Opens the Link Reload tool. It first passes the subscription gate and starts an update check,
 * then needs an active document, and finally shows LinkReloadWindow modally, returning Succeeded
 * when the window closes.
 */
using PELBEZA.UI;
using WallSplitting;

namespace PELBEZA;

/// <summary>
/// Revit external command that opens the PELBEZA Link Reload window for the active document.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class LinkReloadCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        // A true result from the guard ends the command as Cancelled before anything else runs.
        if (SubscriptionGuard.RequireSubscription("LINK_RELOAD")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("LINK_RELOAD");
        var uidoc = data?.Application?.ActiveUIDocument;
        if (uidoc == null || uidoc.Document == null)
        { message = "No active document."; return Result.Failed; }

        try
        {
            var window = new LinkReloadWindow(data.Application, uidoc.Document);
            window.ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Any exception from building or running the window is shown with its type and stack
            // trace, and its message goes back to Revit with Failed.
            TaskDialog.Show("PELBEZA — Link Reload",
                $"{ex.GetType().Name}: {ex.Message}{Environment.NewLine}{Environment.NewLine}{ex.StackTrace}");
            message = ex.Message;
            return Result.Failed;
        }
    }
}
