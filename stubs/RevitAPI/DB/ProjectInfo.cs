// Stand-in for Revit's API (host not available here): the project information element of a document.
namespace Autodesk.Revit.DB
{
    public class ProjectInfo : Element
    {
        public string Number { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public string BuildingName { get; set; } = string.Empty;
        public string IssueDate { get; set; } = string.Empty;
        public string OrganizationName { get; set; } = string.Empty;
        public string OrganizationDescription { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
    }
}
