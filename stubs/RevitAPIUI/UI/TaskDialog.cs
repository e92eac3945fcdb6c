// Stand-in for Revit's API (host not available here): a message box that records what it is asked to show and answers with a default result.
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public class TaskDialog
    {
        /// <summary>Stand-in only: every title and text shown, oldest first.</summary>
        public static List<string> Shown { get; } = new List<string>();

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            lock (Shown) Shown.Add(title + ": " + mainInstruction);
            return TaskDialogResult.Close;
        }
    }
}
