// Stand-in for Revit's API (host not available here): how values of a spec are shown (their unit and rounding).
namespace Autodesk.Revit.DB
{
    public class FormatOptions
    {
        public FormatOptions() { }
        public FormatOptions(ForgeTypeId unitTypeId) { UnitTypeId = unitTypeId; }
        public FormatOptions(ForgeTypeId unitTypeId, ForgeTypeId symbolTypeId) { UnitTypeId = unitTypeId; SymbolTypeId = symbolTypeId; }

        public bool UseDefault { get; set; }
        public double Accuracy { get; set; } = 0.01;
        public ForgeTypeId UnitTypeId { get; set; }
        public ForgeTypeId SymbolTypeId { get; set; } = new ForgeTypeId();
        public ForgeTypeId GetUnitTypeId() => UnitTypeId;
        public void SetUnitTypeId(ForgeTypeId unitTypeId) => UnitTypeId = unitTypeId;
        public ForgeTypeId GetSymbolTypeId() => SymbolTypeId;
        public void SetSymbolTypeId(ForgeTypeId symbolTypeId) => SymbolTypeId = symbolTypeId;
    }
}
