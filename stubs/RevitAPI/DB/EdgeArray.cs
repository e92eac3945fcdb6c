// Stand-in for Revit's API (host not available here): a list of edges (one loop of a face, or a solid's edges).
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class EdgeArray : IEnumerable
    {
        private readonly List<Edge> _items = new List<Edge>();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Edge this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Append(Edge item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
