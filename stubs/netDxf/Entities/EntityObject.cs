// Stand-in for the netDxf library (not served here): the base of every drawing entity (group codes 5 handle, 8 layer).
using netDxf.Tables;

namespace netDxf.Entities
{
    public abstract class EntityObject
    {
        public string Handle { get; internal set; }
        public Layer Layer { get; internal set; }
    }
}
