// Stand-in for Revit's API (host not available here): an electrical circuit; its panel, slot and loads are stored values.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Electrical
{
    public class ElectricalSystem : MEPSystem
    {
        public ElectricalSystemType SystemType { get; set; } = ElectricalSystemType.PowerCircuit;
        public string LoadName { get; set; } = string.Empty;
        public int PolesNumber { get; set; } = 1;
        public double ApparentLoad { get; set; }
        public string LoadClassifications { get; set; } = string.Empty;

        /// <summary>The first slot of the circuit in its panel (0 while it has no panel).</summary>
        public int StartSlot { get; set; }

        /// <summary>Stand-in only: the panel element the circuit is assigned to.</summary>
        public ElementId PanelId { get; set; } = ElementId.InvalidElementId;

        /// <summary>The panel's name, empty while the circuit has no panel.</summary>
        public string PanelName => Document?.GetElement(PanelId)?.Name ?? string.Empty;

        /// <summary>The slots the circuit uses, e.g. "1" or "2,4"; "&lt;unnamed&gt;" while it has no panel.</summary>
        public string CircuitNumber =>
            PanelId == ElementId.InvalidElementId || StartSlot <= 0 || Document == null
                ? "<unnamed>"
                : string.Join(",", PanelScheduleView.FootprintOf(Document, PanelId, StartSlot, PolesNumber));

        internal bool IsFedBy(Element panel) => panel != null && PanelId == panel.Id;

        /// <summary>Creates a circuit of the given elements: each joins through its first unconnected electrical connector.</summary>
        public static ElectricalSystem Create(Document document, IList<ElementId> electricalComponents, ElectricalSystemType electricalSystemType)
        {
            if (document == null) throw new System.ArgumentNullException(nameof(document));
            if (electricalComponents == null || electricalComponents.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("No elements were given for the circuit.");
            var free = new List<Connector>();
            foreach (var id in electricalComponents.Distinct())
            {
                var connector = FreeConnector(document.GetElement(id), electricalSystemType);
                if (connector == null)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Element " + id + " has no unconnected electrical connector.");
                free.Add(connector);
            }

            var circuit = document.AddElement(new ElectricalSystem
            {
                Category = Category.GetCategory(document, BuiltInCategory.OST_ElectricalCircuit),
                SystemType = electricalSystemType,
                PolesNumber = 1,
            });
            foreach (var connector in free) circuit.Join(connector);
            circuit.LoadName = circuit.Elements.FirstOrDefault()?.Name ?? string.Empty;
            return circuit;
        }

        /// <summary>Assigns the circuit to a panel (a family instance) and to the first free slots there.</summary>
        public void SelectPanel(Element panel)
        {
            if (panel == null) throw new System.ArgumentNullException(nameof(panel));
            if (Document == null || panel.Document != Document)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The panel is not in the circuit's document.");
            int start = PanelScheduleView.FirstFreeStart(Document, panel.Id, System.Math.Max(1, PolesNumber), Id);
            if (start <= 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The panel " + panel.Name + " has no free slots for this circuit.");
            PanelId = panel.Id;
            StartSlot = start;
        }

        /// <summary>Takes the circuit off its panel.</summary>
        public void DisconnectPanel()
        {
            PanelId = ElementId.InvalidElementId;
            StartSlot = 0;
        }

        /// <summary>Adds elements to the circuit; false when one of them has no unconnected electrical connector.</summary>
        public bool AddToCircuit(ElementSet components)
        {
            if (components == null || components.IsEmpty) return false;
            var free = new List<Connector>();
            foreach (var e in components)
            {
                if (HasMember(e)) continue;
                var connector = FreeConnector(e, SystemType);
                if (connector == null) return false;
                free.Add(connector);
            }
            foreach (var connector in free) Join(connector);
            return true;
        }

        /// <summary>Takes elements out of the circuit and frees their connectors.</summary>
        public void RemoveFromCircuit(ElementSet components)
        {
            if (components == null) return;
            foreach (var e in components)
            {
                foreach (var own in ConnectorManager.Connectors.Where(c => c.AllRefs.Any(r => r.Owner == e)).ToList())
                    ConnectorManager.Remove(own);
                var manager = MEPModel.ConnectorManagerOf(e);
                if (manager != null)
                    foreach (var c in manager.Connectors.Where(c => c.MEPSystem == this)) c.MEPSystem = null;
                RemoveMember(e);
            }
        }

        private void Join(Connector member)
        {
            var logical = ConnectorManager.AddConnector(Domain.DomainElectrical, ConnectorType.Logical, member.Origin);
            logical.ElectricalSystemType = SystemType;
            logical.ConnectTo(member);
            member.MEPSystem = this;
            AddMember(member.Owner);
        }

        private static Connector FreeConnector(Element element, ElectricalSystemType systemType)
        {
            var manager = MEPModel.ConnectorManagerOf(element);
            if (manager == null) return null;
            var candidates = manager.Connectors.Where(c => c.Domain == Domain.DomainElectrical && !c.IsConnected).ToList();
            return candidates.FirstOrDefault(c => c.ElectricalSystemType == systemType)
                ?? candidates.FirstOrDefault(c => c.ElectricalSystemType == ElectricalSystemType.UndefinedSystemType)
                ?? candidates.FirstOrDefault();
        }
    }
}
