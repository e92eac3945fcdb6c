// Stand-in for Revit's API (host not available here): a ceiling element.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Ceiling : HostObject
    {
        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId) => CurveHostCreation.NewCeiling(document, profile, ceilingTypeId, levelId);
    }
}
