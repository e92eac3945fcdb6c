// Stand-in for Revit's API (host not available here): the creation methods of the application (app.Create): bindings and category sets.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
        public InstanceBinding NewInstanceBinding() => new InstanceBinding();
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
        public TypeBinding NewTypeBinding() => new TypeBinding();
        public CategorySet NewCategorySet() => new CategorySet();
    }
}
