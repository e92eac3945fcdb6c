// Stand-in for Revit's API (host not available here): a list of curves (a sketch loop, an opening boundary).
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class CurveArray : IEnumerable
    {
        private readonly List<Curve> _items = new List<Curve>();

        public CurveArray() { }

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Curve this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Append(Curve item) => _items.Add(item);
        public void Insert(Curve item, int index) => _items.Insert(index, item);
        public void Clear() => _items.Clear();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
