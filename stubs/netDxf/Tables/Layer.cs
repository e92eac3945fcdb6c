// Stand-in for the netDxf library (not served here): a layer of the LAYER table.
namespace netDxf.Tables
{
    public class Layer
    {
        public Layer(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
