// Stand-in for Revit's API (host not available here): a material appearance asset.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class AppearanceAssetElement : Element
    {
        public static AppearanceAssetElement GetAppearanceAssetElementByName(Document document, string name) =>
            new FilteredElementCollector(document).OfClass(typeof(AppearanceAssetElement)).Cast<AppearanceAssetElement>().FirstOrDefault(a => a.Name == name);
    }
}
