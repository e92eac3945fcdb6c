// Stand-in for Revit's API (host not available here): the subcategories of a category, by name.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class CategoryNameMap : IEnumerable<Category>
    {
        private readonly List<Category> _items;
        public CategoryNameMap(IEnumerable<Category> items) { _items = new List<Category>(items); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(string key) => _items.Exists(c => c.Name == key);
        public Category get_Item(string key) => _items.Find(c => c.Name == key);
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
