// Stand-in for Revit's API (host not available here): formats and parses values in the display units of a document.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Formats with plain invariant digits and parses only plain numbers, whereas Revit also
    /// honours unit symbols, digit grouping and the document's decimal symbol.
    /// </summary>
    public static class UnitFormatUtils
    {
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            var fo = units.GetFormatOptions(specTypeId);
            double shown = UnitUtils.ConvertFromInternalUnits(value, fo.GetUnitTypeId());
            int decimals = fo.Accuracy >= 1 ? 0 : Math.Max(0, (int)Math.Ceiling(-Math.Log10(fo.Accuracy)));
            return Math.Round(shown, decimals).ToString("F" + decimals, CultureInfo.InvariantCulture);
        }

        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing, FormatValueOptions formatValueOptions) =>
            Format(units, specTypeId, value, forEditing);

        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            value = 0;
            if (!double.TryParse(stringToParse, NumberStyles.Float, CultureInfo.InvariantCulture, out var shown)) return false;
            value = UnitUtils.ConvertToInternalUnits(shown, units.GetFormatOptions(specTypeId).GetUnitTypeId());
            return true;
        }
    }

    public class FormatValueOptions
    {
        public bool AppendUnitSymbol { get; set; }
    }
}
