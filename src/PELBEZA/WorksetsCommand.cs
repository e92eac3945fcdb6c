/*
 * Revit command that opens the workset browser for the active document after a feature gate and a
 * usage log entry. It returns Cancelled when the feature is blocked or the model is not
 * workshared, and Failed when no document is open. After the modal window closes, element ids
 * collected in PendingShowIds are shown in the active view. Exceptions produce an error dialog
 * with the stack trace and a Failed result.
 */
using System;
using System.Windows;
using PELBEZA.UI;
using App.Elements;
using Updater;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PELBEZA
{
    /// <summary>
    /// Browse the worksets of the active workshared model.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class WorksetsCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (FeatureGate.IsBlocked(LicenseStrings.WorksetsFeature()))
                return Result.Cancelled;
            UsageLogger.Log(LicenseStrings.WorksetsFeature());
            UIDocument uiDoc = data.Application.ActiveUIDocument;
            if (uiDoc == null)
            {
                message = LicenseStrings.NoDocumentMessage();
                return Result.Failed;
            }

            Document doc = uiDoc.Document;
            if (!doc.IsWorkshared)
            {
                TaskDialog.Show(LicenseStrings.NotWorksharedTitle(), LicenseStrings.NotWorksharedMessage());
                return Result.Cancelled;
            }

            try
            {
                var win = new WorksetsWindow(doc);
                // ShowDialog blocks until the window closes, so PendingShowIds is final when it is
                // read.
                win.ShowDialog();

                // The user ticked worksets to bring back: show them again.
                if (win.PendingShowIds.Count > 0)
                    ElementIdHelper.ShowInActiveView(uiDoc, win.PendingShowIds);

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show(LicenseStrings.ErrorTitle(), ex.GetType().Name
                    + LicenseStrings.ErrorSeparator() + ex.Message
                    + Environment.NewLine + Environment.NewLine + ex.StackTrace);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
