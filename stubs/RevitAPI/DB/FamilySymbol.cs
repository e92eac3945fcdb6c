// Stand-in for Revit's API (host not available here): a type of a family (what a family instance is an instance of).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
        public bool IsActive { get; set; }
        public void Activate() => IsActive = true;
        public override string FamilyName { get => Family?.Name ?? base.FamilyName; set => base.FamilyName = value; }
        public ICollection<ElementId> GetFamilyTypeParameterValues(ElementId parameterId) => new List<ElementId>();
    }
}
