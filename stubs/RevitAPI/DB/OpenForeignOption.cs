// Stand-in for Revit's API (host not available here): whether a model from another region or product is opened.
namespace Autodesk.Revit.DB
{
    public enum OpenForeignOption
    {
        Prompt = 0,
        Open = 1,
        DoNotOpen = 2
    }
}
