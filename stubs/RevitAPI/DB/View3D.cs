// Stand-in for Revit's API (host not available here): a 3D view.
namespace Autodesk.Revit.DB
{
    public class View3D : View
    {
        public View3D() { ViewType = ViewType.ThreeD; }

        public bool IsPerspective { get; set; }
        public bool IsSectionBoxActive { get; set; }
        public bool IsLocked { get; set; }
        private BoundingBoxXYZ _sectionBox;
        public void SetSectionBox(BoundingBoxXYZ boundingBox) { _sectionBox = boundingBox; IsSectionBoxActive = boundingBox != null; }
        public BoundingBoxXYZ GetSectionBox() => _sectionBox;

        /// <summary>Makes an isometric 3D view of the given view family type in the document.</summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            var view = document.AddElement(new View3D { TypeId = viewFamilyTypeId, Category = Category.GetCategory(document, BuiltInCategory.OST_Views) });
            view.Name = "{3D} " + view.Id.Value;
            return view;
        }

        public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId)
        {
            var view = CreateIsometric(document, viewFamilyTypeId);
            view.IsPerspective = true;
            return view;
        }
    }
}
