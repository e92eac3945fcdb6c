// Stand-in for Revit's API (host not available here): the running session as seen by a command.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;
        /// <summary>Stand-in only: shows a dialog to the handlers of DialogBoxShowing, as the host does before it shows one; returns the result they chose (0 when none did).</summary>
        public int RaiseDialogBoxShowing(DialogBoxShowingEventArgs e)
        {
            DialogBoxShowing?.Invoke(this, e);
            return e.OverriddenResult;
        }
        /// <summary>Stand-in only: the command last posted (the host would run it after this command ends).</summary>
        public RevitCommandId PostedCommand { get; private set; }
        public void PostCommand(RevitCommandId commandId) => PostedCommand = commandId ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("commandId");
    }
}
