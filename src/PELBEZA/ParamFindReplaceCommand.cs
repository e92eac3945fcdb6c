/*
 * Revit external command that checks the subscription, runs the update check, rejects a missing
 * active document or a family document, and then shows the parameter find/replace window modally
 * for the active UI document. Any exception thrown while building or showing the window is
 * reported in a dialog and passed back to Revit through the message argument.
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
    /// Parameter Find / Replace. Opens the editor window for the active document.
    /// Blocked in the Family Editor.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ParamFindReplaceCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData d, ref string e, ElementSet f)
        {
            // The subscription check comes before anything else; when it returns true the command
            // stops as cancelled without touching the document.
            if (SubscriptionGuard.RequireSubscription(StringTable.StringAt389())) return Result.Cancelled;
            UpdateChecker.CheckForUpdates(StringTable.StringAt389());

            var uidoc = d.Application.ActiveUIDocument;
            if (uidoc == null) { e = StringTable.NoActiveDocumentMessage(); return Result.Failed; }

            if (uidoc.Document.IsFamilyDocument)
            {
                TaskDialog.Show(StringTable.StringAt390(), StringTable.FamilyEditorBlockedMessage());
                return Result.Cancelled;
            }

            try { new ParamFindReplaceWindow(uidoc).ShowDialog(); return Result.Succeeded; }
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
