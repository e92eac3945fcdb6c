// Stand-in for Revit's API (host not available here): a wall foundation (strip footing) under a wall.
namespace Autodesk.Revit.DB
{
    public class WallFoundation : Element
    {
        public ElementId WallId { get; set; } = ElementId.InvalidElementId;

        public static WallFoundation Create(Document document, ElementId wallFoundationTypeId, ElementId wallId)
        {
            var wall = document.GetElement(wallId);
            var foundation = new WallFoundation
            {
                WallId = wallId,
                TypeId = wallFoundationTypeId,
                LevelId = wall?.LevelId ?? ElementId.InvalidElementId,
                Category = Category.GetCategory(document, BuiltInCategory.OST_StructuralFoundation),
            };
            return document.AddElement(foundation);
        }
    }
}
