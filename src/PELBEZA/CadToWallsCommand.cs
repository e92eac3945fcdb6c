/*
 * Runs pre-flight checks before opening the CAD to Walls window. A project document is required,
 * CadLinkService must report at least one CAD entry, and at least one of those entries must be
 * linked. Each failed check shows its own dialog and returns Cancelled, not Failed, so only a
 * missing document or an exception counts as a failure.
 */
using CadWallImport;
using WallSplitting;

namespace PELBEZA;

/// <summary>
/// Generates walls from linked CAD. Checks that the project holds linked CAD
/// before opening the wizard window.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class CadToWallsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        if (SubscriptionGuard.RequireSubscription("CAD_TO_WALLS")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("CAD_TO_WALLS");
        var doc = cd?.Application.ActiveUIDocument;
        if (doc == null || doc.Document == null)
        { msg = "No active document open."; return Result.Failed; }

        var document = doc.Document;

        // This check runs before GetCadLinks, so family documents never reach the CAD lookup.
        if (document.IsFamilyDocument)
        {
            TaskDialog.Show("CAD to Walls",
                "This command is project-context only (requires view-specific CAD import " +
                "instances). Open a project document and try again.");
            return Result.Cancelled;
        }

        // Pre-flight: linked CAD imports exist?
        var cadInfos = CadLinkService.GetCadLinks(document);
        if (cadInfos.Count == 0)
        {
            TaskDialog.Show("CAD to Walls",
                "No linked or imported CAD found in this project.\n\n" +
                "Open a floor plan view that has a DWG linked or imported, then try again.");
            return Result.Cancelled;
        }

        // One linked entry is enough. A project with one linked DWG and two local imports passes,
        // because Any stops at the first IsLinked entry.
        bool anyLinked = cadInfos.Any(c => c.IsLinked);
        if (!anyLinked)
        {
            TaskDialog.Show("CAD to Walls",
                "This project's CAD is all local Import (not Linked). " +
                "Use Bake-In Import only if the source file is no longer available; " +
                "linked CAD is preferred for traceability.");
            return Result.Cancelled;
        }

        try
        {
            var win = new UI.CadToWallsWindow(doc);
            // The result is Succeeded however the modal window is closed.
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
