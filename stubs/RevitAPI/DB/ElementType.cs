// Stand-in for Revit's API (host not available here): the base of every element type (family symbols, wall types and the like).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementType : Element
    {
        public virtual string FamilyName { get; set; } = string.Empty;
        public virtual bool CanBeDeleted => true;
        /// <summary>A copy of this type under a new name, added to the same document.</summary>
        public virtual ElementType Duplicate(string name)
        {
            if (Document != null && Document.AllElements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name && t.Category?.Id == Category?.Id))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name " + name + " is already in use.");
            var copy = (ElementType)CopyDetached();
            copy.Name = name;
            return Document.AddElement(copy);
        }
        public bool IsSimilarType(ElementId typeId) => Document?.GetElement(typeId) is ElementType t && t.GetType() == GetType();
        public ICollection<ElementId> GetSimilarTypes() =>
            Document == null ? new List<ElementId>() : Document.AllElements.OfType<ElementType>().Where(t => t.GetType() == GetType() && t.Category?.Id == Category?.Id).Select(t => t.Id).ToList();
        /// <summary>Renaming to a name another type of the same kind (and family) holds throws, as in Revit.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && value != base.Name && Document.AllElements.OfType<ElementType>().Any(t => t != this && t.GetType() == GetType() && t.Name == value && t.Category?.Id == Category?.Id && (t as FamilySymbol)?.Family == (this as FamilySymbol)?.Family))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name " + value + " is already in use.");
                base.Name = value;
            }
        }
    }
}
