// Stand-in for Revit's API (host not available here): an instance of a symbol's geometry placed by a transform (family instances, links, imports).
namespace Autodesk.Revit.DB
{
    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _symbolGeometry;

        /// <summary>Stand-in only: the symbol's geometry (in its own coordinates) placed by the transform.</summary>
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform)
        {
            _symbolGeometry = symbolGeometry ?? new GeometryElement(new GeometryObject[0]);
            Transform = transform ?? Transform.Identity;
        }

        public Transform Transform { get; }
        /// <summary>The type (symbol) or linked document whose geometry this is; settable for tests.</summary>
        public ElementType Symbol { get; set; }
        public Document SymbolDocument { get; set; }

        public Document GetDocument() => SymbolDocument ?? Symbol?.Document;
        public GeometryElement GetInstanceGeometry() => _symbolGeometry.GetTransformed(Transform);
        public GeometryElement GetInstanceGeometry(Transform transform) => _symbolGeometry.GetTransformed(transform.Multiply(Transform));

        internal GeometryInstance Transformed(Transform transform) =>
            new GeometryInstance(_symbolGeometry, transform.Multiply(Transform)) { Symbol = Symbol, SymbolDocument = SymbolDocument };
    }
}
