// Stand-in for Revit's API (host not available here): one layer of a compound structure.
namespace Autodesk.Revit.DB
{
    public class CompoundStructureLayer
    {
        public CompoundStructureLayer() { }
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width;
            Function = function;
            MaterialId = materialId ?? ElementId.InvalidElementId;
        }

        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public int LayerId { get; set; }
        /// <summary>
        /// Not on Revit's layer, where the compound structure's core layer indices mark the core.
        /// </summary>
        public bool IsCore { get; set; }
        public CompoundStructureLayer Clone() => new CompoundStructureLayer(Width, Function, MaterialId) { LayerId = LayerId, IsCore = IsCore };
    }
}
