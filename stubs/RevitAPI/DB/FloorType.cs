// Stand-in for Revit's API (host not available here): a floor type.
namespace Autodesk.Revit.DB
{
    public class FloorType : HostObjAttributes
    {
        public bool IsFoundationSlab { get; set; }
    }
}
