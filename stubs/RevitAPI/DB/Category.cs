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
        /// <summary>
        /// Both GetCategory overloads ignore the document and share one category object per
        /// built-in value across the whole process, named by the enum value with its OST_ prefix
        /// removed; Revit instead returns the document's own category under its display name, which
        /// can differ from the enum name.
        /// </summary>
        public static Category GetCategory(Document document, ElementId categoryId) => GetCategory(document, (BuiltInCategory)categoryId.Value);
        private readonly System.Collections.Generic.List<Category> _subCategories = new System.Collections.Generic.List<Category>();
        private static long _nextSubCategoryId = -5000000;
        private Category(Category parent, string name)
        {
            Parent = parent;
            Name = name;
            CategoryType = parent.CategoryType;
            BuiltInCategory = BuiltInCategory.INVALID;
            Id = new ElementId(System.Threading.Interlocked.Decrement(ref _nextSubCategoryId));
        }
        public CategoryNameMap SubCategories => new CategoryNameMap(_subCategories);
        /// <summary>Stand-in only: adds (or finds) the subcategory of that name.</summary>
        public Category AddSubCategory(string name)
        {
            var existing = _subCategories.Find(c => c.Name == name);
            if (existing != null) return existing;
            var sub = new Category(this, name);
            _subCategories.Add(sub);
            return sub;
        }
        public bool AllowsBoundParameters { get; set; } = true;
        public bool CanAddSubcategory => Parent == null && CategoryType != CategoryType.Internal;
        public bool IsCuttable { get; set; }
        public bool HasMaterialQuantities { get; set; }
        public bool IsTagCategory => Name != null && Name.EndsWith("Tags");
        public bool IsVisibleInUI { get; set; } = true;
        public Material Material { get; set; }
        public bool IsValid => true;
    }
}
