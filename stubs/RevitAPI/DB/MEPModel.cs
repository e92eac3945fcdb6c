// Stand-in for Revit's API (host not available here): the MEP side of a family instance (its connectors and circuits).
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public class MEPModel
    {
        public MEPModel() { }

        /// <summary>Stand-in only: an MEP model whose connectors belong to the given element.</summary>
        public MEPModel(Element owner)
        {
            Owner = owner;
            ConnectorManager = new ConnectorManager(owner);
        }

        /// <summary>Stand-in only: the element (family instance) this model belongs to.</summary>
        public Element Owner { get; set; }
        public ConnectorManager ConnectorManager { get; set; }

        /// <summary>Stand-in only: a copy of this model (with unconnected copies of its connectors) for a copy of the element.</summary>
        public MEPModel CopyFor(Element owner)
        {
            var copy = (MEPModel)MemberwiseClone();
            copy.Owner = owner;
            copy.ConnectorManager = ConnectorManager?.CopyFor(owner);
            return copy;
        }

        /// <summary>The circuits this element is part of, or feeds as their panel.</summary>
        public ISet<ElectricalSystem> GetElectricalSystems() =>
            new HashSet<ElectricalSystem>(Circuits().Where(s => s.HasMember(Owner) || s.IsFedBy(Owner)));

        /// <summary>The circuits assigned to this element as their panel.</summary>
        public ISet<ElectricalSystem> GetAssignedElectricalSystems() =>
            new HashSet<ElectricalSystem>(Circuits().Where(s => s.IsFedBy(Owner)));

        private IEnumerable<ElectricalSystem> Circuits() =>
            Owner?.Document == null
                ? Enumerable.Empty<ElectricalSystem>()
                : new FilteredElementCollector(Owner.Document).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>();

        /// <summary>Stand-in only: the connector manager of any element that has connectors
        /// (an MEP curve, a fabrication part, or an element with an MEPModel property).</summary>
        internal static ConnectorManager ConnectorManagerOf(Element element)
        {
            if (element == null) return null;
            if (element is MEPCurve curve) return curve.ConnectorManager;
            if (element is FabricationPart part) return part.ConnectorManager;
            if (element is MEPSystem system) return system.ConnectorManager;
            var property = element.GetType().GetProperty("MEPModel");
            return (property?.GetValue(element) as MEPModel)?.ConnectorManager;
        }
    }
}
