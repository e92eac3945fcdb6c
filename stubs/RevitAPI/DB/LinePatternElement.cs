// Stand-in for Revit's API (host not available here): a line pattern.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class LinePatternElement : Element
    {
        public static ElementId GetSolidPatternId() => new ElementId(-3000010L);
        public static LinePatternElement GetLinePatternElementByName(Document document, string name) =>
            new FilteredElementCollector(document).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>().FirstOrDefault(l => l.Name == name);
    }
}
