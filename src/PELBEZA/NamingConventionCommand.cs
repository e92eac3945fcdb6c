/*
 * Opens the naming convention tool. After the subscription gate and an update check it needs an
 * active document, asks for a discipline in DisciplinePickerWindow, and only then opens
 * NamingConventionWindow for that document and discipline.
 */
using WallSplitting;

namespace PELBEZA;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class NamingConventionCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("NAMING_CONVENTION")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("NAMING_CONVENTION");
        var uidoc = cd.Application.ActiveUIDocument;
        if (uidoc == null)
        { msg = "No active document."; return Result.Failed; }
        try
        {
            var pick = new UI.DisciplinePickerWindow();
            // GetValueOrDefault turns a null dialog result into false, so closing the picker, or
            // confirming it without a discipline, cancels the command.
            if (!pick.ShowDialog().GetValueOrDefault() || !pick.SelectedDiscipline.HasValue)
                return Result.Cancelled;
            var win = new UI.NamingConventionWindow(uidoc.Document, pick.SelectedDiscipline.Value);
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
