// Stand-in for the netDxf library (not served here): the drawing's entities, all and by kind.
using System.Collections.Generic;
using System.Linq;
using netDxf.Entities;

namespace netDxf
{
    public class DrawingEntities
    {
        internal readonly List<EntityObject> Items = new List<EntityObject>();

        public IEnumerable<EntityObject> All => Items;
        public IEnumerable<Polyline2D> Polylines2D => Items.OfType<Polyline2D>();
        public IEnumerable<Line> Lines => Items.OfType<Line>();
        public IEnumerable<Arc> Arcs => Items.OfType<Arc>();
        public IEnumerable<Leader> Leaders => Items.OfType<Leader>();
        public IEnumerable<MText> MTexts => Items.OfType<MText>();
        public IEnumerable<Text> Texts => Items.OfType<Text>();
    }
}
