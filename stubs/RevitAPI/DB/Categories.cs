// Stand-in for Revit's API (host not available here): the categories of a document, by built-in value or name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Categories : IEnumerable<Category>
    {
        private readonly Document _document;
        internal Categories(Document document) { _document = document; }

        private IEnumerable<Category> All =>
            Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID).Distinct()
                .Select(c => Category.GetCategory(_document, c));

        public int Size => All.Count();
        public bool IsEmpty => Size == 0;
        public Category get_Item(BuiltInCategory categoryId) => Category.GetCategory(_document, categoryId);
        public Category get_Item(string name) => All.FirstOrDefault(c => c.Name == name);
        public bool Contains(string name) => get_Item(name) != null;

        /// <summary>Adds a subcategory under the parent and returns it.</summary>
        public Category NewSubcategory(Category parentCategory, string name) => parentCategory.AddSubCategory(name);

        public IEnumerator<Category> GetEnumerator() => All.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
