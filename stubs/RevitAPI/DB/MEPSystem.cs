// Stand-in for Revit's API (host not available here): the base of duct, pipe and electrical systems; members are kept by id.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class MEPSystem : Element
    {
        private readonly List<ElementId> _memberIds = new List<ElementId>();

        public MEPSystem()
        {
            _connectorManager = new ConnectorManager(this);
        }

        private ConnectorManager _connectorManager;

        /// <summary>The element's connectors (a copied element gets its own unconnected copies of them).</summary>
        public ConnectorManager ConnectorManager =>
            _connectorManager.Owner == this ? _connectorManager : (_connectorManager = _connectorManager.CopyFor(this));

        /// <summary>The elements of the system that are still in the document.</summary>
        public ElementSet Elements
        {
            get
            {
                var set = new ElementSet();
                foreach (var id in _memberIds)
                {
                    var e = Document?.GetElement(id);
                    if (e != null) set.Insert(e);
                }
                return set;
            }
        }

        internal bool HasMember(Element element) => element != null && _memberIds.Contains(element.Id);

        internal bool AddMember(Element element)
        {
            if (element == null || _memberIds.Contains(element.Id)) return false;
            _memberIds.Add(element.Id);
            return true;
        }

        internal bool RemoveMember(Element element) => element != null && _memberIds.Remove(element.Id);

        /// <summary>Adds the owners of the given connectors to this system and sets the connectors' system.</summary>
        public void Add(ConnectorSet connectors)
        {
            if (connectors == null) return;
            foreach (var c in connectors)
            {
                c.MEPSystem = this;
                if (c.Owner != null) AddMember(c.Owner);
            }
        }

        /// <summary>Takes the owners of the given connectors out of this system.</summary>
        public void Remove(ConnectorSet connectors)
        {
            if (connectors == null) return;
            foreach (var c in connectors)
            {
                if (c.MEPSystem == this) c.MEPSystem = null;
                if (c.Owner != null) RemoveMember(c.Owner);
            }
        }
    }
}
