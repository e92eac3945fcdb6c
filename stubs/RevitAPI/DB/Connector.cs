// Stand-in for Revit's API (host not available here): a connector of an MEP element, joined in memory to other connectors.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public class Connector
    {
        private readonly List<Connector> _refs = new List<Connector>();

        public Connector() { }

        public Connector(Domain domain, ConnectorType connectorType, XYZ origin)
        {
            Domain = domain;
            ConnectorType = connectorType;
            Origin = origin ?? XYZ.Zero;
        }

        public int Id { get; set; }
        public ConnectorManager ConnectorManager { get; internal set; }
        public Element Owner => ConnectorManager?.Owner;
        public bool IsValidObject => true;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public Domain Domain { get; set; } = Domain.DomainUndefined;
        public ConnectorType ConnectorType { get; set; } = ConnectorType.End;
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
        public double Radius { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public FlowDirectionType Direction { get; set; } = FlowDirectionType.Bidirectional;
        public string Description { get; set; } = string.Empty;
        public double Angle { get; set; }
        public double Flow { get; set; }
        public PipeSystemType PipeSystemType { get; set; } = PipeSystemType.UndefinedSystemType;
        public DuctSystemType DuctSystemType { get; set; } = DuctSystemType.UndefinedSystemType;
        public ElectricalSystemType ElectricalSystemType { get; set; } = ElectricalSystemType.UndefinedSystemType;
        public MEPSystem MEPSystem { get; set; }

        /// <summary>Every connector this one is joined to (both sides are kept in step by ConnectTo/DisconnectFrom).</summary>
        public ConnectorSet AllRefs => new ConnectorSet(_refs);
        public bool IsConnected => _refs.Count > 0;
        public bool IsConnectedTo(Connector connector) => connector != null && _refs.Contains(connector);

        public void ConnectTo(Connector connector)
        {
            if (connector == null) throw new ArgumentNullException(nameof(connector));
            if (connector == this || (Owner != null && connector.Owner == Owner))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A connector cannot be connected to itself or to its own element.");
            if (Domain != Domain.DomainUndefined && connector.Domain != Domain.DomainUndefined && Domain != connector.Domain)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Connectors of different domains cannot be connected.");
            if (_refs.Contains(connector))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are already connected.");
            _refs.Add(connector);
            if (!connector._refs.Contains(this)) connector._refs.Add(this);
        }

        public void DisconnectFrom(Connector connector)
        {
            if (connector == null) throw new ArgumentNullException(nameof(connector));
            if (!_refs.Contains(connector))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are not connected.");
            _refs.Remove(connector);
            connector._refs.Remove(this);
        }

        /// <summary>Stand-in only: drops every connection of this connector on both sides (used when its element is deleted).</summary>
        internal void DisconnectAll()
        {
            foreach (var other in _refs.ToList()) other._refs.Remove(this);
            _refs.Clear();
        }
    }
}
