// Stand-in for Revit's API (host not available here): a set of connectors.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ConnectorSet : IEnumerable<Connector>
    {
        private readonly List<Connector> _items = new List<Connector>();

        public ConnectorSet() { }
        /// <summary>
        /// Extra to Revit's ConnectorSet, which has only a parameterless constructor; fills via
        /// Insert, dropping nulls and repeats.
        /// </summary>
        public ConnectorSet(IEnumerable<Connector> connectors) { foreach (var c in connectors) Insert(c); }

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Connector item) => _items.Contains(item);
        public bool Insert(Connector item) { if (item == null || _items.Contains(item)) return false; _items.Add(item); return true; }
        public int Erase(Connector item) => _items.Remove(item) ? 1 : 0;
        public void Clear() => _items.Clear();
        public IEnumerator<Connector> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
