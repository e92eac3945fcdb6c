// Stand-in for Revit's API (host not available here): who created, owns and last changed an element of a workshared model.
namespace Autodesk.Revit.DB
{
    public class WorksharingTooltipInfo
    {
        public string Creator { get; set; } = string.Empty;
        public string Owner { get; set; } = string.Empty;
        public string LastChangedBy { get; set; } = string.Empty;
        public bool IsValidObject => true;
    }
}
