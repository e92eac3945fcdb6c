// Stand-in for Revit's API (host not available here): a piping system.
namespace Autodesk.Revit.DB.Plumbing
{
    public class PipingSystem : MEPSystem
    {
        public PipeSystemType SystemType { get; set; } = PipeSystemType.UndefinedSystemType;

        /// <summary>The elements of the piping network (in memory: the system's elements).</summary>
        public ElementSet PipingNetwork => Elements;
    }
}
