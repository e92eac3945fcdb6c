/*
 * Revit external command that hands the walls in the current selection to the skirting-from-sweep
 * window and, once the window closes, selects whatever it reports as created. Family documents are
 * refused with a dialog.
 */
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Resources;
using PELBEZA.UI;
using WallSplitting;

namespace PELBEZA
{
    /// <summary>
    /// Skirting from Sweep. Pre-selected walls are handed to the tool window;
    /// created elements are selected afterwards.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SkirtingFromSweepCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData d, ref string e, ElementSet f)
        {
            if (SubscriptionGuard.RequireSubscription(StringTable.StringAt402())) return Result.Cancelled;
            UpdateChecker.CheckForUpdates(StringTable.StringAt402());

            var uidoc = d.Application.ActiveUIDocument;
            if (uidoc == null) { e = StringTable.NoActiveDocumentMessage(); return Result.Failed; }
            var doc = uidoc.Document;
            if (doc.IsFamilyDocument)
            {
                TaskDialog.Show(StringTable.StringAt403(), StringTable.StringAt404());
                return Result.Cancelled;
            }
            // Non-wall elements in the selection are dropped by OfType; an empty selection still
            // opens the window, with an empty list.
            var selWalls = uidoc.Selection.GetElementIds()
                .Select(doc.GetElement)
                .OfType<Wall>()
                .ToList();
            var win = new SkirtingFromSweepWindow(doc, selWalls);
            win.ShowDialog();
            // The selection is replaced only when something was created; a failure to set it is
            // swallowed, so the command still succeeds.
            if (win.CreatedIds.Count > 0)
            {
                try { uidoc.Selection.SetElementIds(win.CreatedIds); } catch { }
            }
            return Result.Succeeded;
        }
    }
}
