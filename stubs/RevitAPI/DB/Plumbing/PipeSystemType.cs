// Stand-in for Revit's API (host not available here): the system type of a pipe connector.
namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType
    {
        UndefinedSystemType = 0,
        SupplyHydronic = 1,
        ReturnHydronic = 2,
        DomesticHotWater = 3,
        DomesticColdWater = 4,
        Sanitary = 5,
        Vent = 6,
        Storm = 7,
        FireProtectWet = 8,
        FireProtectDry = 9,
        FireProtectPreaction = 10,
        FireProtectOther = 11,
        OtherPipe = 12,
        Fitting = 13,
        Global = 14
    }
}
