// Stand-in for Revit's API (host not available here): the project base point or the survey point.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class BasePoint : Element
    {
        public bool IsShared { get; set; }
        public bool Clipped { get; set; }
        /// <summary>The point in internal coordinates.</summary>
        public XYZ Position { get; set; } = XYZ.Zero;
        /// <summary>The point in shared coordinates.</summary>
        public XYZ SharedPosition { get; set; } = XYZ.Zero;

        public static BasePoint GetProjectBasePoint(Document document) => Find(document, false, BuiltInCategory.OST_ProjectBasePoint);
        public static BasePoint GetSurveyPoint(Document document) => Find(document, true, BuiltInCategory.OST_SharedBasePoint);

        /// <summary>The document's point of that kind; made the first time it is asked for, as a model always has one.</summary>
        private static BasePoint Find(Document document, bool shared, BuiltInCategory category) =>
            document.AllElements.OfType<BasePoint>().FirstOrDefault(b => b.IsShared == shared)
            ?? document.AddElement(new BasePoint { IsShared = shared, Category = Category.GetCategory(document, category), Name = shared ? "Survey Point" : "Project Base Point" });
    }
}
