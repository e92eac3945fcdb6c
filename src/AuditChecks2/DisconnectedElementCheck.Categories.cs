using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AuditChecks2
{
    public sealed partial class DisconnectedElementCheck
    {
        /// <summary>The MEP categories whose open connectors the check reports (those DisconnectedFinder scans).</summary>
        private static readonly IReadOnlyList<BuiltInCategory> CheckedCategories = Alignment.DisconnectedFinder._scanCategories;
    }
}
