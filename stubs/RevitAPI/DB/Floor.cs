// Stand-in for Revit's API (host not available here): a floor element.
namespace Autodesk.Revit.DB
{
    public class Floor : HostObject
    {
        public FloorType FloorType
        {
            get => Document?.GetElement(GetTypeId()) as FloorType;
            set => TypeId = value == null ? ElementId.InvalidElementId : value.Id;
        }
    }
}
