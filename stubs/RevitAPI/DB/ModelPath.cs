// Stand-in for Revit's API (host not available here): the path of a model: a file path, or a cloud model given by region and project/model GUIDs.
using System;

namespace Autodesk.Revit.DB
{
    public class ModelPath
    {
        internal ModelPath(string userVisiblePath)
        {
            UserVisiblePath = userVisiblePath ?? string.Empty;
        }

        internal ModelPath(string region, Guid projectGuid, Guid modelGuid)
        {
            CloudPath = true;
            Region = region ?? string.Empty;
            ProjectGuid = projectGuid;
            ModelGuid = modelGuid;
            UserVisiblePath = "Autodesk Docs://" + projectGuid + "/" + modelGuid;
        }

        internal string UserVisiblePath { get; }
        internal Guid ProjectGuid { get; }
        internal Guid ModelGuid { get; }
        public bool CloudPath { get; }
        /// <summary>
        /// Always false and empty in this stub, even for a path given in server form, whereas Revit
        /// reports server paths and their central server location.
        /// </summary>
        public bool ServerPath => false;
        public string CentralServerPath => string.Empty;
        public string Region { get; } = string.Empty;
        public bool Empty => !CloudPath && UserVisiblePath.Length == 0;
        /// <summary>
        /// Always true in this stub, whereas Revit's property turns false once the object has been
        /// disposed.
        /// </summary>
        public bool IsValidObject => true;

        public Guid GetProjectGUID() => ProjectGuid;
        public Guid GetModelGUID() => ModelGuid;

        public override bool Equals(object obj) =>
            obj is ModelPath other && other.CloudPath == CloudPath &&
            (CloudPath ? other.ProjectGuid == ProjectGuid && other.ModelGuid == ModelGuid
                       : string.Equals(other.UserVisiblePath, UserVisiblePath, StringComparison.OrdinalIgnoreCase));
        public override int GetHashCode() => CloudPath ? ModelGuid.GetHashCode() : StringComparer.OrdinalIgnoreCase.GetHashCode(UserVisiblePath);
        public override string ToString() => UserVisiblePath;
    }
}
