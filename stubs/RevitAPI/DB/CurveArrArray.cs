// Stand-in for Revit's API (host not available here): a list of curve lists (the loops of a sketch profile).
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class CurveArrArray : IEnumerable
    {
        private readonly List<CurveArray> _items = new List<CurveArray>();

        public CurveArrArray() { }

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public CurveArray this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Append(CurveArray item) => _items.Add(item);
        public void Insert(CurveArray item, int index) => _items.Insert(index, item);
        public void Clear() => _items.Clear();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
