// Stand-in for Revit's API (host not available here): a floor element.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Floor : HostObject
    {
        public FloorType FloorType
        {
            get => Document?.GetElement(GetTypeId()) as FloorType;
            set => TypeId = value == null ? ElementId.InvalidElementId : value.Id;
        }
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId) => CurveHostCreation.NewFloor(document, profile, floorTypeId, levelId);
    }
}
