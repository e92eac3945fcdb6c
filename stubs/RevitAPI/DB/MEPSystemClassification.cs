// Stand-in for Revit's API (host not available here): the classification of an MEP system type.
namespace Autodesk.Revit.DB
{
    public enum MEPSystemClassification
    {
        UndefinedSystemClassification = 0,
        SupplyAir = 1,
        ReturnAir = 2,
        ExhaustAir = 3,
        SupplyHydronic = 7,
        ReturnHydronic = 8,
        DomesticHotWater = 9,
        DomesticColdWater = 10,
        Sanitary = 11,
        Vent = 12,
        Storm = 13,
        FireProtectWet = 19,
        FireProtectDry = 20,
        FireProtectPreaction = 21,
        FireProtectOther = 22,
        OtherPipe = 23,
        PowerCircuit = 24,
        DataCircuit = 26,
        OtherAir = 31
    }
}
