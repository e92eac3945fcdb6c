// Stand-in for Revit's API (host not available here): the base of a parameter binding.
namespace Autodesk.Revit.DB
{
    public abstract class Binding
    {
        public bool IsValidObject => true;
    }
}
