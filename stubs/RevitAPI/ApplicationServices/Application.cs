// Stand-in for Revit's API (host not available here): the Revit session: its version and user.
namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string VersionNumber { get; set; } = "2025";
        public string VersionName { get; set; } = "Autodesk Revit 2025";
        public string Username { get; set; } = System.Environment.UserName;
        public string VersionBuild { get; set; } = "25.0.0.0";
        public double ShortCurveTolerance { get; set; } = 0.00256;
        public static bool IsLoggedIn { get; set; }
        public Autodesk.Revit.DB.DocumentSet Documents { get; } = new Autodesk.Revit.DB.DocumentSet();
    }
}
