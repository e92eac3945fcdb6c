// Stand-in for Revit's API (host not available here): a wall type.
namespace Autodesk.Revit.DB
{
    public class WallType : HostObjAttributes
    {
        private double _width;
        public WallKind Kind { get; set; } = WallKind.Basic;
        public WallFunction Function { get; set; } = WallFunction.Exterior;
        /// <summary>The width of the layer structure if there is one, otherwise the width set here.</summary>
        public double Width
        {
            get { var cs = GetCompoundStructure(); return cs != null && cs.LayerCount > 0 ? cs.GetWidth() : _width; }
            set => _width = value;
        }
    }
}
