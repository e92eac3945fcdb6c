/*
 * Revit external command that, after the subscription and update checks, opens the schedule
 * builder window modally on the active document. A missing active document fails with its own
 * message string rather than the shared no-document text. Errors raised by the window are shown
 * with their type, message and stack trace, and the message is returned to Revit through the
 * message argument.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Resources;
using PELBEZA.UI;
using WallSplitting;

namespace PELBEZA
{
    /// <summary>
    /// Launches the Schedule Builder tool window.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ScheduleBuilderCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData d, ref string e, ElementSet f)
        {
            if (SubscriptionGuard.RequireSubscription(StringTable.StringAt396())) return Result.Cancelled;
            UpdateChecker.CheckForUpdates(StringTable.StringAt396());

            var uidoc = d.Application.ActiveUIDocument;
            if (uidoc == null) { e = StringTable.StringAt397(); return Result.Failed; }

            try
            {
                // Family documents are not rejected here, so the window receives whatever document
                // is active.
                var w = new ScheduleBuilderWindow(uidoc.Document);
                w.ShowDialog();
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
