/*
 * Runs the panel-circuit window in a loop from a Revit command. Each time the window closes asking
 * for a pick, the user selects elements with a free electrical connector, and a circuit is made
 * from them on the view named by the window's ReopenOnViewId, taken as a panel schedule. The
 * window then opens again on that view, and the loop ends when it closes without asking for a
 * pick.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ElementPlacement;
using WallSplitting;

namespace PELBEZA;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class PanelCircuitArrangerCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet es)
    {
        // A true result refuses the run before any document access.
        if (SubscriptionGuard.RequireSubscription("PANEL_CIRCUIT_ARRANGER")) return Result.Cancelled;
        UpdateChecker.CheckForUpdates("PANEL_CIRCUIT_ARRANGER");
        var uidoc = cd.Application.ActiveUIDocument;
        if (uidoc == null)
        { msg = "No active document."; return Result.Failed; }
        var doc = uidoc.Document;

        if (doc.IsFamilyDocument)
        {
            TaskDialog.Show("Panel Circuits", "This command works in project documents, not family documents.");
            return Result.Cancelled;
        }

        try
        {
            // The window closes itself to let the user pick elements for a new circuit; the
            // circuit is created here, then the window reopens on the same panel schedule.
            ElementId reopenId = null;
            // Each pass shows the window modally; reopenId carries the view from one pass to the
            // next and starts null for the first.
            while (true)
            {
                var win = new UI.PanelCircuitArrangerWindow(uidoc, reopenId);
                win.ShowDialog();
                if (!win.PickRequested) break;
                reopenId = win.ReopenOnViewId;

                IList<Reference> picked;
                // Pressing Escape during the pick throws OperationCanceledException, which sends
                // the user back to the window rather than ending the command.
                try
                {
                    picked = uidoc.Selection.PickObjects(ObjectType.Element, new UnconnectedElectricalFilter(),
                        "Select the elements for the new circuit, then Finish");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { continue; }

                // Distinct drops an element picked twice; an empty pick makes no circuit and just
                // reopens the window.
                var ids = picked.Select(r => r.ElementId).Distinct().ToList();
                if (ids.Count == 0) continue;
                // A refused circuit only shows its message, and the loop still reopens the window.
                var result = PanelScheduleTools.CreateCircuit(doc, doc.GetElement(reopenId) as PanelScheduleView, ids);
                if (!result.Succeeded)
                    TaskDialog.Show("Panel Circuits", result.Message);
            }
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("PELBEZA", $"{ex.GetType().Name}: {ex.Message}{Environment.NewLine}{Environment.NewLine}{ex.StackTrace}");
            msg = ex.Message; return Result.Failed;
        }
    }

    /// <summary>Only elements with a free electrical connector can join a new circuit.</summary>
    private class UnconnectedElectricalFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) => PanelScheduleTools.HasUnconnectedElectricalConnector(elem);
        /// <summary>
        /// Returning false here means only whole elements can be picked, never faces or edges.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p) => false;
    }
}
