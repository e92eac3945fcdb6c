using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Alignment;
using App.Resources;
using PELBEZA.UI;
using WallSplitting;

namespace PELBEZA
{
    /// <summary>
    /// One-Click Tool Palette.
    ///
    /// Opens the ToolPaletteWindow grid. When the user picks a tool, this command
    /// instantiates the target IExternalCommand and invokes its Execute(), so any
    /// PELBEZA command can be launched from the palette without duplicating code.
    /// The palette window closes before Execute runs.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ToolPaletteCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData d, ref string e, ElementSet f)
        {
            if (SubscriptionGuard.RequireSubscription(StringTable.StringAt405())) return Result.Cancelled;
            UpdateChecker.CheckForUpdates(StringTable.StringAt405());

            var palette = new ToolPaletteWindow();
            var result = palette.ShowDialog();
            // A dialog result other than true, no chosen entry, or an entry without a command type
            // all end as Cancelled.
            if (result != true || palette.Chosen == null || palette.Chosen.CommandType == null)
                return Result.Cancelled; // user cancelled — no-op

            var chosen = palette.Chosen;
            IExternalCommand target;
            try
            {
                // CreateInstance needs a public parameterless constructor. An exception here is
                // summarised into e instead of propagating.
                target = Activator.CreateInstance(chosen.CommandType) as IExternalCommand;
            }
            catch (Exception ex)
            {
                e = StringTable.StringAt406() + chosen.Name + StringTable.StringAt407() + ErrorMessages.SummarizeException(ex);
                return Result.Failed;
            }
            // "as" yields null when the type is not an IExternalCommand. Otherwise the target gets
            // the same d, e and f, so its message and result go straight back to Revit.
            if (target == null)
            {
                e = chosen.Name + StringTable.StringAt408();
                return Result.Failed;
            }

            // Launch the target tool with the same command data.
            return target.Execute(d, ref e, f);
        }
    }
}
