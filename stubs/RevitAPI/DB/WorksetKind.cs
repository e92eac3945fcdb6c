// Stand-in for Revit's API (host not available here): the kinds of workset a document holds.
namespace Autodesk.Revit.DB
{
    public enum WorksetKind
    {
        OtherWorkset = 0,
        UserWorkset = 1,
        FamilyWorkset = 2,
        StandardWorkset = 3,
        ViewWorkset = 4
    }
}
