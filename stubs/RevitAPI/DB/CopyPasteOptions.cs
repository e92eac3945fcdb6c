// Stand-in for Revit's API (host not available here): the options of copying elements between documents.
namespace Autodesk.Revit.DB
{
    public class CopyPasteOptions
    {
        private IDuplicateTypeNamesHandler _handler;
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => _handler = handler;
        public IDuplicateTypeNamesHandler GetDuplicateTypeNamesHandler() => _handler;
        public bool IsValidObject => true;
    }
}
