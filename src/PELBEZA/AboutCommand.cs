/*
 * Revit external command that opens the update dialog when an update is cached, then refreshes the
 * add-in's status text from the update state. Otherwise it opens the About dialog. Any failure is
 * shown in a task dialog and passed back to Revit through the message parameter.
 */
#region Namespaces
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using PELBEZA.UI;
using WallSplitting;
using App.Resources;
#endregion

namespace PELBEZA
{
    /// <summary>
    /// Shows the About window. If an update is available, shows that instead.
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class AboutCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData d, ref string e, ElementSet f)
        {
            try
            {
                // If update available, show Update window instead
                if (UpdateManager.CachedUpdate != null)
                {
                    // The version is read before the dialog opens, because the dialog may clear
                    // the cached update, which is checked again afterwards.
                    string version = UpdateManager.CachedUpdate.Version;
                    UpdateWindow w = new UpdateWindow();
                    w.ShowDialog();

                    // Errors while refreshing the status text are ignored, so the command still
                    // succeeds.
                    try
                    {
                        // An armed version sets the status text, a cleared cache resets it, and
                        // any other state leaves it unchanged.
                        if (UpdateManager.IsArmed(version))
                        {
                            App.SetStatusText(version);
                        }
                        else if (UpdateManager.CachedUpdate == null)
                        {
                            App.ResetStatusText();
                        }
                    }
                    catch { }

                    return Result.Succeeded;
                }

                // Show the normal About window
                AboutWindow w2 = new AboutWindow();
                w2.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show(StringTable.Add_AddinName, ex.GetType().Name + StringTable.Command_ErrorMessage + ex.Message + Environment.NewLine + Environment.NewLine + ex.StackTrace);
                // Revit shows this message for a Failed result.
                e = ex.Message;
                return Result.Failed;
            }
        }
    }
}
