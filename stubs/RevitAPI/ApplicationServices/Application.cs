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
        /// <summary>The failures processor registered for the session (null restores Revit's own).</summary>
        public static Autodesk.Revit.DB.IFailuresProcessor FailuresProcessor { get; private set; }
        public static void RegisterFailuresProcessor(Autodesk.Revit.DB.IFailuresProcessor processor) => FailuresProcessor = processor;
        /// <summary>The shared-parameter file in use (a path; empty when none is set).</summary>
        public string SharedParametersFilename { get; set; } = string.Empty;
        /// <summary>Reads the shared-parameter file; null when none is set or it does not exist.</summary>
        public Autodesk.Revit.DB.DefinitionFile OpenSharedParameterFile() => string.IsNullOrEmpty(SharedParametersFilename) || !System.IO.File.Exists(SharedParametersFilename) ? null : Autodesk.Revit.DB.DefinitionFile.Open(SharedParametersFilename);
        private Autodesk.Revit.Creation.Application _create;
        public Autodesk.Revit.Creation.Application Create => _create ??= new Autodesk.Revit.Creation.Application();
        /// <summary>Opens a model: a new in-memory document named after the file (workshared as its saved header says, unless detached with worksets discarded); a missing local file throws.</summary>
        public Autodesk.Revit.DB.Document OpenDocumentFile(Autodesk.Revit.DB.ModelPath modelPath, Autodesk.Revit.DB.OpenOptions openOptions) => OpenModel(modelPath ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The path is null."), openOptions, Autodesk.Revit.DB.ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath));
        /// <summary>The opened document joins Documents and, as every project does, has a 3D view family type.</summary>
        private Autodesk.Revit.DB.Document OpenModel(Autodesk.Revit.DB.ModelPath modelPath, Autodesk.Revit.DB.OpenOptions openOptions, string path)
        {
            if (!modelPath.CloudPath && !System.IO.File.Exists(path)) throw new Autodesk.Revit.Exceptions.ArgumentException("The file does not exist: " + path);
            var document = new Autodesk.Revit.DB.Document(modelPath.CloudPath ? modelPath.GetModelGUID().ToString() : System.IO.Path.GetFileNameWithoutExtension(path), modelPath.CloudPath ? string.Empty : path) { Application = this, IsModelInCloud = modelPath.CloudPath, IsWorkshared = !modelPath.CloudPath && Autodesk.Revit.DB.BasicFileInfo.Extract(path).IsWorkshared && openOptions?.DetachFromCentralOption != Autodesk.Revit.DB.DetachFromCentralOption.DetachAndDiscardWorksets };
            document.AddElement(new Autodesk.Revit.DB.ViewFamilyType { Name = "3D View", ViewFamily = Autodesk.Revit.DB.ViewFamily.ThreeDimensional });
            Documents.Insert(document);
            return document;
        }
    }
}
