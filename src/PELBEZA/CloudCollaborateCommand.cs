/*
 * Opens the Cloud Collaborate window from the UIApplication rather than from a document, so it
 * does not check for an active document. Its availability class keeps the command enabled in every
 * context.
 */
using PELBEZA.UI;
using WallSplitting;

namespace PELBEZA;

/// <summary>
/// Revit external command that opens the PELBEZA Cloud Collaborate window.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class CloudCollaborateCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        if (SubscriptionGuard.RequireSubscription("CLOUD_COLLABORATE")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("CLOUD_COLLABORATE");
        // Only the application context is required, and the window receives the whole
        // UIApplication.
        var app = data?.Application;
        if (app == null)
        {
            message = "No Revit application context available.";
            return Result.Failed;
        }

        try
        {
            var window = new CloudCollaborateWindow(app);
            window.ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("PELBEZA — Cloud Collaborate",
                $"{ex.GetType().Name}: {ex.Message}{Environment.NewLine}{Environment.NewLine}{ex.StackTrace}");
            message = ex.Message;
            return Result.Failed;
        }
    }
}

public class CloudCollaborateAvailability : IExternalCommandAvailability
{
    /// <summary>
    /// Returns true whatever the categories or document state, so Revit never greys the command
    /// out.
    /// </summary>
    public bool IsCommandAvailable(UIApplication app, CategorySet categories) => true;
}
