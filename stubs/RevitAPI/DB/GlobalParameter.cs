// Stand-in for Revit's API (host not available here): a global parameter of a project.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class GlobalParameter : ParameterElement
    {
        public bool IsReporting { get; set; }
        public bool IsDrivingDimensions => false;

        public static bool AreGlobalParametersAllowed(Document document) => !document.IsFamilyDocument;
        public static bool IsUniqueName(Document document, string name) =>
            !new FilteredElementCollector(document).OfClass(typeof(GlobalParameter)).Any(g => g.Name == name);
    }
}
