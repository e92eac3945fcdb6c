// Stand-in for Revit's API (host not available here): binds a parameter to the instances of some categories.
namespace Autodesk.Revit.DB
{
    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding() { }
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }
}
