// Stand-in for Revit's API (host not available here): a set of elements handed to a command.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> _items = new List<Element>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Element element) { if (_items.Contains(element)) return false; _items.Add(element); return true; }
        public void Clear() => _items.Clear();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
