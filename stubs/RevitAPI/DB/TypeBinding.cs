// Stand-in for Revit's API (host not available here): binds a parameter to the types of some categories.
namespace Autodesk.Revit.DB
{
    public class TypeBinding : ElementBinding
    {
        public TypeBinding() { }
        public TypeBinding(CategorySet categories) : base(categories) { }
    }
}
