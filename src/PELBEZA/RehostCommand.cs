/*
 * Revit external command that walks the user through rehosting in stages: a modal discipline
 * picker, then a modal overview window that builds a plan, then a modeless step window. The step
 * window is kept in a static field while it is open, so a second launch only brings it forward and
 * shows a message. Cancelling at the overview stage resets the view inside its own transaction.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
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
    /// Launches the Rehost Walkthrough Wizard. Singleton: a static reference
    /// guards against a second wizard being opened while one is still running.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class RehostCommand : IExternalCommand
    {
        /// <summary>
        /// Non-null only from just before the step window is shown until its Closed event; shared
        /// by every run of this command.
        /// </summary>
        private static RehostStepWindow _activeWindow;

        public Result Execute(ExternalCommandData d, ref string e, ElementSet f)
        {
            if (SubscriptionGuard.RequireSubscription(StringTable.StringAt391())) return Result.Cancelled;
            UpdateChecker.CheckForUpdates(StringTable.StringAt391());
            try
            {
                var uidoc = d.Application.ActiveUIDocument;
                if (uidoc == null) { e = StringTable.NoActiveDocumentMessage(); return Result.Failed; }

                if (uidoc.Document.IsFamilyDocument)
                {
                    TaskDialog.Show(StringTable.StringAt392(), StringTable.FamilyEditorBlockedMessage());
                    return Result.Cancelled;
                }

                // Singleton enforced at the entry point. Reject re-launch while active.
                if (_activeWindow != null)
                {
                    // A failure to activate is ignored, so the 'already running' message still
                    // appears.
                    try { _activeWindow.Activate(); } catch { }
                    TaskDialog.Show(StringTable.StringAt392(), StringTable.StringAt393());
                    return Result.Cancelled;
                }

                // The selection is captured before any dialog opens and is passed to the overview
                // window.
                var originalIds = uidoc.Selection.GetElementIds().ToList();

                var dialog = new RehostDisciplineWindow();
                if (dialog.ShowDialog() != true || dialog.SelectedDiscipline == null)
                    return Result.Cancelled;

                var overviewVm = new RehostWindow(uidoc, originalIds, dialog.SelectedDiscipline.Value);
                overviewVm.ShowDialog();

                // Closing the overview without asking for the walkthrough, or with no plan, still
                // ends with Succeeded after the view is reset.
                if (!overviewVm.StartWalkthroughRequested || overviewVm.Plan == null)
                {
                    using (var cancelTx = new Transaction(uidoc.Document, StringTable.StringAt394()))
                    {
                        cancelTx.Start();
                        ViewHelpers.ResetView(uidoc.Document);
                        cancelTx.Commit();
                    }
                    return Result.Succeeded;
                }

                var stepVm = new RehostStepWindow(uidoc, overviewVm.Plan, overviewVm.StageOptions);
                // Owning the modeless window by the Revit main window keeps it above Revit and
                // minimizes it together with Revit.
                new WindowInteropHelper(stepVm).Owner = d.Application.MainWindowHandle;
                // The handler is attached before the field is set and before Show, so closing the
                // window clears the guard.
                stepVm.Closed += (s, ev) => _activeWindow = null;
                _activeWindow = stepVm;
                // Show returns at once, so Execute returns Succeeded while the walkthrough is
                // still open.
                stepVm.Show();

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
