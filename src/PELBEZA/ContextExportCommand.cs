/*
 * Opens the Context Export window as a modal dialog on the active UI document, and the command
 * declares a read-only transaction mode. Any exception from the window is shown with its stack
 * trace and returned as Failed.
 */
using WallSplitting;

namespace PELBEZA;

/// <summary>
/// Revit command that opens the Context Export window.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
[Regeneration(RegenerationOption.Manual)]
public class ContextExportCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("CONTEXT_EXPORT")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("CONTEXT_EXPORT");
        var uidoc = cd.Application.ActiveUIDocument;
        if (uidoc == null)
        { msg = "No active document."; return Result.Failed; }
        try
        {
            var win = new UI.ContextExportWindow(uidoc);
            win.ShowDialog();
            // Succeeded is returned no matter how the dialog was closed.
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("PELBEZA", $"{ex.GetType().Name}: {ex.Message}{Environment.NewLine}{Environment.NewLine}{ex.StackTrace}");
            msg = ex.Message; return Result.Failed;
        }
    }
}
