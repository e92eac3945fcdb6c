// Stand-in for Revit's API (host not available here): turns user-visible paths and cloud GUIDs into model paths and back.
using System;

namespace Autodesk.Revit.DB
{
    public static class ModelPathUtils
    {
        public static string CloudRegionUS => "US";
        public static string CloudRegionEMEA => "EMEA";

        public static ModelPath ConvertUserVisiblePathToModelPath(string strPath)
        {
            if (strPath == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The path is null.");
            // Every string becomes a file path in this stub, so a server-form path never yields a
            // server path as it does in Revit.
            return new FilePath(strPath);
        }

        public static string ConvertModelPathToUserVisiblePath(ModelPath path)
        {
            if (path == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The path is null.");
            return path.UserVisiblePath;
        }

        public static ModelPath ConvertCloudGUIDsToCloudPath(string region, Guid projectGuid, Guid modelGuid)
        {
            if (string.IsNullOrWhiteSpace(region)) throw new Autodesk.Revit.Exceptions.ArgumentException("The region is empty.");
            return new ModelPath(region, projectGuid, modelGuid);
        }

        /// <summary>
        /// Always false in this stub, whereas Revit accepts a well-formed full server path.
        /// </summary>
        public static bool IsValidUserVisibleFullServerPath(string strPath) => false;
        public static bool IsCloudPath(ModelPath path) => path != null && path.CloudPath;
    }
}
