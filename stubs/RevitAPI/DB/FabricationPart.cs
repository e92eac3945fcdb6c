// Stand-in for Revit's API (host not available here): a fabrication part with its connectors.
namespace Autodesk.Revit.DB
{
    public class FabricationPart : Element
    {
        public FabricationPart()
        {
            ConnectorManager = new ConnectorManager(this);
        }

        public ConnectorManager ConnectorManager { get; }
    }
}
