/*
 * Groups parameter names, a datum workset name, a view name, a tolerance and seven optional
 * expected coordinate values. IsSet reports whether any of these was filled, and Clone gives a
 * copy with its own expected values.
 */
using App.Resources;

namespace PELBEZA.Models
{
    /// <summary>Settings read from a Model Checker settings file for the managed model checks.</summary>
    public class ModelCheckerRules
    {
        public string SourceFile { get; set; }
        public double Tolerance { get; set; } = 0.001;
        /// <summary>
        /// The default view name comes from the string table, so a new instance already has one.
        /// </summary>
        public string NavisworksViewText { get; set; } = StringTable.DefaultViewName();
        public string DatumWorksetName { get; set; }
        public string BoqCodeParameter { get; set; }
        public string ActivityIdParameter { get; set; }
        public string ElementIdParameter { get; set; }
        public string MaterialBoqParameter { get; set; }
        public string ExtraOverParameter { get; set; }
        public string DescriptionParameter { get; set; }
        /// <summary>
        /// The seven expected values stay null until set, and IsSet and Clone both keep null apart
        /// from a filled value.
        /// </summary>
        public McExpectedValue PbpNorthSouth { get; set; }
        public McExpectedValue PbpEastWest { get; set; }
        public McExpectedValue PbpElevation { get; set; }
        public McExpectedValue PbpAngle { get; set; }
        public McExpectedValue SpNorthSouth { get; set; }
        public McExpectedValue SpEastWest { get; set; }
        public McExpectedValue SpElevation { get; set; }

        /// <summary>True once anything was read into these settings.</summary>
        public bool IsSet
        {
            get
            {
                // Tolerance and NavisworksViewText are left out because both start with a value;
                // counting them would make every new instance report true.
                return !string.IsNullOrWhiteSpace(SourceFile) || !string.IsNullOrWhiteSpace(DatumWorksetName)
                    || !string.IsNullOrWhiteSpace(BoqCodeParameter) || !string.IsNullOrWhiteSpace(ActivityIdParameter)
                    || !string.IsNullOrWhiteSpace(ElementIdParameter) || !string.IsNullOrWhiteSpace(MaterialBoqParameter)
                    || !string.IsNullOrWhiteSpace(ExtraOverParameter) || !string.IsNullOrWhiteSpace(DescriptionParameter)
                    || PbpNorthSouth != null || PbpEastWest != null || PbpElevation != null || PbpAngle != null
                    || SpNorthSouth != null || SpEastWest != null || SpElevation != null;
            }
        }

        public ModelCheckerRules Clone()
        {
            var c = (ModelCheckerRules)MemberwiseClone();
            // Null-conditional clones keep a null value null instead of replacing it with a
            // default, unlike the block clones in AuditRuleset.
            c.PbpNorthSouth = PbpNorthSouth?.Clone(); c.PbpEastWest = PbpEastWest?.Clone();
            c.PbpElevation = PbpElevation?.Clone(); c.PbpAngle = PbpAngle?.Clone();
            c.SpNorthSouth = SpNorthSouth?.Clone(); c.SpEastWest = SpEastWest?.Clone();
            c.SpElevation = SpElevation?.Clone();
            return c;
        }
    }
}
