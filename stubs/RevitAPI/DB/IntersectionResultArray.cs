// Stand-in for Revit's API (host not available here): the points where two geometric objects meet.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class IntersectionResultArray : IEnumerable
    {
        private readonly List<IntersectionResult> _items = new List<IntersectionResult>();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IntersectionResult this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Append(IntersectionResult item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
