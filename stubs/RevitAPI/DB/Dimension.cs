// Stand-in for Revit's API (host not available here): a dimension.
namespace Autodesk.Revit.DB
{
    public class Dimension : Element
    {
        public double? Value { get; set; }
        /// <summary>
        /// This is the raw invariant number here, while Revit formats it in the project's units.
        /// </summary>
        public string ValueString => Value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        public string ValueOverride { get; set; } = string.Empty;
        public int NumberOfSegments { get; set; }
        public ReferenceArray References { get; set; } = new ReferenceArray();
        public View View => Document?.GetElement(OwnerViewId) as View;
    }
}
