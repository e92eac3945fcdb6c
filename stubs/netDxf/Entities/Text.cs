// Stand-in for the netDxf library (not served here): a single-line TEXT entity.
namespace netDxf.Entities
{
    public class Text : EntityObject
    {
        public Vector3 Position { get; internal set; }
        public string Value { get; internal set; }
    }
}
