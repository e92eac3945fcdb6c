// Stand-in for Revit's API (host not available here): converts values between the internal units of Revit (feet, square feet, cubic feet, radians) and others.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class UnitUtils
    {
        /// <summary>How many of the unit make one internal unit (feet, square feet, cubic feet, radians, kilograms).</summary>
        private static readonly Dictionary<string, double> PerInternal = new Dictionary<string, double>
        {
            ["feet"] = 1.0,
            ["inches"] = 12.0,
            ["meters"] = 0.3048,
            ["centimeters"] = 30.48,
            ["millimeters"] = 304.8,
            ["squareFeet"] = 1.0,
            ["squareMeters"] = 0.09290304,
            ["cubicFeet"] = 1.0,
            ["cubicMeters"] = 0.028316846592,
            ["radians"] = 1.0,
            ["degrees"] = 180.0 / Math.PI,
            ["kilograms"] = 1.0,
            ["general"] = 1.0,
        };

        /// <summary>
        /// A null unit, or one missing from the table, gives a factor of 1 and leaves values
        /// unchanged in this stub, whereas Revit throws for a null or invalid unit and converts
        /// every valid one.
        /// </summary>
        private static double Factor(ForgeTypeId unitTypeId) =>
            unitTypeId != null && PerInternal.TryGetValue(unitTypeId.Short, out var f) ? f : 1.0;

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);
        public static double Convert(double value, ForgeTypeId currentUnitTypeId, ForgeTypeId desiredUnitTypeId) =>
            ConvertFromInternalUnits(ConvertToInternalUnits(value, currentUnitTypeId), desiredUnitTypeId);
        public static bool IsUnit(ForgeTypeId unitTypeId) => unitTypeId != null && unitTypeId.TypeId.StartsWith("autodesk.unit.unit:");
        public static bool IsSymbol(ForgeTypeId symbolTypeId) => symbolTypeId != null && symbolTypeId.TypeId.StartsWith("autodesk.unit.symbol:");
        public static bool IsMeasurableSpec(ForgeTypeId specTypeId) => specTypeId != null && specTypeId.TypeId.StartsWith("autodesk.spec.aec");
        public static IList<ForgeTypeId> GetAllUnits() =>
            typeof(UnitTypeId).GetProperties().Select(p => (ForgeTypeId)p.GetValue(null)).ToList();
    }
}
