/*
 * Revit external command that opens the worksets window for a workshared document and, once the
 * window closes, selects the elements the window queued for showing. Non-workshared documents are
 * refused with a dialog, and an exception from the window is reported and returned as Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Resources;
using ElementPlacement;
using PELBEZA.UI;
using WallSplitting;

namespace PELBEZA
{
    /// <summary>
    /// Worksets — view and manage the worksets of a workshared document.
    /// Elements flagged by the window are selected afterwards.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class WorksetsCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData d, ref string e, ElementSet f)
        {
            if (SubscriptionGuard.RequireSubscription(StringTable.StringAt419())) return Result.Cancelled;
            UpdateChecker.CheckForUpdates(StringTable.StringAt419());

            var uidoc = d.Application.ActiveUIDocument;
            if (uidoc == null) { e = StringTable.StringAt420(); return Result.Failed; }
            var doc = uidoc.Document;

            // This is checked before any window is created, so the worksets window is only ever
            // built for a workshared document.
            if (!doc.IsWorkshared)
            {
                TaskDialog.Show(StringTable.StringAt421(), StringTable.StringAt422());
                return Result.Cancelled;
            }

            try
            {
                var w = new WorksetsWindow(doc);
                w.ShowDialog();

                // Selection happens after ShowDialog returns, and an empty queue leaves the
                // current selection alone; unlike the wall commands, an exception here goes to the
                // catch block.
                if (w.PendingShowIds.Count > 0)
                    ElementSelection.SelectElements(uidoc, w.PendingShowIds);

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show(StringTable.ErrorTitle(), ex.GetType().Name +
                    StringTable.ErrorDetailSeparator() + ex.Message + Environment.NewLine + Environment.NewLine + ex.StackTrace);
                e = ex.Message;
                return Result.Failed;
            }
        }
    }
}
