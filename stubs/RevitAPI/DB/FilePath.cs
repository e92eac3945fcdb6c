// Stand-in for Revit's API (host not available here): the path of a model on a disk.
namespace Autodesk.Revit.DB
{
    public class FilePath : ModelPath
    {
        public FilePath(string path) : base(path) { }
    }
}
