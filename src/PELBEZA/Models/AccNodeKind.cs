namespace PELBEZA.Models
{
    /// <summary>What a node of the cloud browser stands for; Loading and Message are placeholder rows.</summary>
    public enum AccNodeKind
    {
        Hub,
        Project,
        Folder,
        Loading,
        Message
    }
}
