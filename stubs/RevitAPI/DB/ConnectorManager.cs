// Stand-in for Revit's API (host not available here): the connectors of one element.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ConnectorManager
    {
        private readonly List<Connector> _connectors = new List<Connector>();

        public ConnectorManager(Element owner) { Owner = owner; }

        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(_connectors);
        public ConnectorSet UnusedConnectors => new ConnectorSet(_connectors.Where(c => !c.IsConnected));
        public Connector Lookup(int index) => _connectors.FirstOrDefault(c => c.Id == index);

        /// <summary>Stand-in only: puts a connector on this element (its Id is the next free index unless already set).</summary>
        public Connector Add(Connector connector)
        {
            if (connector.ConnectorManager != null && connector.ConnectorManager != this) connector.ConnectorManager.Remove(connector);
            if (_connectors.Any(c => c.Id == connector.Id && c != connector)) connector.Id = _connectors.Max(c => c.Id) + 1;
            var origin = connector.Origin;
            connector.ConnectorManager = this;
            connector.Origin = origin;
            if (!_connectors.Contains(connector)) _connectors.Add(connector);
            return connector;
        }

        /// <summary>Stand-in only: creates a connector on this element at the given point.</summary>
        public Connector AddConnector(Domain domain, ConnectorType connectorType, XYZ origin) =>
            Add(new Connector(domain, connectorType, origin));

        /// <summary>Stand-in only: a copy of these connectors (unconnected) for a copy of the element.</summary>
        internal ConnectorManager CopyFor(Element owner)
        {
            var copy = new ConnectorManager(owner);
            foreach (var c in _connectors)
            {
                var twin = c.CopyDetached();
                twin.ConnectorManager = copy;
                copy._connectors.Add(twin);
            }
            return copy;
        }

        /// <summary>Stand-in only: takes a connector off this element, disconnecting it first.</summary>
        public bool Remove(Connector connector)
        {
            if (!_connectors.Remove(connector)) return false;
            connector.DisconnectAll();
            connector.ConnectorManager = null;
            return true;
        }
    }
}
