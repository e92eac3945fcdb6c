// Stand-in for Revit's API (host not available here): what happens to the elements of a deleted workset.
namespace Autodesk.Revit.DB
{
    public enum DeleteWorksetOption
    {
        DeleteAllElements = 0,
        MoveElementsToWorkset = 1
    }
}
