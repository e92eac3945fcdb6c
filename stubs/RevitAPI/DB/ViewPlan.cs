// Stand-in for Revit's API (host not available here): a plan view (floor, ceiling, area or structural plan).
namespace Autodesk.Revit.DB
{
    public class ViewPlan : View
    {
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var level = document.GetElement(levelId) as Level;
            var view = document.AddElement(new ViewPlan { TypeId = viewFamilyTypeId, GenLevel = level, LevelId = levelId, Category = Category.GetCategory(document, BuiltInCategory.OST_Views) });
            view.Name = level?.Name ?? ("Plan " + view.Id.Value);
            return view;
        }
    }
}
