// Stand-in for the netDxf library (not served here): the drawing's version, from the header variable $ACADVER.
namespace netDxf.Header
{
    public enum DxfVersion
    {
        Unknown = 0,
        AutoCad12,
        AutoCad2000,
        AutoCad2004,
        AutoCad2007,
        AutoCad2010,
        AutoCad2013,
        AutoCad2018
    }
}
