// Stand-in for Revit's API (host not available here): the system type of a duct connector.
namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType
    {
        UndefinedSystemType = 0,
        SupplyAir = 1,
        ReturnAir = 2,
        ExhaustAir = 3,
        OtherAir = 4,
        Fitting = 5,
        Global = 6
    }
}
