// Stand-in for Revit's API (host not available here): one routing preference rule (a part to use).
namespace Autodesk.Revit.DB
{
    public class RoutingPreferenceRule
    {
        public RoutingPreferenceRule(ElementId mepPartId, string description)
        {
            MEPPartId = mepPartId ?? ElementId.InvalidElementId;
            Description = description ?? string.Empty;
        }

        public ElementId MEPPartId { get; set; }
        public string Description { get; set; }
    }
}
