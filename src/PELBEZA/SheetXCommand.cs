/*
 * Revit external command that opens the SheetX window modally on the active document, after the
 * subscription and update checks. A missing active document returns Failed with its own message.
 * An exception from the window is shown with its type, message and stack trace, and the message is
 * handed back to Revit.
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
    /// Launches the SheetX tool window.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SheetXCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData d, ref string e, ElementSet f)
        {
            if (SubscriptionGuard.RequireSubscription(StringTable.StringAt400())) return Result.Cancelled;
            UpdateChecker.CheckForUpdates(StringTable.StringAt400());

            var uidoc = d.Application.ActiveUIDocument;
            if (uidoc == null) { e = StringTable.StringAt401(); return Result.Failed; }
            var doc = uidoc.Document;

            try
            {
                // No document-kind check comes before this, so family documents are passed through
                // as well.
                var w = new SheetXWindow(doc);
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
