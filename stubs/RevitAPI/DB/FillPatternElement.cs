// Stand-in for Revit's API (host not available here): a fill pattern.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FillPatternElement : Element
    {
        public bool IsSolidFill { get; set; }
        public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name) =>
            new FilteredElementCollector(document).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().FirstOrDefault(f => f.Name == name && f.Target == target);
        public FillPatternTarget Target { get; set; } = FillPatternTarget.Drafting;
    }

    public enum FillPatternTarget { Drafting = 0, Model = 1 }
}
