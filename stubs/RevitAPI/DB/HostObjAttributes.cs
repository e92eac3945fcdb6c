// Stand-in for Revit's API (host not available here): the type of a host element (wall, floor, ceiling and roof types), with its layer structure.
namespace Autodesk.Revit.DB
{
    public class HostObjAttributes : ElementType
    {
        private CompoundStructure _structure;
        public CompoundStructure GetCompoundStructure() => _structure?.Clone();
        public void SetCompoundStructure(CompoundStructure structure) => _structure = structure?.Clone();
    }
}
