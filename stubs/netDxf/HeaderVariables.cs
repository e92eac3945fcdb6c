// Stand-in for the netDxf library (not served here): the HEADER section variables that are read ($ACADVER, $INSUNITS).
using netDxf.Header;
using netDxf.Units;

namespace netDxf
{
    public class HeaderVariables
    {
        public DxfVersion AcadVer { get; set; } = DxfVersion.Unknown;
        public DrawingUnits InsUnits { get; set; } = DrawingUnits.Unitless;
    }
}
