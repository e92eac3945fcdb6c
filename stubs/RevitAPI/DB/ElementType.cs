// Stand-in for Revit's API (host not available here): the base of every element type (family symbols, wall types and the like).
namespace Autodesk.Revit.DB
{
    public class ElementType : Element
    {
        public virtual string FamilyName { get; set; } = string.Empty;
        public virtual bool CanBeDeleted => true;
    }
}
