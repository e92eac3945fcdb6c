// Stand-in for Revit's API (host not available here): the layer functions, shell sides and validation errors of a compound structure.
namespace Autodesk.Revit.DB
{
    public enum MaterialFunctionAssignment { None = 0, Structure = 1, Substrate = 2, Insulation = 3, Finish1 = 4, Finish2 = 5, Membrane = 100, StructuralDeck = 200 }

    public enum ShellLayerType { Exterior = 0, Interior = 1 }

    public enum CompoundStructureError
    {
        None = 0,
        InvalidLayerWidth,
        InvalidLayerIndex,
        CoreTooThin,
        InvalidMaterialId,
        NonmembraneLayerZeroWidth,
        InvalidStructuralLayer,
    }
}
