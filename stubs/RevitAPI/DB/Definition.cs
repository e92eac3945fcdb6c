// Stand-in for Revit's API (host not available here): a parameter's definition (its name and the kind of value it holds).
namespace Autodesk.Revit.DB
{
    public abstract class Definition
    {
        public string Name { get; set; }
    }
}
