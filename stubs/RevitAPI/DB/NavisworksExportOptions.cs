// Stand-in for Revit's API (host not available here): the options of an NWC export, kept as given.
namespace Autodesk.Revit.DB
{
    public class NavisworksExportOptions
    {
        private double _facetingFactor = 1.0;

        public NavisworksExportScope ExportScope { get; set; } = NavisworksExportScope.Model;
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public NavisworksCoordinates Coordinates { get; set; } = NavisworksCoordinates.Shared;
        public NavisworksParameters Parameters { get; set; } = NavisworksParameters.All;
        public bool ConvertElementProperties { get; set; }
        public bool DivideFileIntoLevels { get; set; } = true;
        public bool ExportElementIds { get; set; } = true;
        public bool ExportLinks { get; set; }
        public bool ExportParts { get; set; }
        public bool ExportRoomAsAttribute { get; set; } = true;
        public bool ExportRoomGeometry { get; set; } = true;
        public bool ExportUrls { get; set; } = true;
        public bool ConvertLights { get; set; }
        public bool ConvertLinkedCADFormats { get; set; } = true;
        public bool FindMissingMaterials { get; set; } = true;
        /// <summary>
        /// Always true in this stub, whereas Revit's property turns false once the options object
        /// has been disposed.
        /// </summary>
        public bool IsValidObject => true;

        /// <summary>Between 1 and 10, as Revit requires.</summary>
        public double FacetingFactor
        {
            get => _facetingFactor;
            set
            {
                if (!(value >= 1.0 && value <= 10.0)) throw new Autodesk.Revit.Exceptions.ArgumentException("The faceting factor must be between 1 and 10.");
                _facetingFactor = value;
            }
        }
    }
}
