/*
 * Revit external command that opens the view template naming window, but only for a project
 * document that holds at least one view template. Family documents and projects without templates
 * are turned away with a dialog and a Cancelled result. Exceptions from the window are reported
 * and returned as Failed.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Resources;
using PELBEZA.UI;
using WallSplitting;

namespace PELBEZA
{
    /// <summary>
    /// View Template Naming. Opens the naming window when the document
    /// contains at least one view template.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ViewTemplateNamingCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData d, ref string e, ElementSet f)
        {
            if (SubscriptionGuard.RequireSubscription(StringTable.StringAt409())) return Result.Cancelled;
            UpdateChecker.CheckForUpdates(StringTable.StringAt409());

            var uidoc = d.Application.ActiveUIDocument;
            if (uidoc == null) { e = StringTable.StringAt410(); return Result.Failed; }
            var doc = uidoc.Document;

            if (doc.IsFamilyDocument)
            {
                TaskDialog.Show(StringTable.StringAt411(), StringTable.StringAt412());
                return Result.Cancelled;
            }

            // A view whose IsTemplate read throws is treated as not a template instead of aborting
            // the check. Any stops at the first template it finds, so the whole view collection is
            // scanned only when there is none.
            var tpls = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => { try { return v.IsTemplate; } catch { return false; } })
                .Any();

            if (!tpls)
            {
                TaskDialog.Show(StringTable.StringAt411(), StringTable.StringAt413());
                return Result.Cancelled;
            }

            try
            {
                var win = new ViewTemplateNamingWindow(doc);
                win.ShowDialog();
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
