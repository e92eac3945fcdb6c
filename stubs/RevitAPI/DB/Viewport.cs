// Stand-in for Revit's API (host not available here): a view placed on a sheet.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Viewport : Element
    {
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId SheetId { get => OwnerViewId; set => OwnerViewId = value; }
        public XYZ BoxCenter { get; set; } = XYZ.Zero;

        public XYZ GetBoxCenter() => BoxCenter;
        public void SetBoxCenter(XYZ point) => BoxCenter = point;

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
            document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View
            && !document.AllElements.OfType<Viewport>().Any(v => v.ViewId == viewId);

        /// <summary>
        /// Unlike Revit, Create does not check CanAddViewToSheet, so the same view can be placed
        /// twice.
        /// </summary>
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point) =>
            document.AddElement(new Viewport { ViewId = viewId, SheetId = viewSheetId, BoxCenter = point, Category = Category.GetCategory(document, BuiltInCategory.OST_Viewports) });
    }
}
