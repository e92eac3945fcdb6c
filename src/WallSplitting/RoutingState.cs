using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace WallSplitting
{
    /// <summary>
    /// Holds a created count with lists of names and element ids.
    /// </summary>
    public class RoutingState
    {
        public int Created { get; set; }
        /// <summary>
        /// Get-only, so callers change the list in place.
        /// </summary>
        public List<string> Names { get; } = new List<string>();
        public List<ElementId> ElementIds { get; } = new List<ElementId>();
    }
}
