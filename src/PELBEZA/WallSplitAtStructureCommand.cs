/*
 * Revit external command that passes the walls in the current selection to the wall split at
 * structure window and then selects the result: the created elements if there are any, otherwise
 * the refused ones.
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
    /// <summary>Wall Split at Structure.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class WallSplitAtStructureCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData d, ref string e, ElementSet f)
        {
            if (SubscriptionGuard.RequireSubscription(StringTable.StringAt418())) return Result.Cancelled;
            UpdateChecker.CheckForUpdates(StringTable.StringAt418());

            var uidoc = d.Application.ActiveUIDocument;
            if (uidoc == null) { e = StringTable.NoActiveDocumentMessage(); return Result.Failed; }
            var doc = uidoc.Document;
            // There is no pick fallback and no document-kind check, so an empty or wall-free
            // selection opens the window with an empty list.
            var selWalls = uidoc.Selection.GetElementIds()
                .Select(doc.GetElement)
                .OfType<Wall>()
                .ToList();
            var win = new WallSplitAtStructureWindow(doc, selWalls);
            win.ShowDialog();
            var ids = win.CreatedIds.Count > 0 ? win.CreatedIds : win.RefusedIds;
            if (ids.Count > 0)
            {
                // A failure while setting the selection is ignored, so the command still returns
                // Succeeded.
                try { uidoc.Selection.SetElementIds(ids); } catch { }
            }
            return Result.Succeeded;
        }
    }
}
