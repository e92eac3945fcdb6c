// Stand-in for Revit's API (host not available here): an element that only carries extensible-storage entities.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class DataStorage : Element
    {
        public static DataStorage Create(Document document) => document.AddElement(new DataStorage());
    }
}
