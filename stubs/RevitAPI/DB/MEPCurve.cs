// Stand-in for Revit's API (host not available here): the base of ducts, pipes, cable trays and conduits, with two end connectors.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class MEPCurve : Element
    {
        private MEPSystem _system;
        private double _diameter;
        private double _width;
        private double _height;

        public MEPCurve()
        {
            _connectorManager = new ConnectorManager(this);
        }

        private ConnectorManager _connectorManager;

        /// <summary>The element's connectors (a copied element gets its own unconnected copies of them).</summary>
        public ConnectorManager ConnectorManager =>
            _connectorManager.Owner == this ? _connectorManager : (_connectorManager = _connectorManager.CopyFor(this));
        public double LevelOffset { get; set; }
        public Level ReferenceLevel { get => Document?.GetElement(LevelId) as Level; set => LevelId = value?.Id ?? ElementId.InvalidElementId; }

        /// <summary>The system of the curve; setting it also sets it on the curve's connectors.</summary>
        public MEPSystem MEPSystem
        {
            get => _system;
            set { _system = value; foreach (var c in ConnectorManager.Connectors) c.MEPSystem = value; }
        }

        /// <summary>Round size; setting it also sizes the end connectors.</summary>
        public double Diameter
        {
            get => _diameter;
            set { _diameter = value; foreach (var c in EndConnectors()) c.Radius = value / 2.0; }
        }

        public double Width
        {
            get => _width;
            set { _width = value; foreach (var c in EndConnectors()) c.Width = value; }
        }

        public double Height
        {
            get => _height;
            set { _height = value; foreach (var c in EndConnectors()) c.Height = value; }
        }

        private System.Collections.Generic.IEnumerable<Connector> EndConnectors() =>
            ConnectorManager.Connectors.Where(c => c.ConnectorType == ConnectorType.End);

        /// <summary>Stand-in only: gives the curve its two end connectors (ids 0 and 1) at the given points.</summary>
        protected internal void AddEndConnectors(Domain domain, ConnectorProfileType shape, XYZ start, XYZ end)
        {
            var a = ConnectorManager.AddConnector(domain, ConnectorType.End, start);
            var b = ConnectorManager.AddConnector(domain, ConnectorType.End, end);
            foreach (var c in new[] { a, b })
            {
                c.Shape = shape;
                c.Radius = _diameter / 2.0;
                c.Width = _width;
                c.Height = _height;
                c.MEPSystem = _system;
            }
        }
    }
}
