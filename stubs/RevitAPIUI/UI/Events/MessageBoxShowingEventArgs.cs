// Stand-in for Revit's API (host not available here): what the host tells the add-in before it shows a message box.
namespace Autodesk.Revit.UI.Events
{
    public class MessageBoxShowingEventArgs : DialogBoxShowingEventArgs
    {
        public MessageBoxShowingEventArgs(string message, int dialogType = 0) : base(string.Empty) { Message = message; DialogType = dialogType; }
        public string Message { get; }
        public int DialogType { get; }
    }
}
