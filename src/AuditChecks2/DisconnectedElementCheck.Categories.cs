using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AuditChecks2
{
    public sealed partial class DisconnectedElementCheck
    {
        /// <summary>The MEP categories whose open connectors the check reports (those DisconnectedFinder scans).</summary>
        private static readonly IReadOnlyList<BuiltInCategory> CheckedCategories = new[]
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_CableTrayFitting,
        };
    }
}
