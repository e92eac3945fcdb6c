// Stand-in for Revit's API (host not available here): a material.
namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
        public string MaterialClass { get; set; } = string.Empty;
        public string MaterialCategory { get; set; } = string.Empty;
        public int Transparency { get; set; }
        public int Shininess { get; set; }
        public int Smoothness { get; set; }
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId StructuralAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId ThermalAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public ElementId CutForegroundPatternId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Revit throws when another material already has the name, while this stub checks the name
        /// in neither Create nor Duplicate and allows duplicate names.
        /// </summary>
        public static ElementId Create(Document document, string name) =>
            document.AddElement(new Material { Name = name, Category = Category.GetCategory(document, BuiltInCategory.OST_Materials) }).Id;

        public Material Duplicate(string name)
        {
            var copy = (Material)CopyDetached();
            copy.Name = name;
            return Document.AddElement(copy);
        }
    }
}
