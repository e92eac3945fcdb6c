/*
 * Runs browser naming in two modal steps: first a discipline picker, then the naming window built
 * from the document and the chosen discipline. Closing the picker without confirming, or
 * confirming without a discipline, cancels the command before the second window is created.
 */
using WallSplitting;

namespace PELBEZA;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class BrowserNamingCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("BROWSER_NAMING")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("BROWSER_NAMING");
        var doc = cd.Application.ActiveUIDocument;
        if (doc == null)
        {
            msg = "No active document.";
            return Result.Failed;
        }

        var document = doc.Document;
        try
        {
            // Prompt the user to choose which discipline to apply.
            var pick = new UI.DisciplinePickerWindow();
            // ShowDialog returns a nullable bool, and GetValueOrDefault treats null as false. Only
            // an explicit true with a discipline set goes on.
            if (!pick.ShowDialog().GetValueOrDefault() || !pick.SelectedDiscipline.HasValue)
                return Result.Cancelled;
            var discipline = pick.SelectedDiscipline.Value;

            var win = new UI.BrowserNamingWindow(document, discipline);
            win.ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("PELBEZA", $"{ex.GetType().Name}: {ex.Message}{Environment.NewLine}{Environment.NewLine}{ex.StackTrace}");
            msg = ex.Message;
            return Result.Failed;
        }
    }
}
