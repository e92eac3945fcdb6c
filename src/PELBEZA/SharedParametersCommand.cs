/*
 * Revit external command that opens the shared parameters editor modally, after the subscription
 * and update checks and a check for an active document. It follows the same error path as the
 * other launchers: a caught exception is shown in a dialog and its message becomes the command's
 * failure text.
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
    /// Launches the Shared Parameters Editor.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SharedParametersCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData d, ref string e, ElementSet f)
        {
            if (SubscriptionGuard.RequireSubscription(StringTable.StringAt398())) return Result.Cancelled;
            UpdateChecker.CheckForUpdates(StringTable.StringAt398());

            var app = d.Application;
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null) { e = StringTable.StringAt399(); return Result.Failed; }
            var doc = uidoc.Document;

            try
            {
                // Besides the document, the window gets the application-level object, which the
                // other launchers here do not pass.
                var w = new SharedParametersWindow(doc, app.Application);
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
