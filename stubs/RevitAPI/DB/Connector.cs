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
        private XYZ _origin = XYZ.Zero;
        private XYZ _anchor;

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

        /// <summary>Where the connector is. The end connectors (ids 0 and 1) of an MEP curve with a curve location are
        /// its curve's end points; any other connector moves with its owner's location point (or curve start).</summary>
        public XYZ Origin
        {
            get
            {
                var curveEnd = CurveEnd();
                if (curveEnd != null) return curveEnd;
                var anchor = LocationAnchor(Owner);
                if (anchor == null) return _origin;
                if (_anchor == null) _anchor = anchor;
                return _origin.Add(anchor.Subtract(_anchor));
            }
            set
            {
                _origin = value ?? XYZ.Zero;
                _anchor = LocationAnchor(Owner);
            }
        }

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

        /// <summary>Every connector this one is joined to (both sides are kept in step by ConnectTo/DisconnectFrom;
        /// a connector of an element deleted from its document drops out).</summary>
        public ConnectorSet AllRefs => new ConnectorSet(LiveRefs());
        public bool IsConnected => LiveRefs().Count > 0;
        public bool IsConnectedTo(Connector connector) => connector != null && LiveRefs().Contains(connector);

        private List<Connector> LiveRefs()
        {
            _refs.RemoveAll(r => r.Owner != null && r.Owner.Id != ElementId.InvalidElementId && r.Owner.Document == null);
            return _refs;
        }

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

        private XYZ CurveEnd()
        {
            if (!(Owner is MEPCurve) || ConnectorType != ConnectorType.End || Id < 0 || Id > 1) return null;
            var curve = Owner.Location?.GetType().GetProperty("Curve")?.GetValue(Owner.Location);
            return curve?.GetType().GetMethod("GetEndPoint", new[] { typeof(int) })?.Invoke(curve, new object[] { Id }) as XYZ;
        }

        // The location's point (a point location) or start point (a curve location), read by the Revit member names.
        private static XYZ LocationAnchor(Element owner)
        {
            var location = owner?.Location;
            if (location == null) return null;
            if (location.GetType().GetProperty("Point")?.GetValue(location) is XYZ point) return point;
            var curve = location.GetType().GetProperty("Curve")?.GetValue(location);
            return curve?.GetType().GetMethod("GetEndPoint", new[] { typeof(int) })?.Invoke(curve, new object[] { 0 }) as XYZ;
        }

        /// <summary>Stand-in only: a copy of this connector, with no connections and no manager.</summary>
        internal Connector CopyDetached()
        {
            var copy = (Connector)MemberwiseClone();
            typeof(Connector).GetField(nameof(_refs), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(copy, new List<Connector>());
            copy.ConnectorManager = null;
            return copy;
        }

        /// <summary>Stand-in only: drops every connection of this connector on both sides (used when its element is deleted).</summary>
        internal void DisconnectAll()
        {
            foreach (var other in _refs.ToList()) other._refs.Remove(this);
            _refs.Clear();
        }
    
        private Transform _coordinateSystem;
        /// <summary>The connector's frame at its origin; an MEP curve's end connector points out of the curve along it, others keep the frame they were given.</summary>
        public Transform CoordinateSystem { get { var frame = new Transform(_coordinateSystem ?? Transform.Identity) { Origin = Origin }; if (CurveEnd() != null && Owner.Location is LocationCurve lc && lc.Curve is Line line) frame.BasisZ = Id == 0 ? line.Direction.Negate() : line.Direction; return frame; } set => _coordinateSystem = value; }
}
}
