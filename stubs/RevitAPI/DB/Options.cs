// Stand-in for Revit's API (host not available here): what an element's geometry request asks for.
namespace Autodesk.Revit.DB
{
    public class Options
    {
        public Options() { }

        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        /// <summary>The view whose geometry is asked for.</summary>
        public View View { get; set; }
        public bool IsValidObject => true;
    }
}
