/*
 * Revit external command that gathers walls, from the current selection or, failing that, from an
 * interactive pick, and opens the wall attach window on them. When the window closes, its created
 * elements are selected, or its refused elements if nothing was created, so the user sees the
 * outcome.
 */
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using App.Resources;
using PELBEZA.UI;
using WallSplitting;

namespace PELBEZA
{
    /// <summary>
    /// Wall Attach. Pre-select walls for speed, otherwise pick them.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class WallAttachCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData d, ref string e, ElementSet f)
        {
            if (SubscriptionGuard.RequireSubscription(StringTable.StringAt414())) return Result.Cancelled;
            UpdateChecker.CheckForUpdates(StringTable.StringAt414());

            var uidoc = d.Application.ActiveUIDocument;
            if (uidoc == null) { e = StringTable.NoActiveDocumentMessage(); return Result.Failed; }
            var doc = uidoc.Document;

            var selWalls = uidoc.Selection.GetElementIds()
                .Select(doc.GetElement)
                .OfType<Wall>()
                .ToList();

            // The pick prompt runs only when the selection held no walls; escaping, or any other
            // exception from PickObjects, cancels the command.
            if (selWalls.Count == 0)
            {
                try
                {
                    var picked = uidoc.Selection.PickObjects(ObjectType.Element, new WallSelectionFilter(),
                        StringTable.StringAt415());
                    selWalls = picked
                        .Select(doc.GetElement)
                        .OfType<Wall>()
                        .ToList();
                }
                catch { return Result.Cancelled; }
            }

            // Reached with an empty list when the pick returned no walls.
            if (selWalls.Count == 0)
            {
                TaskDialog.Show(StringTable.StringAt416(), StringTable.StringAt417());
                return Result.Cancelled;
            }

            var win = new WallAttachWindow(doc, selWalls);
            win.ShowDialog();
            // For example, two created walls select those two; with none created and one refused,
            // the refused one is selected; if both lists are empty the selection is left
            // unchanged.
            var ids = win.CreatedIds.Count > 0 ? win.CreatedIds : win.RefusedIds;
            if (ids.Count > 0)
            {
                try { uidoc.Selection.SetElementIds(ids); } catch { }
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Used by the pick so that only Wall elements can be chosen; AllowReference always
        /// rejects, so sub-element references cannot be picked.
        /// </summary>
        private class WallSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is Wall;
            public bool AllowReference(Reference r, XYZ p) => false;
        }
    }
}
