// Stand-in for Revit's API (host not available here): the type of a Revit link: the linked model's path, status and (when loaded) its document.
using System.IO;

namespace Autodesk.Revit.DB
{
    public class RevitLinkType : ElementType
    {
        private ModelPath _path;

        public bool IsNestedLink { get; set; }
        public AttachmentType AttachmentType { get; set; } = AttachmentType.Overlay;
        public PathType PathType { get; set; } = PathType.Absolute;
        public bool LocallyUnloaded { get; set; }

        /// <summary>Stand-in only: the linked model's path (also given as this type's external file reference).</summary>
        public ModelPath LinkPath
        {
            get => _path;
            set
            {
                _path = value;
                SetExternalFileReference(value == null ? null : new ExternalFileReference(value, ExternalFileReferenceType.RevitLink) { ReferencingId = Id });
            }
        }

        /// <summary>Stand-in only: the linked model while the link is loaded.</summary>
        public Document LinkedDocument { get; set; }

        /// <summary>Stand-in only: the status; Loaded whenever a linked document is set.</summary>
        public LinkedFileStatus Status { get; set; } = LinkedFileStatus.Loaded;

        public LinkedFileStatus GetLinkedFileStatus() => Status;
        public bool IsLoaded(Document document, ElementId typeId) => Status == LinkedFileStatus.Loaded;

        /// <summary>Points the link at another model: a cloud path or an existing file loads (a new in-memory document for it); a missing file is not found.</summary>
        public LinkLoadResult LoadFrom(ModelPath path, WorksetConfiguration config)
        {
            if (path == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The path is null.");
            if (!path.CloudPath && !File.Exists(path.UserVisiblePath))
                return new LinkLoadResult(LinkLoadResultType.LinkNotFound, Id);
            LinkPath = path;
            var name = path.CloudPath ? path.GetModelGUID().ToString() : Path.GetFileNameWithoutExtension(path.UserVisiblePath);
            LinkedDocument = new Document(name, path.CloudPath ? string.Empty : path.UserVisiblePath) { IsLinked = true };
            Status = LinkedFileStatus.Loaded;
            if (Document != null) Document.IsModified = true;
            return new LinkLoadResult(LinkLoadResultType.LinkLoaded, Id);
        }

        public LinkLoadResult Load() => LinkPath == null ? new LinkLoadResult(LinkLoadResultType.LinkNotFound, Id) : LoadFrom(LinkPath, null);
        public LinkLoadResult Reload() => Load();

        public void Unload(ISaveSharedCoordinatesCallback callback)
        {
            Status = LinkedFileStatus.Unloaded;
            LinkedDocument = null;
            if (Document != null) Document.IsModified = true;
        }
    }
}
