// Stand-in for Revit's API (host not available here): a wall element.
namespace Autodesk.Revit.DB
{
    public class Wall : HostObject
    {
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural) => CurveHostCreation.NewWall(document, curve, wallTypeId, levelId, height, offset, flip, structural);
    }
}
