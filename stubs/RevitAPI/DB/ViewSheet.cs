// Stand-in for Revit's API (host not available here): a sheet.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ViewSheet : View
    {
        public ViewSheet() { ViewType = ViewType.DrawingSheet; }

        public string SheetNumber { get; set; } = string.Empty;
        public bool IsPlaceholder { get; set; }

        /// <summary>The ids of the viewports on this sheet.</summary>
        public ICollection<ElementId> GetAllViewports() =>
            Document == null ? new List<ElementId>() : Document.AllElements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();

        /// <summary>The ids of the views placed on this sheet.</summary>
        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Document == null ? Enumerable.Empty<ElementId>() : Document.AllElements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            var sheet = document.AddElement(new ViewSheet { Category = Category.GetCategory(document, BuiltInCategory.OST_Sheets) });
            sheet.SheetNumber = sheet.Id.Value.ToString();
            sheet.Name = "Sheet " + sheet.SheetNumber;
            return sheet;
        }
    }
}
