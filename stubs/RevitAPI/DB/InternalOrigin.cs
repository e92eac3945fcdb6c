// Stand-in for Revit's API (host not available here): the internal origin of the model.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class InternalOrigin : Element
    {
        public XYZ Position => XYZ.Zero;
        public XYZ SharedPosition { get; set; } = XYZ.Zero;

        public static InternalOrigin Get(Document document) =>
            document.AllElements.OfType<InternalOrigin>().FirstOrDefault() ?? document.AddElement(new InternalOrigin { Name = "Internal Origin" });
    }
}
