using Autodesk.Revit.DB;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace ElementPlacement
{
    /// <summary>
    /// Result of showing and selecting elements in the active view
    /// </summary>
    public class SelectionOutcome
    {
        /// <summary>
        /// Count of valid requested ids, before any expansion into instances.
        /// </summary>
        public int Found { get; set; }

        /// <summary>
        /// Count after expansion into instances. It can exceed Found, since one family or type id
        /// may expand to many instances.
        /// </summary>
        public int Shown { get; set; }

        public bool Succeeded { get; set; }

        public string Message { get; set; }

        /// <summary>The outcome as one line for a status bar: the message set by SelectElements.</summary>
        public string Summary() => Message ?? string.Empty;
    }
}
