// Stand-in for Revit's API (host not available here): the edge loops of a face.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class EdgeArrayArray : IEnumerable
    {
        private readonly List<EdgeArray> _items = new List<EdgeArray>();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public EdgeArray this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Append(EdgeArray item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
