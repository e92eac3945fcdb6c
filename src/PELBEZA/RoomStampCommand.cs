/*
 * Revit external command that runs the subscription and update checks and then opens the room
 * stamp window modally on the active document.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Resources;
using PELBEZA.UI;
using WallSplitting;

namespace PELBEZA
{
    /// <summary>
    /// Room Stamp — opens the Room Stamp window for the active document.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class RoomStampCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData d, ref string e, ElementSet f)
        {
            if (SubscriptionGuard.RequireSubscription(StringTable.StringAt395())) return Result.Cancelled;
            UpdateChecker.CheckForUpdates(StringTable.StringAt395());

            var uidoc = d.Application.ActiveUIDocument;
            if (uidoc == null) { e = StringTable.NoActiveDocumentMessage(); return Result.Failed; }

            // There is no family-document check and no try/catch here, so an exception from the
            // window leaves Execute and goes to Revit.
            new RoomStampWindow(uidoc.Document).ShowDialog();
            return Result.Succeeded;
        }
    }
}
