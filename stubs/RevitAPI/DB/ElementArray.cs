// Stand-in for Revit's API (host not available here): a list of elements (for instance the elements joined at a wall end).
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ElementArray : IEnumerable
    {
        private readonly List<Element> _items = new List<Element>();

        public ElementArray() { }

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Element this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Append(Element item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
