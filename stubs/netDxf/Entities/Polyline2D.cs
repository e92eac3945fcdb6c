// Stand-in for the netDxf library (not served here): a 2D polyline (LWPOLYLINE, or a 2D POLYLINE with its VERTEX entities).
using System.Collections.Generic;

namespace netDxf.Entities
{
    public class Polyline2D : EntityObject
    {
        public List<Polyline2DVertex> Vertexes { get; } = new List<Polyline2DVertex>();
        public bool IsClosed { get; internal set; }
    }
}
