/*
 * Opens the Copy from Link window as a modal dialog on the active UI document, under a manual
 * transaction mode, after the subscription gate and update check.
 */
using WallSplitting;

namespace PELBEZA;

/// <summary>
/// Revit command that opens the Copy from Link window.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class CopyFromLinkCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("COPY_FROM_LINK")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("COPY_FROM_LINK");
        var uidoc = cd.Application.ActiveUIDocument;
        if (uidoc == null)
        { msg = "No active document."; return Result.Failed; }
        try
        {
            // The window gets the UIDocument rather than only the Document, so it keeps access to
            // the user-interface side of the active model.
            var win = new UI.CopyFromLinkWindow(uidoc);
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
