using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;

namespace ElementPlacement
{
    public static partial class RehostScanner
    {
        /// <summary>
        /// The scan's own 3D view, found by name or created isometric from the first 3D view
        /// family type, with no template and no section box so every host can be hit. ResetView
        /// deletes it again. Null when no view can be made; call inside a transaction.
        /// </summary>
        private static View3D GetOrCreateRehostView(Document doc)
        {
            try
            {
                View3D view = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                    .FirstOrDefault(v => v != null && !v.IsTemplate
                        && string.Equals(v.Name, StringTable.GetString3026(), System.StringComparison.Ordinal));
                if (view == null)
                {
                    ViewFamilyType type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                    if (type == null) { return null; }
                    view = View3D.CreateIsometric(doc, type.Id);
                    if (view == null) { return null; }
                    view.Name = StringTable.GetString3026();
                }
                view.ViewTemplateId = ElementId.InvalidElementId;
                view.IsSectionBoxActive = false;
                return view;
            }
            catch
            {
                return null;
            }
        }
    }
}
