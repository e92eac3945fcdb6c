// Stand-in for Revit's API (host not available here): walks the definitions and bindings of a binding map.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class DefinitionBindingMapIterator
    {
        private readonly IList<KeyValuePair<Definition, Binding>> _items;
        private int _index = -1;

        internal DefinitionBindingMapIterator(IList<KeyValuePair<Definition, Binding>> items) { _items = items; }

        public bool MoveNext() => ++_index < _items.Count;
        public void Reset() => _index = -1;
        public Definition Key => _index >= 0 && _index < _items.Count ? _items[_index].Key : null;
        public object Current => _index >= 0 && _index < _items.Count ? _items[_index].Value : null;
        public bool IsValidObject => true;
    }
}
