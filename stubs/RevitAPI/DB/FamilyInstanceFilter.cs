// Stand-in for Revit's API (host not available here): passes the family instances of one family type.
namespace Autodesk.Revit.DB
{
    public class FamilyInstanceFilter : ElementFilter
    {
        private readonly ElementId _familySymbolId;
        public FamilyInstanceFilter(Document document, ElementId familySymbolId) { _familySymbolId = familySymbolId; }
        protected override bool Matches(Element element) => element is FamilyInstance fi && fi.GetTypeId() == _familySymbolId;
    }
}
