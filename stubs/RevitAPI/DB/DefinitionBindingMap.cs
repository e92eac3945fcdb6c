// Stand-in for Revit's API (host not available here): a map from parameter definitions to their bindings.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Definition-binding pairs are kept in a list; IsValidObject is always true here, unlike
    /// Revit's.
    /// </summary>
    public abstract class DefinitionBindingMap : IEnumerable
    {
        internal readonly List<KeyValuePair<Definition, Binding>> Entries = new List<KeyValuePair<Definition, Binding>>();

        public int Size => Entries.Count;
        public bool IsEmpty => Entries.Count == 0;
        public bool IsValidObject => true;

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Entries.ToList());
        public DefinitionBindingMapIterator ReverseIterator() { var items = Entries.ToList(); items.Reverse(); return new DefinitionBindingMapIterator(items); }
        public IEnumerator GetEnumerator() => Entries.Select(e => e.Value).ToList().GetEnumerator();
    }
}
