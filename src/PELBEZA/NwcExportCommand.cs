using PELBEZA.UI;
using WallSplitting;

namespace PELBEZA;

/// <summary>
/// Revit external command that opens the PELBEZA Navisworks Export window.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class NwcExportCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        if (SubscriptionGuard.RequireSubscription("NWC_EXPORT")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("NWC_EXPORT");
        // Files and cloud models can be exported with no document open.
        var app = data?.Application;
        if (app == null)
        {
            message = "No Revit application context available.";
            return Result.Failed;
        }

        try
        {
            var window = new NwcExportWindow(app);
            window.ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("PELBEZA — Navisworks Export",
                $"{ex.GetType().Name}: {ex.Message}{Environment.NewLine}{Environment.NewLine}{ex.StackTrace}");
            message = ex.Message;
            return Result.Failed;
        }
    }
}
