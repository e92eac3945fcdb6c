namespace PELBEZA.Models
{
    /// <summary>
    /// How a view is found for each exported model, in the order of the window's list: use a
    /// matching view or create one, skip a model with no matching view, always create a new one.
    /// </summary>
    public enum NwcViewMode
    {
        ReusePreferExisting,
        ExistingOnly,
        AlwaysCreate
    }

    /// <summary>The choices of one NWC export run, as the window reads them from its controls.</summary>
    public class NwcRunOptions
    {
        public string OutputFolder { get; set; } = "";
        public string FileSuffix { get; set; } = "";
        public NwcViewMode ViewMode { get; set; }
        public string ViewName { get; set; } = "";
        public bool MatchViewNameContains { get; set; }
        public bool HideAnnotation { get; set; }
        public bool HideCadImports { get; set; }
        public bool HideRevitLinks { get; set; }
        public string ViewTemplateName { get; set; } = "";
        public bool SaveViewIntoModel { get; set; }
        public bool UseSharedCoordinates { get; set; }
        public bool ConvertElementProperties { get; set; }
        public bool DivideFileIntoLevels { get; set; }
        public bool ExportElementIds { get; set; }
        public bool ExportLinks { get; set; }
        public bool ExportParts { get; set; }
        public bool ExportRoomAsAttribute { get; set; }
        public bool ExportRoomGeometry { get; set; }
        public bool ExportUrls { get; set; }
        public bool ConvertLights { get; set; }
        public bool ConvertLinkedCadFormats { get; set; }
        public bool FindMissingMaterials { get; set; }
        public double FacetingFactor { get; set; } = 1.0;
        public string ParameterScope { get; set; } = "Elements";
        public bool DetachWorkshared { get; set; }
    }
}
