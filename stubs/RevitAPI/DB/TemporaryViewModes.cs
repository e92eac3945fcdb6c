// Stand-in for Revit's API (host not available here): the temporary view modes of a view.
namespace Autodesk.Revit.DB
{
    public class TemporaryViewModes
    {
        public bool IsModeActive(TemporaryViewMode mode) => false;
        public bool IsModeAvailable(TemporaryViewMode mode) => true;
        public void DeactivateAllModes() { }
    }
}
