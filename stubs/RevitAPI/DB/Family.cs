// Stand-in for Revit's API (host not available here): a family loaded in a project, with its types.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Family : Element
    {
        public FamilyPlacementType FamilyPlacementType { get; set; } = FamilyPlacementType.OneLevelBased;
        public bool IsInPlace { get; set; }
        public bool IsEditable { get; set; } = true;
        public bool IsUserCreated { get; set; } = true;
        public bool IsParametric { get; set; }
        public Category FamilyCategory { get => Category; set => Category = value; }
        public ElementId FamilyCategoryId => Category?.Id ?? ElementId.InvalidElementId;

        /// <summary>The ids of the family symbols in the document whose Family is this one.</summary>
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(new FilteredElementCollector(Document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }
}
