// Stand-in for the netDxf library (not served here): a LEADER entity: its vertexes and the text it points at (group code 340).
using System.Collections.Generic;

namespace netDxf.Entities
{
    public class Leader : EntityObject
    {
        public List<Vector2> Vertexes { get; } = new List<Vector2>();
        public EntityObject Annotation { get; internal set; }
    }
}
