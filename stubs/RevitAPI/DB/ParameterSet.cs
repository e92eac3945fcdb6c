// Stand-in for Revit's API (host not available here): the set of an element's parameters.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _items;
        public ParameterSet(IEnumerable<Parameter> items) { _items = new List<Parameter>(items); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
