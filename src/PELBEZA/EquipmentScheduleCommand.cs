/*
 * Opens the equipment schedule window for the active UI document, but only in project documents. A
 * family document gets an explanatory dialog and a Cancelled result, so the window is never built
 * for it.
 */
using WallSplitting;

namespace PELBEZA;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class EquipmentScheduleCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("EQUIPMENT_SCHEDULE")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("EQUIPMENT_SCHEDULE");
        var uidoc = cd.Application.ActiveUIDocument;
        if (uidoc == null)
        { msg = "No active document."; return Result.Failed; }

        // This check runs before the try block, so the rejection path can never reach the
        // exception dialog.
        if (uidoc.Document.IsFamilyDocument)
        {
            TaskDialog.Show("Equipment Schedule",
                "This command works in project documents, not family documents.\n" +
                "Open a project with mechanical equipment to use Equipment Schedule.");
            return Result.Cancelled;
        }

        try
        {
            var win = new UI.EquipmentScheduleWindow(uidoc);
            // ShowDialog blocks until the user closes the window.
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
