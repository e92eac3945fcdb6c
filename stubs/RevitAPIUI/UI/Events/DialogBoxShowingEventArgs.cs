// Stand-in for Revit's API (host not available here): what the host tells the add-in before it shows a dialog; a handler may answer it.
using System;

namespace Autodesk.Revit.UI.Events
{
    public class DialogBoxShowingEventArgs : EventArgs
    {
        public DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }
        public string DialogId { get; }
        /// <summary>Stand-in only: the result a handler chose (0 while none did).</summary>
        public int OverriddenResult { get; private set; }

        public bool OverrideResult(int resultCode)
        {
            OverriddenResult = resultCode;
            return true;
        }
    }
}
