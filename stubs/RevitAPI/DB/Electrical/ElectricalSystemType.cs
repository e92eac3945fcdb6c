// Stand-in for Revit's API (host not available here): the system type of an electrical connector or circuit.
namespace Autodesk.Revit.DB.Electrical
{
    public enum ElectricalSystemType
    {
        UndefinedSystemType = 0,
        Data = 1,
        Telephone = 2,
        Security = 3,
        FireAlarm = 4,
        NurseCall = 5,
        PowerCircuit = 6,
        PowerBalanced = 7,
        PowerUnBalanced = 8,
        Controls = 9,
        Communication = 10
    }
}
