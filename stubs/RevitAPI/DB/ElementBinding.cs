// Stand-in for Revit's API (host not available here): a binding of a parameter to the elements of some categories.
namespace Autodesk.Revit.DB
{
    public abstract class ElementBinding : Binding
    {
        protected ElementBinding() { }
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }

        public CategorySet Categories { get; set; } = new CategorySet();
    }
}
