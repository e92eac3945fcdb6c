// Stand-in for the netDxf library (not served here): a LINE entity.
namespace netDxf.Entities
{
    public class Line : EntityObject
    {
        public Vector3 StartPoint { get; internal set; }
        public Vector3 EndPoint { get; internal set; }
    }
}
