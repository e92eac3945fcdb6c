/*
 * Opens the Model Snapshot tool. After the subscription gate and an update check it requires an
 * active UI document and shows ModelSnapshotWindow modally; any exception becomes a dialog plus a
 * Failed result.
 */
using WallSplitting;

namespace PELBEZA;

/// <summary>
/// Opens the Model Snapshot window. Manual, because restoring positions writes to the model.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class ModelSnapshotCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("MODEL_SNAPSHOT")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("MODEL_SNAPSHOT");
        var uidoc = cd.Application.ActiveUIDocument;
        if (uidoc == null)
        { msg = "No active document."; return Result.Failed; }
        try
        {
            // The window gets the UI document itself, not just its Document.
            var win = new UI.ModelSnapshotWindow(uidoc);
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
