// Stand-in for Revit's API (host not available here): the kinds of resolution a failure can offer.
namespace Autodesk.Revit.DB
{
    public enum FailureResolutionType
    {
        Invalid = -1,
        Default = 0,
        MoveElements = 1,
        DeleteElements = 2,
        FixElements = 3,
        UnlockConstraints = 4,
        SkipElements = 5,
        SetValue = 6,
        SaveDocument = 7,
        ShowElements = 8,
        DetachElements = 9,
        QuitEditMode = 10,
        CreateElements = 11,
        Others = 12
    }
}
