// Stand-in for Revit's API (host not available here): a category of elements.
using System.Collections.Concurrent;

namespace Autodesk.Revit.DB
{
    public class Category
    {
        private static readonly ConcurrentDictionary<BuiltInCategory, Category> BuiltIn = new ConcurrentDictionary<BuiltInCategory, Category>();

        public Category(BuiltInCategory builtInCategory, string name, CategoryType categoryType = CategoryType.Model)
        {
            BuiltInCategory = builtInCategory;
            Name = name;
            CategoryType = categoryType;
            Id = new ElementId(builtInCategory);
        }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }
        public Category Parent { get; set; }

        /// <summary>The one category object of a built-in category (named after the enum value).</summary>
        public static Category GetCategory(Document document, BuiltInCategory categoryId) =>
            categoryId == BuiltInCategory.INVALID ? null : BuiltIn.GetOrAdd(categoryId, c => new Category(c, c.ToString().Replace("OST_", "")));
        public static Category GetCategory(Document document, ElementId categoryId) => GetCategory(document, (BuiltInCategory)categoryId.Value);
    }
}
