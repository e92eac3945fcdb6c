// Stand-in for Revit's API (host not available here): a duct system.
namespace Autodesk.Revit.DB.Mechanical
{
    public class MechanicalSystem : MEPSystem
    {
        public DuctSystemType SystemType { get; set; } = DuctSystemType.UndefinedSystemType;

        /// <summary>The elements of the duct network (in memory: the system's elements).</summary>
        public ElementSet DuctNetwork => Elements;
    }
}
