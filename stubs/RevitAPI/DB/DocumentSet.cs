// Stand-in for Revit's API (host not available here): a set of open documents.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class DocumentSet : IEnumerable<Document>
    {
        private readonly List<Document> _items = new List<Document>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Document document) { if (document == null || _items.Contains(document)) return false; _items.Add(document); return true; }
        public bool Erase(Document document) => _items.Remove(document);
        public bool Contains(Document document) => _items.Contains(document);
        public void Clear() => _items.Clear();
        public IEnumerator<Document> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
