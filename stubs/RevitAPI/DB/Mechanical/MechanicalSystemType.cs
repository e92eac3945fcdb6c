// Stand-in for Revit's API (host not available here): a mechanical (duct) system type.
namespace Autodesk.Revit.DB.Mechanical
{
    public class MechanicalSystemType : MEPSystemType
    {
    }
}
