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

        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }

        /// <summary>Shows nothing: records the title and texts and answers with the default button (Close when none is set).</summary>
        public TaskDialogResult Show()
        {
            var text = MainInstruction;
            if (!string.IsNullOrEmpty(MainContent)) text = string.IsNullOrEmpty(text) ? MainContent : text + "\n" + MainContent;
            lock (Shown) Shown.Add(Title + ": " + text);
            return DefaultButton != TaskDialogResult.None ? DefaultButton : TaskDialogResult.Close;
        }
    }
}
