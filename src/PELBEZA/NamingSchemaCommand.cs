/*
 * Opens the naming schema editor. After the subscription gate and an update check it shows
 * NamingSchemaWindow modally, and any exception becomes a dialog with the stack trace plus a
 * Failed result.
 */
using WallSplitting;

namespace PELBEZA;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class NamingSchemaCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        // A true guard result cancels the command before the window is built.
        if (SubscriptionGuard.RequireSubscription("NAMING_SCHEMA")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("NAMING_SCHEMA");
        // The schema is read and kept per machine, so no open document is needed.
        try
        {
            var win = new UI.NamingSchemaWindow();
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
