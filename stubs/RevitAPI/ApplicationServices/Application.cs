// Stand-in for Revit's API (host not available here): the Revit session: its version and user.
namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string VersionNumber { get; set; } = "2025";
        public string VersionName { get; set; } = "Autodesk Revit 2025";
        public string Username { get; set; } = System.Environment.UserName;
            /// <summary>The failures processor registered for the session (null restores Revit's own).</summary>
        public static Autodesk.Revit.DB.IFailuresProcessor FailuresProcessor { get; private set; }
        public static void RegisterFailuresProcessor(Autodesk.Revit.DB.IFailuresProcessor processor) => FailuresProcessor = processor;
}
}
