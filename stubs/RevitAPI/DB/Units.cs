// Stand-in for Revit's API (host not available here): the display units of a document, per spec.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Defaults exist for only five specs, and any other spec gets general units, whereas Revit
    /// covers every measurable spec and throws for others.
    /// </summary>
    public class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _options = new Dictionary<ForgeTypeId, FormatOptions>();

        public Units(UnitSystem unitSystem)
        {
            UnitSystem = unitSystem;
            bool metric = unitSystem == UnitSystem.Metric;
            _options[SpecTypeId.Length] = new FormatOptions(metric ? UnitTypeId.Millimeters : UnitTypeId.Feet) { Accuracy = metric ? 1 : 1.0 / 256 };
            _options[SpecTypeId.Area] = new FormatOptions(metric ? UnitTypeId.SquareMeters : UnitTypeId.SquareFeet);
            _options[SpecTypeId.Volume] = new FormatOptions(metric ? UnitTypeId.CubicMeters : UnitTypeId.CubicFeet);
            _options[SpecTypeId.Angle] = new FormatOptions(UnitTypeId.Degrees);
            _options[SpecTypeId.Number] = new FormatOptions(UnitTypeId.General);
        }

        public UnitSystem UnitSystem { get; }
        public char DecimalSymbol { get; set; } = '.';

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            _options.TryGetValue(specTypeId, out var fo) ? fo : new FormatOptions(UnitTypeId.General);
        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _options[specTypeId] = options;
        public static bool IsModifiableSpec(ForgeTypeId specTypeId) => UnitUtils.IsMeasurableSpec(specTypeId);
    }

    public enum UnitSystem { Imperial = 0, Metric = 1 }
}
