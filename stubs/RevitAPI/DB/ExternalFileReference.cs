// Stand-in for Revit's API (host not available here): a model's reference to an external file (its path, kind and status).
namespace Autodesk.Revit.DB
{
    public class ExternalFileReference
    {
        /// <summary>Stand-in only: a reference as a test builds it.</summary>
        public ExternalFileReference(ModelPath path, ExternalFileReferenceType type)
        {
            Path = path;
            ExternalFileReferenceType = type;
        }

        internal ModelPath Path { get; set; }
        public ExternalFileReferenceType ExternalFileReferenceType { get; }
        public PathType PathType { get; set; } = PathType.Absolute;
        public LinkedFileStatus Status { get; set; } = LinkedFileStatus.Loaded;
        public ElementId ReferencingId { get; set; } = ElementId.InvalidElementId;
        public bool IsValidObject => true;

        public ModelPath GetPath() => Path;
        public ModelPath GetAbsolutePath() => Path;
        public LinkedFileStatus GetLinkedFileStatus() => Status;
        public ElementId GetReferencingId() => ReferencingId;
        public bool IsValidExternal() => Path != null;
    }
}
