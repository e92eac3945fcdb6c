// Stand-in for Revit's API (host not available here): the base of duct, pipe, cable tray and conduit types.
namespace Autodesk.Revit.DB
{
    public class MEPCurveType : ElementType
    {
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
        public RoutingPreferenceManager RoutingPreferenceManager { get; set; } = new RoutingPreferenceManager();
    }
}
