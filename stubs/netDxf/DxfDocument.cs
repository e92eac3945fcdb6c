// Stand-in for the netDxf library (not served here): a drawing loaded from an ASCII DXF file.
using System.Collections.Generic;
using System.IO;
using netDxf.Tables;

namespace netDxf
{
    public class DxfDocument
    {
        internal readonly List<Layer> LayerList = new List<Layer>();

        public HeaderVariables DrawingVariables { get; } = new HeaderVariables();
        public DrawingEntities Entities { get; } = new DrawingEntities();
        public IEnumerable<Layer> Layers => LayerList;

        // Reads the HEADER, the LAYER table and the ENTITIES section; throws on a file that is not
        // ASCII group code/value pairs.
        public static DxfDocument Load(string file)
        {
            using (StreamReader reader = new StreamReader(file, System.Text.Encoding.UTF8, true))
                return new DxfReader(reader).Read();
        }
    }
}
