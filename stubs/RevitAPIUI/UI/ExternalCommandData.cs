// Stand-in for Revit's API (host not available here): what the host hands a command.
namespace Autodesk.Revit.UI
{
    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }
}
