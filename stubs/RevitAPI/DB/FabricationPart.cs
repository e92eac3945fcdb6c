// Stand-in for Revit's API (host not available here): a fabrication part with its connectors.
namespace Autodesk.Revit.DB
{
    public class FabricationPart : Element
    {
        public FabricationPart()
        {
            _connectorManager = new ConnectorManager(this);
        }

        private ConnectorManager _connectorManager;

        /// <summary>The element's connectors (a copied element gets its own unconnected copies of them).</summary>
        public ConnectorManager ConnectorManager =>
            _connectorManager.Owner == this ? _connectorManager : (_connectorManager = _connectorManager.CopyFor(this));
    }
}
