// Stand-in for Revit's API (host not available here): a view type (what family of views a view belongs to).
namespace Autodesk.Revit.DB
{
    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; set; } = ViewFamily.Invalid;
        public ElementId DefaultTemplateId { get; set; } = ElementId.InvalidElementId;
    }
}
