using WallSplitting;

namespace PELBEZA;

/// <summary>
/// Opens Copy to Level: copy elements to other levels, change their level, and track positions.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class LevelCopyCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("LEVEL_COPY")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("LEVEL_COPY");
        var uidoc = cd?.Application.ActiveUIDocument;
        if (uidoc == null || uidoc.Document == null)
        { msg = "No active document."; return Result.Failed; }
        try
        {
            var win = new UI.LevelCopyWindow(uidoc);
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
