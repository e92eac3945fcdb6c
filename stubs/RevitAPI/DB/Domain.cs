// Stand-in for Revit's API (host not available here): the discipline of a connector.
namespace Autodesk.Revit.DB
{
    public enum Domain
    {
        DomainUndefined = 0,
        DomainHvac = 1,
        DomainElectrical = 2,
        DomainPiping = 3,
        DomainCableTrayConduit = 4
    }
}
