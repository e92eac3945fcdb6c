using Alignment;
using Autodesk.Revit.DB;
using PELBEZA.Models;

namespace CadWallImport
{
    /// <summary>
    /// What CadWallImporter.BuildReport reads. The window fills the fields as it names them in its
    /// own comment: ViewName is the DXF path, LevelName the geometry layer, FamilyName the text
    /// layer, BaseLevelId the wall type, TopLevelId the host level, Title the level prefix, and
    /// MinRunLength/MaxRunLength the wall thickness range in feet.
    /// </summary>
    public sealed class PlanOptions
    {
        public Document Document;
        public long SourceId;
        public string ViewName;
        public string LevelName;
        public string FamilyName;
        public ElementId BaseLevelId = ElementId.InvalidElementId;
        public ElementId TopLevelId = ElementId.InvalidElementId;
        public double HeightOffset;
        public CadElevationDatum ElevationDatum;
        public WallElevationMode ElevationMode;
        public string Title = "";
        public double MinRunLength;
        public double MaxRunLength;
        /// <summary>With UseCenterline set, the drawing is taken as already registered by Tolerances.</summary>
        public bool UseCenterline;
        public Geometry2D.SimilarityTransform Tolerances = Geometry2D.SimilarityTransform.Identity;
    }
}
