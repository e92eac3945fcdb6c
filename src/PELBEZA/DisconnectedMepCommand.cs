using WallSplitting;

namespace PELBEZA;

/// <summary>
/// Opens the Disconnected MEP window as a modal dialog, so its Isolate and Connect
/// transactions run inside Revit's API context.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class DisconnectedMepCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        // A true result refuses the run before the update check.
        if (SubscriptionGuard.RequireSubscription("DISCONNECTED_MEP")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("DISCONNECTED_MEP");
        var uidoc = cd.Application.ActiveUIDocument;
        if (uidoc == null)
        { msg = "No active document."; return Result.Failed; }
        try
        {
            var win = new UI.DisconnectedMepWindow(uidoc);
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
