// Stand-in for Revit's API (host not available here): the base of room, area and space tags.
namespace Autodesk.Revit.DB
{
    public class SpatialElementTag : Element
    {
        public XYZ TagHeadPosition { get; set; } = XYZ.Zero;
        public bool HasLeader { get; set; }
        public bool IsOrphaned { get; set; }
    }
}
