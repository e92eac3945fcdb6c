// Stand-in for Revit's API (host not available here): the base of roof elements.
namespace Autodesk.Revit.DB
{
    public class RoofBase : HostObject
    {
        public RoofType RoofType => Document?.GetElement(GetTypeId()) as RoofType;
    }
}
